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
    DocumentosPendientes,
    PagosMultiples,
    Manual,

    // Otros nombres de los mismos valores.
    PagoCapturado = ConfirmarPagoExistente,
    PagoExistente = ConfirmarPagoExistente,
    UnPago = ConfirmarPagoExistente,
    ReglaIngresoManual = Clasificar,
    Regla = Clasificar,
    SinSugerencia = Ninguna
}
