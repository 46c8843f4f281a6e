using System.Windows;
using System.Windows.Input;
using BBTT.Infrastructure;
using BBTT.Services;
using BBTT.Views;
using Microsoft.Win32;

namespace BBTT.ViewModels;

/// <summary>Where the records are kept, backing them up, and switching profile.</summary>
public sealed class SettingsViewModel : IPage
{
    public string Title => "Settings";
    public string DataFolder => AppPaths.DataDir;
    public string DatabasePath => AppPaths.DatabasePath;
    public string ContentPacksFolder => AppPaths.ContentPacksDir;

    public ICommand BackupCommand { get; } = new RelayCommand(() =>
    {
        // The suggested file name carries the day in yyyy-MM-dd form, so backups taken on
        // different days get different default names and sort by date.
        var dlg = new SaveFileDialog { Title = "Back up training records", FileName = $"training-{DateTime.Now:yyyy-MM-dd}.db", Filter = "Training records (*.db)|*.db" };
        // ShowDialog returns a nullable bool, and both cancel and close count as not true, so
        // nothing is written.
        if (dlg.ShowDialog() != true) return;
        Core.Db.Backup(dlg.FileName);
        MessageBox.Show("Training records backed up to " + dlg.FileName, "Back up records", MessageBoxButton.OK, MessageBoxImage.Information);
    });

    public ICommand SwitchProfileCommand { get; } = new RelayCommand(() =>
    {
        var w = new ProfileWindow { Owner = Application.Current.MainWindow };
        if (w.ShowDialog() != true || w.Selected is null)
        {
            // The dialog may have deleted the signed-in profile; the program does not stay on it.
            if (Core.Db.GetStudents().All(s => s.Id != Core.Student.Id)) Application.Current.Shutdown();
            return;
        }
        // Sign in before refreshing, so the main view picks up the newly chosen student.
        App.SignIn(w.Selected);
        MainViewModel.Current.RefreshStudent();
        MainViewModel.Current.Go("home");
    });
}
