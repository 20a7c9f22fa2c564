/*
 * Payment to a supplier applied to one CuentasPorPagar. IdempotencyKey is unique per tenant, so a
 * repeated request records the payment once.
 */
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Shared.Models.Ordenes
{
    public class PagoProveedor
    {
        public Guid PagoProveedorId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid CuentasPorPagarId { get; set; }
        public Guid? FacturaId { get; set; }
        public DateTime Fecha { get; set; }
        public decimal Importe { get; set; }
        public string? Referencia { get; set; }
        public string? CuentaBancoCodigo { get; set; }
        public string? Comentario { get; set; }
        public Guid IdempotencyKey { get; set; }
        public string? UsuarioId { get; set; }

        public virtual CuentasPorPagar? CuentaPorPagar { get; set; }
    }
}
