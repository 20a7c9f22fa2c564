/*
 * Shows short notices (toasts): ShowToast hands the message and its level to whoever listens to
 * OnShow.
 */
using System;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Toast
{
    public class ToastService
    {
        public event Action<string, ToastNivel> OnShow;

        public void ShowToast(string mensaje, ToastNivel nivel) => OnShow?.Invoke(mensaje, nivel);
    }
}
