/*
 * Describes one ledger account of a tenant with its level, number, name, required flag and
 * classification enums.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Brimezo.Shared.Models.CuentasparaBancos
{
    public class CuentasContables
    {
        public Guid CuentasContablesId { get; set; }
        public Guid InquilinoId { get; set; }
        [Required(ErrorMessage = "El campo Nivel es requerido")]
        public int Nivel { get; set; }
        /// <summary>
        /// Numero is stored as decimal(18,4), so the account number is held as a number with up to
        /// four decimals rather than as text.
        /// </summary>
        [Column(TypeName = "decimal(18,4)")]
        [Required(ErrorMessage = "El campo Número es requerido")]
        public decimal Numero { get; set; }
        [Required(ErrorMessage = "El campo Nombre es requerido")]
        public string Nombre { get; set; }
        public bool Es_requerido { get; set; }
        public Guid SubId { get; set; }


        public NiveldeCuenta NiveldeCuenta { get; set; }
        public TipodeCuenta TipodeCuenta { get; set; }
        public Naturaleza Naturaleza { get; set; }
        public Clasificacion Clasificacion { get; set; }
    }
}
