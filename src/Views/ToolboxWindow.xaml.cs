/*
 * Opens the toolbox in its own window, bound to a new ToolboxViewModel.
 */
using System.Windows;
using BBTT.Infrastructure;
using BBTT.ViewModels;

namespace BBTT.Views;

public partial class ToolboxWindow : Window
{
    public ToolboxWindow()
    {
        InitializeComponent();
        DataContext = new ToolboxViewModel();
    }
}
