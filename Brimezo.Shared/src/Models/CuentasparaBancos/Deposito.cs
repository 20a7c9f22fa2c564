/*
 * Records one bank deposit with its folio, dates, banking concept, reference, description and
 * amount, linked to a collection of Cliente, a FormadeCobro and a CuentasBancarias.
 */
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Nomina;
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.Models.CuentasparaBancos
{
    public class Deposito
    {
        public Guid DepositoId { get; set; }
        public int Folio_Factura { get; set; }
        public DateTime? Fecha_Actual { get; set; }
        public DateTime? Fecha_Aplicacion { get; set; }
        public string Concepto_Bancario { get; set; }
        public string Referecnia { get; set; }
        public string Descripcion { get; set; }
        public decimal Importe { get; set; }

        /// <summary>
        /// These navigations have no initializers and stay null until loaded or assigned.
        /// </summary>
        public virtual ICollection<Cliente> Empresa { get; set; }
        public virtual FormadeCobro FormadeCobro { get; set; }
        public virtual CuentasBancarias Cuenta_Bancaria { get; set; }
    }
}
