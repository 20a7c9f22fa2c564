/*
 * Period length: monthly (0) or bimonthly (1).
 */
namespace Brimezo.Shared.Models.Sua;

public enum TipoPeriodoSua
{
    Mensual,
    Bimestral
}
