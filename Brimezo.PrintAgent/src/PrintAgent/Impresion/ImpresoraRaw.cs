/*
 * Sends a job's bytes (ESC/POS, ZPL and the like) to the printer exactly as they came, through
 * the printer's CUPS queue.
 */
namespace Brimezo.PrintAgent.Impresion;

/// <summary>Manda los bytes tal cual a la impresora, sin controlador que los convierta.</summary>
static class ImpresoraRaw
{
    public static void Imprimir(string impresora, string documento, byte[] datos, int copias) =>
        ColaCups.EnviarAsync(impresora, documento, datos, copias, raw: true, CancellationToken.None)
            .GetAwaiter().GetResult();
}
