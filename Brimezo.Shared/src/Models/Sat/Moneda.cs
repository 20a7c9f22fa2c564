/*
 * SAT currency catalogue (c_Moneda): NombreMoneda holds the ISO code (MXN, USD) and Decimales the
 * decimals the currency allows.
 */
namespace Brimezo.Shared.Models.Sat
{
    public class Moneda
    {
        public Guid MonedaId { get; set; }
        public string? NombreMoneda { get; set; }
        public string? Descripcion { get; set; }
        public int Decimales { get; set; }
    }
}
