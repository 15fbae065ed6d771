/*
 * Enables visual styles and the GDI text renderer; must run before the first form is created.
 */
namespace Calrirel.App;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // net48 has no Application.SetHighDpiMode, so no DPI mode is set here.
    }
}
