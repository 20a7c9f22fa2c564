/*
 * Keeps cost, margin, discount, taxes, base price and with-tax price in private fields and
 * recalculates the prices whenever one is set through a property. Each tax rate is multiplied by
 * the base price and the results are added, not compounded. Every setter rebuilds the base price
 * from its own inputs, so the last property assigned wins and the order of assignments in an
 * object initializer changes the result. Desde and the Establecer methods write fields directly
 * and skip some or all of this.
 */
using Brimezo.Shared.Models.ConfigProducto;
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs
{
    public class PrecioConImpuestoDTO
    {
        private decimal precio_de_venta_sin_impuestos;
        private decimal precio_de_venta_con_impuestos;
        private decimal costo;
        private decimal margen;
        private decimal descuento;

      
        /// <summary>
        /// Each entry's Impuesto.Tasa is used as a fraction of the base price, so a rate of 0.16
        /// adds 16 for every 100 of base.
        /// </summary>
        private List<ImpuestoProducto> impuestos { get; set; } = new List<ImpuestoProducto>();
        /// <summary>
        /// Rebuilds the base as Costo minus the discount, ignoring the margin, then adds taxes:
        /// Costo 100, discount 10 and one 0.16 rate give base 90 and with-tax 104.40. A zero
        /// discount gives back the margin's base, Costo × (1 + margin/100).
        /// </summary>
        public decimal Descuento { 
            get { return descuento; } 
            set {
                descuento = value;
                if (descuento == 0) { precio_de_venta_sin_impuestos = Costo * (1 + (margen / 100)); }
                else {
                    precio_de_venta_sin_impuestos = Costo - descuento;
                }
                precio_de_venta_con_impuestos = precio_de_venta_sin_impuestos + SumatoriaImpuestos;

            }
        }

        /// <summary>
        /// After this setter the base equals Costo minus descuento when there is a discount, as the
        /// Descuento setter gives it, and otherwise Costo × (1 + margin/100); the with-tax price
        /// follows from that base.
        /// </summary>
        public decimal Costo { 
            get { return costo; } 
            set {
                
                    costo = value;
                    if (margen == 0) { precio_de_venta_sin_impuestos = Costo; }
                    else
                    {
                        precio_de_venta_sin_impuestos = Costo * (1 + (margen / 100));
                    }

                    if (descuento != 0)
                    {
                        precio_de_venta_sin_impuestos = Costo - descuento;
                    }
                    precio_de_venta_con_impuestos = precio_de_venta_sin_impuestos + SumatoriaImpuestos;
                
            } 
        }
        
        /// <summary>
        /// Read back rounded to two decimals; setting it rebuilds the base as Costo × (1 +
        /// margin/100), so Costo 80 and margin 25 give base 100 and, with one 0.16 rate, with-tax
        /// 116.
        /// </summary>
        public decimal Margen_de_Ganancia { 
            get {
              return Math.Round( margen,2); 
            } 
            set {
                margen = value;
                if (margen == 0) { precio_de_venta_sin_impuestos = Costo; }
                else { precio_de_venta_sin_impuestos = Costo * (1 + (margen / 100)); }
                Math.Round( precio_de_venta_con_impuestos = precio_de_venta_sin_impuestos + SumatoriaImpuestos,2);
            }
        }
        public decimal Precio_de_Venta { 
            get {
             return Math.Round( precio_de_venta_con_impuestos,2); 
            } 
            set {
                precio_de_venta_con_impuestos = value;
               
                decimal Sumtotal = 0;
                foreach (ImpuestoProducto impuesto in impuestos) 
                { 
                    Sumtotal += impuesto.Impuesto.Tasa;
                }
                // Works backwards by dividing by one plus the summed rates: 116 with one 0.16 rate
                // gives base 100; with no taxes the base equals the price given.
                precio_de_venta_sin_impuestos = precio_de_venta_con_impuestos / (1 + Sumtotal);
                
                // Only with a non-zero Costo, which avoids dividing by zero; otherwise the old
                // margin stays. Base 100 over Costo 80 gives ((100/80) − 1) × 100 = 25.
                if (Costo != 0)
                {
                    margen = ((precio_de_venta_sin_impuestos / Costo) - 1) * (100);
                }
             
            } 
        }
        /// <summary>
        /// Setting the base recomputes the margin, when Costo is non-zero, and the with-tax price.
        /// </summary>
        public decimal Precio_de_Venta_SinImpuestos
        {
            get{ return Math.Round( precio_de_venta_sin_impuestos,2); } 
            set {
                precio_de_venta_sin_impuestos = value;
                if (Costo != 0) { margen = ((precio_de_venta_sin_impuestos / Costo) - 1) * (100); }
                Math.Round( precio_de_venta_con_impuestos = precio_de_venta_sin_impuestos + SumatoriaImpuestos,2);
            }
        }
        /// <summary>
        /// Computed on each read from the current base and tax list: base 100 with rates 0.16 and
        /// 0.08 gives 24.
        /// </summary>
        public decimal SumatoriaImpuestos { 
           get {
                decimal valor = precio_de_venta_sin_impuestos;
                decimal Totalimpuestos = 0;
                foreach (ImpuestoProducto impuesto in impuestos) { 
                    decimal impuestovalor =impuesto.Impuesto.Tasa * valor;
                    Totalimpuestos += impuestovalor;
                }
                return Totalimpuestos;
            } 
        }
        /// <summary>
        /// Replacing the list recomputes the with-tax price from the current base; base and margin
        /// stay as they were.
        /// </summary>
        public List<ImpuestoProducto> Impuestos { 
            get {
            return impuestos;
            }
            set {
                impuestos = value; 
                Math.Round(precio_de_venta_con_impuestos = precio_de_venta_sin_impuestos + SumatoriaImpuestos,2);
            } 
        }
        /// <summary>
        /// Assigns the backing fields directly, so no setter logic runs and the values are kept as
        /// passed even if they disagree; a null tax list becomes an empty one.
        /// </summary>
        public static PrecioConImpuestoDTO Desde(decimal precioConImpuestos, decimal precioSinImpuestos, decimal margenGanancia, decimal costoProducto, decimal descuentoProducto, List<ImpuestoProducto>? impuestosProducto)
        {
            return new PrecioConImpuestoDTO { costo = costoProducto, descuento = descuentoProducto, margen = margenGanancia, impuestos = impuestosProducto ?? new List<ImpuestoProducto>(), precio_de_venta_sin_impuestos = precioSinImpuestos, precio_de_venta_con_impuestos = precioConImpuestos };

        }
        /// <summary>
        /// Establece el precio de venta con impuestos de un producto dentro de la orden
        /// </summary>
        /// <param name="valor"></param>
        public void EstablecerPrecioConImpuestos(decimal valor)
        {
            // Only the with-tax price changes; base, margin and taxes keep their values until a
            // setter recalculates.
            precio_de_venta_con_impuestos = valor;
        }

        /// <summary>
        /// Like the Precio_de_Venta_SinImpuestos setter, but the with-tax price keeps its old
        /// value.
        /// </summary>
        public void EstablecerPrecioBase(decimal valor)
        {
            precio_de_venta_sin_impuestos = valor;
            if (Costo != 0) { margen = ((precio_de_venta_sin_impuestos / Costo) - 1) * (100); }
        }
 /// <summary>
 /// Adding or removing a tax recomputes the with-tax price from the unchanged base.
 /// </summary>
 public void AddImpuesto(ImpuestoProducto impuesto) {
            impuestos.Add(impuesto);
            Math.Round( precio_de_venta_con_impuestos = precio_de_venta_sin_impuestos + SumatoriaImpuestos,2);
        }
        public void QuitarImpuesto(ImpuestoProducto impuesto) {
            impuestos.Remove(impuesto);
            precio_de_venta_con_impuestos = precio_de_venta_sin_impuestos + SumatoriaImpuestos;
        }
    }
}
