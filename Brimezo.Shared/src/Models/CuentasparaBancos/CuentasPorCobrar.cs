/*
 * Holds one receivable with its folio, dates, reference, description and amounts, linked to a
 * collection of Cliente, a FormadeCobro and a CuentasBancarias.
 */
using Newtonsoft.Json;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Nomina;
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.Models.CuentasparaBancos
{
    public class CuentasPorCobrar
    {
        public Guid CuentasPorCobrarId { get; set; }
        public int Folio_Factura { get; set; }
        public DateTime? Fecha_Actual { get; set; }
        public DateTime? Fecha_Aplicacion { get; set; }
        public string Referencia { get; set; }
        public string Descripcion { get; set; }
        /// <summary>
        /// The amounts are independent fields, and this class derives none of them from the others.
        /// </summary>
        public decimal Cobro { get; set; }
        public decimal Importe { get; set; }
        public decimal Saldo_Cliente { get; set; }
        public decimal Anticipo { get; set; }
        public decimal Por_Depositar { get; set; }
        public string Conceptos_Cuentas { get; set; }

        /// <summary>
        /// These navigations have no initializer, so they are null until loaded or assigned.
        /// </summary>
        public virtual ICollection<Cliente> Empresa { get; set; }
        public virtual FormadeCobro FormadeCobro { get; set; } 
        public virtual CuentasBancarias Cuenta_Banacaria { get; set; } 
    }
}
