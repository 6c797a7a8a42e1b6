/*
 * Entry point. Printer-install switches return their exit code before any WPF application is
 * created. Otherwise the app chooses a server (saved or picked in a dialog), runs the update step,
 * and then shows the main window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
namespace Evsaria.Poste;

/// <summary>Single native poste application: first-run setup, updates, and the caisse window.</summary>
public static class Program
{
    public const string LocalUrl = "http://127.0.0.1:5163/";

    public static string DataFolder { get => ServerChoice.DataFolder; }

    [STAThread]
    public static int Main(string[] args)
    {
        // Returns that path's exit code directly, without starting the WPF application.
        if (args.Contains("--installer-imprimante-usb", StringComparer.Ordinal)) return PrinterSetupElevation.Run(args);
        if (args.Contains("--installer-imprimante-reseau", StringComparer.Ordinal)) return NetworkPrinterElevation.Run(args);
        // Explicit shutdown keeps the process alive between the chooser dialog and the main
        // window, so every exit path calls Shutdown.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show("Une erreur inattendue est survenue · حدث خطأ غير متوقع :\n" + e.Exception.Message, "Evsaria NG", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the error handled keeps the application running after the message box.
            e.Handled = true;
        };
        app.Startup += async (_, _) =>
        {
            ServerChoice? server = await ServerChoice.AtStartAsync(args);
            if (server is null)
            {
                // The dialog argument is true when the app was launched without --choisir.
                var dialog = new ChooseWindow(!args.Contains("--choisir"));
                if (dialog.ShowDialog() != true || dialog.Chosen is null) { app.Shutdown(); return; }
                server = dialog.Chosen;
                server.Save();
            }
            // When the update step returns true, the app exits without opening the main window.
            if (await MiseAJour.RunAsync(server)) { app.Shutdown(); return; }
            var main = new MainWindow(server);
            main.Closed += (_, _) =>
            {
                // The new process starts before this one shuts down.
                if (main.SwitchRequested) Restart();
                app.Shutdown();
            };
            main.Show();
        };
        return app.Run();
    }

    /// <summary>Switch servers: relaunch with the picker.</summary>
    private static void Restart()
    {
        var exe = Environment.ProcessPath;
        // If the executable path is null, no restart happens and the app simply closes.
        if (exe is not null) Process.Start(new ProcessStartInfo(exe, "--choisir") { UseShellExecute = false });
    }
}
