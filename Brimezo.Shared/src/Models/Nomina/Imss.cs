/*
 * Holds an employee's social security and tax data: NSS, clinic, the daily, desired, hourly and
 * integrated salaries, CURP, RFC, Infonavit and Fonacot amounts, and pension status.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Nomina
{
    public class Imss
    {
        public Guid ImssId { get; set; }
        /// <summary>
        /// Accepts exactly eleven digits; "12345678901" passes and "1234567890" fails.
        /// </summary>
        [RegularExpression(@"^(\d{2})(\d{2})(\d{2})\d{5}$", ErrorMessage = "Número no Válido")]
        public string Num_Seguro{ get; set; }
        public int Num_Clinica { get; set; }
        public decimal Salario_Diario { get; set; }
        public decimal Salario_Deseado { get; set; }
        public decimal Salario_Hora { get; set; }
        public decimal Salario_Integrado { get; set; }
        public string Curp { get; set; }
        /// <summary>
        /// Requires three or four uppercase letters (Ñ and &amp; allowed), six date digits with
        /// month 01–12 and day 01–31, then three characters, the last being A or a digit; single
        /// spaces or hyphens may separate the parts.
        /// </summary>
        [RegularExpression(@"^([A-ZÑ&]{3,4}) ?(?:- ?)?(\d{2}(?:0[1-9]|1[0-2])(?:0[1-9]|[12]\d|3[01])) ?(?:- ?)?([A-Z\d]{2})([A\d])$", ErrorMessage = "Rfc no Válido")]
        public string Rfc { get; set; }
        public decimal InfonavitFijo { get; set; }
        public decimal InfonavitVSM { get; set; }
        public decimal Fonacot { get; set; }
        public bool CreditoInfonavit { get; set; }
        public bool Pensionado { get; set; }
        public TipodePension TipodePension { get; set; }
    }
}
