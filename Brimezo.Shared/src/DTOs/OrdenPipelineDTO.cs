/*
 * Carries one sales order as a row in an order pipeline: folios, customer and billing mode,
 * amounts, invoicing and reconciliation flags, and fulfilment state with shipping dates and
 * tracking details.
 */
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.DTOs;

public class OrdenPipelineDTO
{
    public Guid OrdenId { get; set; }
    public int FolioOrden { get; set; }
    public int FolioCotizacion { get; set; }

    public string? ClienteNombre { get; set; }
    public string? ClienteEmail { get; set; }
    public ModalidadFacturacionCliente ModalidadFacturacion { get; set; }

    public DateTime? FechaOrden { get; set; }
    public decimal Total { get; set; }
    public decimal Pagado { get; set; }
    /// <summary>
    /// Adeudo is recomputed on each read as Total minus Pagado and is not clamped: Total 1000 and
    /// Pagado 400 gives 600, and Pagado 1200 gives -200.
    /// </summary>
    public decimal Adeudo => Total - Pagado;

    public bool Cancelada { get; set; }
    public bool Conciliada { get; set; }

    public bool Facturada { get; set; }
    public string? FacturaFolio { get; set; }

    public int DiasHabilesdeEntrega { get; set; }
    public int CantidadArticulos { get; set; }

    public EstadoCumplimientoOrden EstadoCumplimiento { get; set; }
    public DateTime? FechaEntregaPrometida { get; set; }
    public DateTime? FechaEnvio { get; set; }
    public DateTime? FechaEntregaReal { get; set; }
    public string? Transportista { get; set; }
    public string? NumeroGuia { get; set; }
}
