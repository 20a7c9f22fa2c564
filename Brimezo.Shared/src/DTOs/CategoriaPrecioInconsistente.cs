/*
 * Six category codes; their values are 0 through 5 in declaration order.
 */
namespace Brimezo.Shared.DTOs;

public enum CategoriaPrecioInconsistente
{
    A1,
    A2,
    B,
    C,
    D,
    E
}
