/*
 * Lets the user choose, create or delete a student profile before training starts, and exposes the
 * choice through Selected. Refresh reloads the list from the database after each create or delete
 * and shows the empty message when there are no profiles. Start and Delete stay enabled only while
 * a profile is selected.
 */
using System.Windows;
using System.Windows.Input;
using BBTT.Models;
using static BBTT.Services.Core;
using Student = BBTT.Models.Student;

namespace BBTT.Views;

public partial class ProfileWindow : Window
{
    /// <summary>The profile chosen to start training; null if the window was closed.</summary>
    public Student? Selected { get; private set; }

    public ProfileWindow()
    {
        InitializeComponent();
        Refresh();
        // Highlight the profile a student used last time.
        if (long.TryParse(Db.GetSetting("lastStudent"), out var last))
            List.SelectedItem = List.Items.Cast<Student>().FirstOrDefault(s => s.Id == last);
        if (List.Items.Count == 0) NewName.Focus(); else List.Focus();
    }

    private void Refresh()
    {
        var students = Db.GetStudents();
        List.ItemsSource = students;
        Empty.Visibility = students.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSelection(object sender, RoutedEventArgs e)
        => StartButton.IsEnabled = DeleteButton.IsEnabled = List.SelectedItem != null;

    private void OnStart(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not Student s) return;
        Selected = s;
        // Setting DialogResult closes the modal window and reports success to the caller.
        DialogResult = true;
    }

    private void OnCreate(object sender, RoutedEventArgs e)
    {
        var name = NewName.Text.Trim();
        // A name that is empty after trimming creates nothing and returns focus to the box.
        if (name.Length == 0) { NewName.Focus(); return; }
        var s = Db.CreateStudent(name);
        NewName.Clear();
        Refresh();
        // First expects the refreshed list to contain the new student, whose id is returned by
        // CreateStudent.
        List.SelectedItem = List.Items.Cast<Student>().First(x => x.Id == s.Id);
    }

    private void OnNameKey(object sender, KeyEventArgs e)
    {
        // Enter creates the profile, and marking it handled stops further processing of the key.
        if (e.Key == Key.Enter) { OnCreate(sender, e); e.Handled = true; }
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not Student s) return;
        // The default button is No, so only an explicit Yes deletes.
        if (MessageBox.Show(this,
                $"Permanently delete {s.Name} and all of their training records? This cannot be undone.\n\nTip: back up records from Settings first.",
                "Delete profile", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        Db.DeleteStudent(s.Id);
        Refresh();
    }
}
