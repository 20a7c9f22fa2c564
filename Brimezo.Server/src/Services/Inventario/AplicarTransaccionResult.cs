/*
 * Carries a successful transaction's identifier, folio and stock warnings; the warnings list
 * starts empty rather than null.
 */
namespace Brimezo.Server.Services.Inventario;

/// <summary>
/// Resultado exitoso de AplicarTransaccionArticulosAsync.
/// Si no hay advertencias, AdvertenciasStock queda vacío.
/// </summary>
public class AplicarTransaccionResult
{
    public Guid TransaccionArticulosId { get; set; }
    public int Folio { get; set; }
    public List<AdvertenciaStock> AdvertenciasStock { get; set; } = new();
    public bool Exito => AdvertenciasStock.Count == 0;
    public string Mensaje => string.Join("; ", AdvertenciasStock.Select(a => a.Mensaje));
}

public class AdvertenciaStock
{
    public Guid ProductoId { get; set; }
    public Guid ContenedorId { get; set; }
    public decimal CantidadResultante { get; set; }
    /// <summary>
    /// Whoever creates a warning must set this; default! only silences the compiler's null check.
    /// </summary>
    public string Mensaje { get; set; } = default!;
}
