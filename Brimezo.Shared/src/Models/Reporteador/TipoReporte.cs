/*
 * Report kinds: sales and payroll tickets, a warehouse transaction, two label layouts, and a
 * monthly report. TicketVenta is 0.
 */
namespace Brimezo.Shared.Models.Reporteador;

/// <summary>
/// Identifica el reporte principal registrado en la tabla Reportes.
/// </summary>
public enum TipoReporte
{
    TicketVenta,
    TicketNomina,
    TransaccionAlmacen,
    Etiqueta30_20,
    Etiqueta30_30,
    ReporteMensual
}
