/*
 * Cost centre that petty-cash and general expenses are charged to; the name is unique per tenant.
 */
namespace Brimezo.Shared.Models.CajaChica;

public class CentroCostos
{
    public Guid CentroCostosId { get; set; }
    public Guid InquilinoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public bool Activo { get; set; } = true;
}
