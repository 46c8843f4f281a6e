/*
 * Sets up the main window, giving it a command that focuses and selects the search box and a new
 * MainViewModel as its data context.
 */
using System.Windows;
using System.Windows.Input;
using BBTT.Infrastructure;
using BBTT.ViewModels;

namespace BBTT.Views;

public partial class MainWindow : Window
{
    public ICommand FocusSearchCommand { get; }
    public MainWindow()
    {
        // Assigned before InitializeComponent because the property raises no change notification;
        // SearchBox is resolved only when the command runs.
        FocusSearchCommand = new RelayCommand(() => { SearchBox.Focus(); SearchBox.SelectAll(); });
        InitializeComponent();
        DataContext = new MainViewModel();
    }
}
