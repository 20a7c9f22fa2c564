/*
 * Hands a document to the CUPS queue of a printer with the lp command, the bytes going in through
 * standard input. ImpresoraRaw asks CUPS to pass them on untouched; ImpresoraPdf lets CUPS convert
 * the PDF for the printer. lp's own error text becomes an ErrorImpresion.
 */
using System.Diagnostics;

namespace Brimezo.PrintAgent.Impresion;

static class ColaCups
{
    public static async Task EnviarAsync(string impresora, string documento, byte[] datos, int copias,
        bool raw, CancellationToken ct)
    {
        var inicio = new ProcessStartInfo("lp")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var a in new[] { "-d", impresora, "-n", copias.ToString(), "-t", documento ?? "Brimezo" })
            inicio.ArgumentList.Add(a);
        if (raw)
        {
            inicio.ArgumentList.Add("-o");
            inicio.ArgumentList.Add("raw");
        }

        using var lp = Process.Start(inicio)!;
        var salida = lp.StandardOutput.ReadToEndAsync();
        var errores = lp.StandardError.ReadToEndAsync();
        using (var entrada = lp.StandardInput.BaseStream)
            await entrada.WriteAsync(datos, 0, datos.Length, ct);
        await lp.WaitForExitAsync(ct);
        await salida;
        if (lp.ExitCode != 0)
            throw new ErrorImpresion($"CUPS no aceptó el trabajo para {impresora}: {(await errores).Trim()}");
    }
}
