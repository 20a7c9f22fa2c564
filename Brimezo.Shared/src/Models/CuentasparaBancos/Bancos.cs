/*
 * Catalog entry for a bank with its number, legal name, optional validity window and tax key;
 * CuentasBancarias refers to it through BancosId.
 */
using System;

namespace Brimezo.Shared.Models.CuentasparaBancos
{
    public class Bancos
    {
        public Guid BancosId { get; set; }   
        public string Nombre { get; set; } 
        public int Num_Banco { get; set; }
        public string Razon_Social { get; set; }
        public DateTime? Fecha_Inicio_Vigencia { get; set; }
        public DateTime? Fecha_Final_Vigencia { get; set; }
        public string? Clave_Fiscal { get; set; }
    }
}
