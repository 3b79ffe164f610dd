/*
 * Newer Windows Forms generates this class; .NET Framework does not, so it is written here.
 */
namespace Ginkgo.Updater;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
