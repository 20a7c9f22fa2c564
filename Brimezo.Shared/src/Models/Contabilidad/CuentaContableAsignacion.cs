/*
 * Assigns a ledger account, by CuentasContablesId, to a required text key within one tenant.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Shared.Models.Contabilidad;

public class CuentaContableAsignacion
{
    public Guid CuentaContableAsignacionId { get; set; }
    public Guid InquilinoId { get; set; }
    /// <summary>
    /// Holds strings of the same kind as the LlavesContables constants.
    /// </summary>
    [Required]
    public string Llave { get; set; }
    public Guid CuentasContablesId { get; set; }

    public virtual CuentasContables CuentasContables { get; set; }
}
