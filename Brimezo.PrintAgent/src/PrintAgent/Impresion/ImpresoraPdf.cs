/*
 * Prints a PDF on a printer by handing it to the printer's CUPS queue, which converts PDFs for the
 * printer itself, with the number of copies asked for.
 */
namespace Brimezo.PrintAgent.Impresion;

/// <summary>Imprime un PDF en la impresora indicada.</summary>
static class ImpresoraPdf
{
    public static Task ImprimirAsync(string impresora, string documento, byte[] pdf, int copias, CancellationToken ct) =>
        ColaCups.EnviarAsync(impresora, documento, pdf, copias, raw: false, ct);
}
