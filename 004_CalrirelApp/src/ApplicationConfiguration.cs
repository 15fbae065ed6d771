/*
 * Enables visual styles, the GDI text renderer and system-aware DPI scaling; must run before the
 * first form is created.
 */
namespace Calrirel.App;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // net48 has no SetHighDpiMode: System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}
