/*
 * Journal entry type: daily, expense, income, or memorandum.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public enum Tipodepoliza
    {
        Diario,
        Egreso,
        Ingreso,
        Orden
    }
}
