/*
 * Takes executable path, package URL and expected hash as arguments; with fewer, exits silently.
 */
namespace Ginkgo.Updater;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length < 3)
            return;

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(args[0], args[1], args[2]));
    }
}
