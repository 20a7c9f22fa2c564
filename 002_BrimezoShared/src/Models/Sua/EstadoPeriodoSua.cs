/*
 * Period status: open, calculated, then paid.
 */
namespace Brimezo.Shared.Models.Sua;

public enum EstadoPeriodoSua
{
    Abierto,
    Calculado,
    Pagado,

    // Otros nombres de los mismos estados.
    Capturado = Abierto,
    Borrador = Abierto,
    PagadoVenceFechado = Pagado,
}
