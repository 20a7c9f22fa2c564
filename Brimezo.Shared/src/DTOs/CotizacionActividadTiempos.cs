/*
 * Shared timing constants; the 90-second one spans three 30-second intervals.
 */
namespace Brimezo.Shared.DTOs;

public static class CotizacionActividadTiempos
{
    public const int LATIDO_SEGUNDOS = 30;
    public const int VIGENCIA_SEGUNDOS = 90;
    public const int LIMPIEZA_MINUTOS = 60;
}
