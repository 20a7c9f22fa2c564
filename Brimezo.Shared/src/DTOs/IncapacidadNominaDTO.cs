/*
 * Carries one disability-leave entry for a payroll receipt: the days off, the leave type and the
 * money amount.
 */
namespace Brimezo.Shared.DTOs
{
    public class IncapacidadNominaDTO
    {
        public int DiasIncapacidad { get; set; }
        public string TipoIncapacidad { get; set; } = null!;
        public decimal ImporteMonetario { get; set; }
    }
}
