/*
 * One series point of a chart: the label on X and the values (Unix milliseconds for time ranges)
 * on Y.
 */
namespace Brimezo.Shared.Models
{
    public class ChartsData
    {
        public string? X { get; set; }
        public long[]? Y { get; set; }
    }
}
