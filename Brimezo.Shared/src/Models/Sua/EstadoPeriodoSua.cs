/*
 * Period status: open, calculated, then paid.
 */
namespace Brimezo.Shared.Models.Sua;

public enum EstadoPeriodoSua
{
    Abierto,
    Calculado,
    Pagado
}
