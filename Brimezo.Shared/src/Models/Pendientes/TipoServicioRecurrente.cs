/*
 * Recurring service kind; Otro is 0, so an unset service reads as Otro.
 */
namespace Brimezo.Shared.Models.Pendientes;

public enum TipoServicioRecurrente
{
    Otro,
    LineaCelular,
    Energia,
    Agua,
    Internet,
    Renta,
    Software,
    Servidor
}
