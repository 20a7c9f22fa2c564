/*
 * Holds an immutable year, month and decimal total, set once in the constructor and exposed
 * through read-only properties.
 */
namespace Brimezo.Server.Services.Reportes
{
    internal sealed class MonthlyAmount
    {
        public MonthlyAmount(int year, int month, decimal total)
        {
            Year = year;
            Month = month;
            Total = total;
        }

        public int Year { get; }
        public int Month { get; }
        public decimal Total { get; }
    }
}
