using System.Windows.Input;
using BBTT.Infrastructure;
using BBTT.Models;
using BBTT.Services;

namespace BBTT.ViewModels;

/// <summary>The list of troubleshooting cases; opening one shows it as a CaseViewModel.</summary>
public sealed class TroubleshootingViewModel : IPage
{
    public string Title => "Troubleshooting";
    public List<TroubleshootingCase> Cases => Core.Content.Cases;
    public ICommand OpenCommand { get; } = new RelayCommand(p =>
    {
        if (p is TroubleshootingCase c) MainViewModel.Current.Show(new CaseViewModel(c), "trouble");
    });
}
