/*
 * Sets the Windows Forms visual styles and the GDI+ text rendering default before any window is
 * created (net48 has no SetHighDpiMode).
 */
namespace BravoTro.Windows;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
