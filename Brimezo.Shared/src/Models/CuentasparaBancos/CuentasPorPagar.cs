/*
 * Represents a payable to a supplier, tied to an optional supplier invoice and its payments.
 * AplicarPago is the only member that moves the balance, and RowVersion lets concurrent balance
 * updates be detected.
 */
using Newtonsoft.Json;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Ordenes;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.CuentasparaBancos
{
    public class CuentasPorPagar 
    {
        public Guid CuentasPorPagarId { get; set; }
        public Guid? InquilinoId { get; set; }
        public Guid? FacturaProveedorId { get; set; }
        public Guid? ProveedorClienteId { get; set; }
        public DateTime? Fecha_Actual { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        public int Folio_Factura { get; set; }
        public decimal Importe { get; set; }
        public decimal Saldo_Proveedor { get; set; }
        public decimal Anticipo { get; set; }
        public string? Descripcion { get; set; }
        public string? Conceptos_Cuentas { get; set; }
        /// <summary>
        /// Estado financiero pendiente/parcial/pagada/vencida.
        /// </summary>
        public EstadoFinancieroCompra Estado { get; set; }
        public Guid? IdempotencyKey { get; set; }
        public DateTime? FechaLiquidacion { get; set; }
        [Timestamp] public byte[]? RowVersion { get; set; }
        /// <summary>
        /// Example: a payment of 300 on a balance of 1,000 leaves 700, raises Anticipo by 300 and
        /// sets Parcial. A later payment of 700 leaves 0, sets Pagada and stores fecha in
        /// FechaLiquidacion. Bad input throws InvalidOperationException before any field changes,
        /// and the method does not add anything to PagosProveedor.
        /// </summary>
        public void AplicarPago(decimal importe, DateTime fecha)
        {
            if (importe <= 0m)
                throw new InvalidOperationException("El pago debe ser mayor a cero.");

            // Checks the state as well as the balance, so an account marked Pagada is rejected
            // even if Saldo_Proveedor is still positive.
            if (Saldo_Proveedor <= 0m || Estado == EstadoFinancieroCompra.Pagada)
                throw new InvalidOperationException("La cuenta ya está liquidada.");

            if (importe > Saldo_Proveedor)
                throw new InvalidOperationException("El pago excede el saldo pendiente.");

            Anticipo += importe;
            Saldo_Proveedor -= importe;
            // Only a balance of exactly zero counts as paid.
            Estado = Saldo_Proveedor == 0m ? EstadoFinancieroCompra.Pagada : EstadoFinancieroCompra.ParcialmentePagada;

            if (Estado == EstadoFinancieroCompra.Pagada)
                FechaLiquidacion = fecha;
        }

        public virtual ICollection<Cliente> Proveedor { get; set; }
        public virtual FacturaProveedor? FacturaProveedor { get; set; }
        public virtual ICollection<PagoProveedor> PagosProveedor { get; set; } = new List<PagoProveedor>();
    }
}
