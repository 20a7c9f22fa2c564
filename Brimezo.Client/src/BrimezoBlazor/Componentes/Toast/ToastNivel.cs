/*
 * Four toast severity levels, Info through Error, numbered 0 to 3.
 */
namespace Brimezo.Client.BrimezoBlazor.Componentes.Toast
{
    public enum ToastNivel
    {
        Info,
        Success,
        Warning,
        Error
    }
}
