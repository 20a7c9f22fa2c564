/*
 * Daily attendance outcome; NoAsistio is 0, so an unset day reads as absent.
 */
namespace Brimezo.Shared.Models.Nomina;
public enum EstadodeAsistencia
{
    NoAsistio,
    Asistio,
    Retardo
}
