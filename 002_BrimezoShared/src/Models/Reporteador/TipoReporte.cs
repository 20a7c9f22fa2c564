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
    ReporteMensual,

    // Otros nombres de los mismos valores.
    Venta = TicketVenta,
    Nomina = TicketNomina,
    Etiqueta = Etiqueta30_20,
    ETIQUETAS = Etiqueta30_30,
    EtiquetaProducto = Etiqueta30_30,
    Preorden = TransaccionAlmacen,
    ReporMes = ReporteMensual
}
