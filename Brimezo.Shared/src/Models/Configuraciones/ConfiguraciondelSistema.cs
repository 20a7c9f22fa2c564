/*
 * Settings container for a tenant, optionally narrowed to one client and one branch; the concepts
 * it selects are held as ConfiguracionAjustes rows.
 */
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Shared.Models.Configuraciones;

public class ConfiguraciondelSistema
{
    public Guid ConfiguraciondelSistemaId { get; set; }
    public Guid InquilinoId { get; set; }
    public Guid? ClienteId { get; set; }
    public Guid? SucursalId { get; set; }

    /// <summary>
    /// Starts as an empty list, so settings can be added without a null check.
    /// </summary>
    public virtual List<ConfiguracionAjustes> ConfiguracionAjustes { get; set; } = new List<ConfiguracionAjustes>();

    public virtual Inquilino? Inquilino { get; set; }
    public virtual Cliente? Cliente { get; set; }
    public virtual Sucursal? Sucursal { get; set; }
}
