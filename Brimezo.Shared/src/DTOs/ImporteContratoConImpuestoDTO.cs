/*
 * Tracks a contract amount with and without VAT at a fixed 16% rate. Setting either amount
 * recomputes the other through the private fields, and SumatoriaImpuestos derives the tax from the
 * pre-tax field.
 */
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Shared.DTOs;
    public class ImporteContratoConImpuestoDTO
    {
    private decimal importe_sin_impuestos;
    private decimal importe_con_impuestos;
    private decimal importe;
    private decimal descuento;

        /// <summary>
        /// Recomputed on every read from importe_sin_impuestos: 100 gives 0.16 × 100 = 16.
        /// </summary>
        public decimal SumatoriaImpuestos
        {
            get
            {   
                decimal ImporteSinImpuestos = this.importe_sin_impuestos;
                decimal TasaIva = 16.00m;
                decimal sumatoriaImpuestos = 0;
                decimal IVA = (TasaIva / 100) * ImporteSinImpuestos;
                sumatoriaImpuestos += IVA;

                return sumatoriaImpuestos;
            }
        }
        public decimal Importe
        {
            get
            {
                return importe;
            }
            set
            {
                this.importe = value;
                // This assignment must come before the next line, because SumatoriaImpuestos reads
                // importe_sin_impuestos. With Importe = 100, that gives 100 + 16 = 116 with tax.
                this.importe_sin_impuestos = this.Importe;
                this.importe_con_impuestos = this.importe_sin_impuestos + this.SumatoriaImpuestos;
            }
        }

        public decimal Importe_con_Impuestos { 
            get { return this.importe_con_impuestos; }
            set {
                this.importe_con_impuestos = value;
                decimal impuestos = 0.00m;
                //Calcular impuesto
                {
                    decimal IVA = 0.16m;
                    impuestos = impuestos + IVA;
                }
                // Works backwards from the taxed amount: 116 / 1.16 = 100.
                this.importe_sin_impuestos = this.importe_con_impuestos / (1m + impuestos);
            } 
        }
        public decimal Importe_sin_Impuestos
        {
            get { return this.importe_sin_impuestos; }
            set
            {
                this.importe_sin_impuestos = value;
                this.importe_con_impuestos = this.importe_sin_impuestos + this.SumatoriaImpuestos;
            }
        }

        /// <summary>
        /// Cuts off digits instead of rounding. For value 1.23456 and decimals 2, the factor is
        /// 100, which gives 123.456, truncated to 123, so the result is 1.23. Negative values move
        /// toward zero.
        /// </summary>
        public decimal Truncate(decimal value, int decimals)
        {
            decimal factor = (decimal)Math.Pow(10, decimals);
            return Math.Truncate(factor * value) / factor;
        }

    }
