/*
 * Lists the printers installed on this computer through System.Drawing.Printing (the spooler on
 * Windows, CUPS under Mono) and resolves the printer a job names to one of them. An empty name
 * means the default printer.
 */
using System.Drawing.Printing;
using Brimezo.Shared.Impresion;

namespace Brimezo.PrintAgent.Impresion;

/// <summary>Las impresoras instaladas en este equipo, tal como se reportan a Brimezo.</summary>
static class CatalogoImpresoras
{
    public static List<ImpresoraLocalDTO> Listar()
    {
        // A new PrinterSettings points at the default printer.
        var predeterminada = new PrinterSettings().PrinterName;
        return PrinterSettings.InstalledPrinters.Cast<string>()
            .Select(nombre => new ImpresoraLocalDTO { Nombre = nombre, Predeterminada = nombre == predeterminada })
            .ToList();
    }

    /// <summary>
    /// Devuelve el nombre instalado de la impresora pedida (sin distinguir mayúsculas), o la
    /// predeterminada si el trabajo no nombra ninguna.
    /// </summary>
    public static string Resolver(string impresora)
    {
        var instaladas = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        if (string.IsNullOrWhiteSpace(impresora))
        {
            var predeterminada = new PrinterSettings().PrinterName;
            return instaladas.Contains(predeterminada)
                ? predeterminada
                : throw new ErrorImpresion("Este equipo no tiene impresora predeterminada.");
        }
        return instaladas.FirstOrDefault(x => string.Equals(x, impresora.Trim(), StringComparison.OrdinalIgnoreCase))
               ?? throw new ErrorImpresion($"La impresora \"{impresora}\" no está instalada en este equipo.");
    }
}
