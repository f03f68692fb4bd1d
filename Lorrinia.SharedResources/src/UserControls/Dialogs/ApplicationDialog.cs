/*
 * Hosts a dialog of one or two steps described by an IDialogContext, and stays at its owner's
 * position as the owner moves. On load it shows the first step page. The primary button does one
 * of three things: with no second step it runs the command and closes; otherwise it shows the
 * second page and sets Step; once Step is set it runs the command with the second step's context.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Lorrinia.Entities.Interfaces;

namespace Lorrinia.SharedResources.UserControls.Dialogs;

public partial class ApplicationDialog : Window, INotifyPropertyChanged
{

    public event PropertyChangedEventHandler PropertyChanged;
    private IDialogContext _dialogContext { get; set; }

    public ApplicationDialog(IDialogContext context, Window owner)
    {
        Owner = owner;
        owner.LocationChanged += OnLocationChanged;
        // Detaching on Closed keeps the owner from calling into a closed dialog when it moves.
        Closed += (sender, e) => owner.LocationChanged -= OnLocationChanged;
        DataContext = _dialogContext = context;
        InitializeComponent();
    }

    private void OnLocationChanged(object? sender, EventArgs e)
    {
        Left = Owner.Left;
        Top = Owner.Top;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        (_dialogContext.SecondaryButtonCommand)?.Execute(null);
        Close();
    }

    private void OnPrimaryClick(object sender, RoutedEventArgs eventArgs)
    {
        if (_dialogContext.StepsContext.SecondStep is null)
        {
            _dialogContext.PrimaryButtonCommand.Execute(null);
            Close();
            return;
        }
        // Step is shared state on the context, set below once the second page is shown, so the
        // next click submits instead of rebuilding the page.
        if (_dialogContext.Step)
        {
            _dialogContext.PrimaryButtonCommand.Execute(_dialogContext.StepsContext.SecondStep);
            return;
        }
        Step2 step2 = new(_dialogContext.StepsContext.SecondStep);
        StepFrame.Content = step2;

        // When the step raises this event, the handler focuses the primary button and reruns this
        // method, which then takes the Step branch.
        _dialogContext.StepsContext.SecondStep.PrimaryButtonRequested += delegate(object? s, EventArgs e)
        {
            PrimaryButton.Focus();
            OnPrimaryClick(sender, new RoutedEventArgs());
        };

        step2.CodeInput.Focus();
        _dialogContext.Step = true;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        StepFrame.Content = new Step1(_dialogContext.StepsContext.FirstStep);
        PrimaryButton.Focus();
    }

    private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        Close();
    }

    protected override void OnClosing (CancelEventArgs e)
    {
        base.OnClosing(e);
    }
}
