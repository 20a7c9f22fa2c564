/*
 * Remembers which counterparty account number was seen paying a given client, per tenant, so later
 * deposits carrying that account can offer the client as a suggestion.
 */
using Brimezo.Shared.Models.ClienteModel;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Conciliacion
{
    /// <summary>
    /// Memoria de auto-aprendizaje de la CLABE bancaria del cliente (estrategia ②).
    /// Si conciliaste un cobro contra un cliente y ese ingreso traia la CLABE de
    /// quien deposito, se guarda aqui: la proxima vez aparecera sugerido para ese cliente.
    /// No asigna el cliente automaticamente; el sistema solo sugiere CLABEs conocidas.
    /// </summary>
    public class CuentaContraparteCliente
    {
        [Key] public Guid CuentaContraparteClienteId { get; set; }
        public Guid InquilinoId { get; set; }

        /// <summary>
        /// Nullable and capped at 32 characters, the same limit as
        /// MovimientoBancario.CuentaContraparte, so a value taken from a movement fits here without
        /// truncation.
        /// </summary>
        [MaxLength(32)] public string? CuentaContraparte { get; set; }
        public Guid ClienteId { get; set; }
        public DateTime FechaCreacion { get; set; }

        public virtual Cliente? Cliente { get; set; }
    }
}
