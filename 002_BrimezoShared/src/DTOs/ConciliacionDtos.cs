/*
 * Confidence levels ordered low to high, and kinds of reconciliation suggestion.
 */
namespace Brimezo.Shared.DTOs;

public enum ConfianzaSugerencia
{
    Baja,
    Media,
    Alta
}

public enum TipoSugerenciaConciliacion
{
    Ninguna,
    ConfirmarPagoExistente,
    CrearPago,
    Clasificar
}
