/*
 * Overtime kind; the explicit values put Dobles at 1 and Simples at 3.
 */
namespace Brimezo.Shared.Models.Sua;

public enum TipoHorasExtra
{
    Dobles = 1,
    Triples = 2,
    Simples = 3
}
