/*
 * Splits a lot's quantity across containers: each row says how many units of one LoteSerial sit in
 * one Contenedor. Expiry, product and tenant are read from the linked LoteSerial, not stored on
 * this row.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Inventario
{
    /// <summary>
    /// Desde un número de lote, cuántas unidades físicas en qué contenedores, cuando van a vencer.
    /// Hay Bd.
    /// Se alimenta: 
    /// Siempre que ts entra stock con lote (compra, recepcion de ajuste devolución de cliente).
    /// Si un lote en particular se esta vendiendo normalmente solo se espera a que llegue la orden de
    /// cobro desde facturación. Si salen mas de un lote en una transacción entonces como ingreso desde factura,
    /// se puede descontar alguna cantidad de lote X y el resto de otro Lote Y si aún queda algo pendiente de descontar.
    /// </summary>

    public class StockLote
    {
        [Key]
        public Guid StockLoteId { get; set; }
        public Guid LoteSerialId { get; set; }
        public Guid ContenedorId { get; set; }
        /// <summary>
        /// Decimal quantity of this lot in this container; a lot spread across several containers
        /// has one row per container.
        /// </summary>
        public decimal Cantidad { get; set; }
        public virtual LoteSerial LoteSerial { get; set; }
        public virtual Contenedor Contenedor { get; set; }
    }
}
