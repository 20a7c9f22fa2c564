/*
 * Turns start with Windows on and off through the per-user Run key. The value name is the one the
 * BravoTro installer writes for this agent, so both manage the same entry; the agent's own entry
 * starts it in background mode, and the saved configuration supplies server and tenant.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace Brimezo.PrintAgent;

/// <summary>Si el agente arranca solo al iniciar sesión en Windows.</summary>
static class InicioWindows
{
    private const string Clave = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Valor = "BrimezoPrintAgent";

    public static bool Activo
    {
        get
        {
            using var clave = Registry.CurrentUser.OpenSubKey(Clave);
            return clave?.GetValue(Valor) is string;
        }
        set
        {
            using var clave = Registry.CurrentUser.CreateSubKey(Clave);
            if (value)
                clave.SetValue(Valor, $"\"{Application.ExecutablePath}\" --segundo-plano");
            else
                clave.DeleteValue(Valor, throwOnMissingValue: false);
        }
    }
}
