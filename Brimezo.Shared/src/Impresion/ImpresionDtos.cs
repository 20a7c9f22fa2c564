/*
 * Print format, job state and station-link state. Every member has an explicit number, so
 * reordering members does not change stored values.
 */
namespace Brimezo.Shared.Impresion;

/// <summary>Formato de impresión: PDF o comando RAW.</summary>
public enum FormatoImpresion
{
    Pdf = 0,
    Raw = 1
}

/// <summary>Estado del trabajo dentro de la cola de impresión.</summary>
public enum EstadoTrabajoImpresion
{
    Pendiente = 0,
    Enviado = 1,
    Impreso = 2,
    Error = 3,
    Cancelado = 4
}

/// <summary>Estado de vinculación de una estación de impresión.</summary>
public enum EstadoVinculacion
{
    Pendiente = 0,
    Vinculado = 1,
    Expirado = 2
}
