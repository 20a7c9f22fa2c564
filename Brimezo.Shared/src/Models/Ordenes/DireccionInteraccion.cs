/*
 * Direction of an interaction. Entrante is 0, so a message with no direction set counts as
 * incoming rather than internal.
 */
namespace Brimezo.Shared.Models.Ordenes;

/// <summary>
/// Dirección de una interacción dentro de la operación.
///
/// ¿QUÉ NUEVO CONOCIMIENTO AGREGA?
/// Diferencia si el mensaje vino del cliente/proveedor,
/// si salió desde Brimezo o si fue una nota interna.
///
/// KEEP IT SIMPLE:
/// Este enum no reemplaza roles de usuario.
/// Solo resume el sentido comunicativo del mensaje.
/// </summary>
public enum DireccionInteraccion
{
    Entrante,
    Saliente,
    Interna
}
