/*
 * Holds one spreadsheet cell as text, as a number or as neither; EstaVacia is true only when both
 * are null.
 */
namespace Brimezo.Shared.Conciliacion;

/// <summary>
/// Celda leída de una hoja .xlsx: puede traer texto o un número (Excel usa
/// números también para las fechas).
/// </summary>
internal class CeldaXlsx
{
    public string? Texto { get; set; }

    public double? Numero { get; set; }

    public bool EstaVacia => Texto == null && Numero == null;
}
