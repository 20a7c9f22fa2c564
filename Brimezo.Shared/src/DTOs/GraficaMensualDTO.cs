/*
 * One month's billed and collected sales totals. MesEtiqueta formats the month in es-MX "MMM yy",
 * and a Month outside 1–12 makes it throw.
 */
using System;

namespace Brimezo.Shared.DTOs;
public class GraficaMensualDTO
{
    public int Year { get; set; }
    public int Month { get; set; }          // 1–12

    // Ventas (Transacciones C01)
    public decimal TotalFacturado { get; set; }
    public decimal TotalCobrado { get; set; }   // cobrado de ventas

    // Display helpers
    public string MesEtiqueta =>
        new DateTime(Year, Month, 1).ToString("MMM yy",
            new System.Globalization.CultureInfo("es-MX"));
}
