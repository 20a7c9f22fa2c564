/*
 * Holds the Uma, the general and border minimum wages and ValorInfonavit that apply on Fecha.
 */
namespace Brimezo.Shared.DTOs
{
    public class ValoresVigentesDTO
    {
        public DateTime Fecha { get; set; }
            public decimal Uma { get; set; }
        public decimal SalarioMinimoGeneral { get; set; }
        public decimal SalarioMinimoFrontera { get; set; }
        public decimal ValorInfonavit { get; set; }
    }
}
