/*
 * A printing failure whose message is meant for the operator: ServicioAgente reports it to the
 * server and shows it in the balloon as it is, without the exception's type name.
 */
namespace Brimezo.PrintAgent.Impresion;

/// <summary>Error de impresión con un mensaje que se le puede mostrar tal cual al operario.</summary>
sealed class ErrorImpresion : Exception
{
    public ErrorImpresion(string mensaje) : base(mensaje) { }
}
