/*
 * Second dialog page for entering a numeric code. Only digits can be typed, focus goes to the code
 * box once rendering is done, and Enter asks the context to press the primary button.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Lorrinia.Entities.Interfaces;

namespace Lorrinia.SharedResources.UserControls.Dialogs;

/// <summary>
/// Interaction logic for Step2.xaml
/// </summary>
public partial class Step2 : Page
{
    public Step2(IValidatableDialogStepContext context)
    {
        DataContext = context;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Queued at Render priority, so focus is set after the Loaded handler has returned rather
        // than inside it.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            CodeInput.Focus();
            Keyboard.Focus(CodeInput);
        }));
    }

    private void AcceptOnlyNumbers(object sender, TextCompositionEventArgs e)
    {
        Regex regex = new Regex("[^0-9]+");
        // Rejects any composed text that contains a non-digit, so a typed "a" is blocked while "7"
        // passes.
        e.Handled = regex.IsMatch(e.Text);
    }

    private void CodeInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            (DataContext as IValidatableDialogStepContext).RequestPrimaryButton();
            e.Handled = true;
        }
    }
}
