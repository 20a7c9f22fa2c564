/*
 * Carries one overtime entry for a payroll receipt: the days, the type of hours, the number of
 * hours and the amount paid.
 */
namespace Brimezo.Shared.DTOs
{
    public class HorasExtraNominaDTO
    {
        public int Dias { get; set; }
        public string TipoHoras { get; set; } = null!;
        public int HorasExtra { get; set; }
        public decimal ImportePagado { get; set; }
    }
}
