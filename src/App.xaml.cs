using System.IO;
using System.Windows;
using System.Windows.Threading;
using BBTT.Models;
using BBTT.Services;
using BBTT.Views;

namespace BBTT;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A start that fails before the main window shows leaves nothing on screen, so it ends after the report.
        DispatcherUnhandledException += (_, a) =>
        {
            Report(a.Exception); a.Handled = true;
            if (ShutdownMode == ShutdownMode.OnExplicitShutdown && MainWindow?.IsVisible != true) Shutdown();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Report((Exception)a.ExceptionObject);

        // No window is open while the profile dialog closes, so the program ends only when told.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var profiles = new ProfileWindow();
        if (profiles.ShowDialog() != true || profiles.Selected is null) { Shutdown(); return; }
        SignIn(profiles.Selected);
        MainWindow = new MainWindow();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }

    /// <summary>Makes the profile the one signed in, and remembers it for the next start.</summary>
    public static void SignIn(Student s)
    {
        Core.Student.Id = s.Id;
        Core.Student.Name = s.Name;
        Core.Db.SetSetting("lastStudent", s.Id.ToString());
    }

    private static void Report(Exception ex)
    {
        File.AppendAllText(AppPaths.LogPath, $"{DateTime.Now:o}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
        MessageBox.Show("Something went wrong: " + ex.Message + "\n\nThe details were written to " + AppPaths.LogPath,
            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
