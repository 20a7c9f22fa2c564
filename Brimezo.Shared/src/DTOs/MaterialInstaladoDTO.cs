/*
 * Groups what a job used, as product lines with decimal quantities, and the borrowed tools not yet
 * reported back, with who took each and when. Both lists in MaterialInstaladoDTO start empty, so a
 * job with nothing installed or pending still serializes as two empty lists rather than nulls.
 */
namespace Brimezo.Shared.DTOs;

public class MaterialInstaladoLineaDTO
{
    public Guid ProductoId { get; set; }
    public string ProductoNombre { get; set; }
    public decimal Cantidad { get; set; }
}

/// <summary>Herramienta prestada en un trabajo que todavía no se reporta de vuelta.</summary>
public class HerramientaPendienteDTO
{
    public Guid HerramientaId { get; set; }
    public string Nombre { get; set; }
    public string CodigoActivo { get; set; }
    public string EmpleadoNombre { get; set; }
    public DateTime FechaSalida { get; set; }
}

public class MaterialInstaladoDTO
{
    public List<MaterialInstaladoLineaDTO> Material { get; set; } = new();
    public List<HerramientaPendienteDTO> HerramientasPendientes { get; set; } = new();
}
