/*
 * Six category codes; their values are 0 through 5 in declaration order. The server's price report
 * names the same six codes by what each one means; those names stand below as aliases.
 */
namespace Brimezo.Shared.DTOs;

public enum CategoriaPrecioInconsistente
{
    A1,
    A2,
    B,
    C,
    D,
    E,

    WithTaxCeroSinConfiguracion = A1,
    WithTaxCeroConConfiguracion = A2,
    SinMenorQueCon = B,
    ConNoCoincideSGC = C,
    ConMayorQueSin = D,
    UnitWithTaxLeakLegacy = E
}
