/*
 * Confidence levels ordered low to high, and kinds of reconciliation suggestion.
 */
namespace Brimezo.Shared.DTOs;

public enum ConfianzaSugerencia
{
    Baja,
    Media,
    Alta,

    // Usados por el servidor y las pantallas.
    Ninguna
}

public enum TipoSugerenciaConciliacion
{
    Ninguna,
    ConfirmarPagoExistente,
    CrearPago,
    Clasificar,

    // Usados por el servidor y las pantallas.
    Manual
}
