/*
 * Sets the Windows Forms visual styles, the GDI+ text rendering default and per-monitor DPI
 * awareness before any window is created.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
    }
}
