/*
 * Hosts a quiz question and keeps keyboard focus where the answer is entered, moving it again each
 * time the view model's Q property changes. Number keys 1 to 6, on the main row or the keypad,
 * select a multiple-choice answer unless a text box or combo box has focus.
 */
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using BBTT.ViewModels;

namespace BBTT.Views;

public partial class QuizView : UserControl
{
    public QuizView()
    {
        InitializeComponent();
        // Focus the answer control as soon as the view appears…
        Loaded += (_, _) => FocusAnswer();
        // …and again every time the question changes (the same view is reused across questions).
        DataContextChanged += (_, e) =>
        {
            // Moving the handler from the old view model to the new one keeps a replaced view
            // model from still driving this view.
            if (e.OldValue is INotifyPropertyChanged oldVm) oldVm.PropertyChanged -= OnVmChanged;
            if (e.NewValue is INotifyPropertyChanged newVm) newVm.PropertyChanged += OnVmChanged;
        };
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(QuizViewModel.Q))
            Dispatcher.BeginInvoke(FocusAnswer, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void FocusAnswer()
    {
        if (DataContext is QuizViewModel q && q.IsNumeric) { NumericBox.Focus(); Keyboard.Focus(NumericBox); }
        else { Focus(); Keyboard.Focus(this); }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox or ComboBox) return;
        if (DataContext is not QuizViewModel q || !q.IsChoice) return;
        // Maps the key to a choice number, e.g. NumPad3 gives 3; any other key gives 0 and is
        // ignored.
        int n = e.Key switch { >= Key.D1 and <= Key.D6 => e.Key - Key.D1 + 1, >= Key.NumPad1 and <= Key.NumPad6 => e.Key - Key.NumPad1 + 1, _ => 0 };
        // The key is marked handled only when the command accepts and runs the choice.
        if (n > 0 && q.SelectChoiceCommand.CanExecute(n.ToString())) { q.SelectChoiceCommand.Execute(n.ToString()); e.Handled = true; }
    }
}
