namespace AssetOnlineLauncher;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // Must run before the first window is created; WinForms throws if it is called afterwards.
        Application.SetCompatibleTextRenderingDefault(false);
        // The command that AppRegistration registers for Apps & Features.
        if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase)) { MainForm.RunUninstall(); return; }
        Application.Run(new MainForm(args));
    }
}
