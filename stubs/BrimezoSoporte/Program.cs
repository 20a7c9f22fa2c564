/*
 * Stand-in for BrimezoSoporte.exe, the remote support program that BravoTro installs as its Support
 * component (a single executable) and opens when the user clicks "Solicitar soporte". That program
 * is not in the tree; this plain one only shows that support was requested for this device.
 */
namespace BrimezoSoporte;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        MessageBox.Show($"Se solicitó soporte para este equipo ({Environment.MachineName}, usuario {Environment.UserName}).\n\nUn técnico de Brimezo se comunicará contigo.",
            "BrimezoSoporte", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
