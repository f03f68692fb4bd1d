/*
 * Builds dialog view models for sign-out, quit and troubleshooting prompts. Each has a first step
 * with a title and message. Sign-out and quit also get a second confirmation step unless
 * singleStep is set. That second step comes from CreateStep2ViewModel, which keeps one cached
 * instance across calls to this builder.
 */
using System.Windows.Input;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Interfaces;
using Lorrinia.SharedResources.Strings;

namespace Lorrinia.ViewModels.Dialogs;

public class DialogContextBuilder
{
    /// <summary>
    /// Holds the last second step handed out. It is reused while it shows a validation error, so
    /// its countdown continues in a rebuilt dialog; otherwise it is disposed and replaced.
    /// </summary>
    private Step2ViewModel? _cachedStep2ViewModel;

    public IDialogContext CreateSignOutContext(ICommand primaryButtonCommand, bool singleStep)
    {
        var stepsContext = new DialogStepsContext() { FirstStep = new Step1ViewModel(NotificationText.GetText("SignOutTitle"), NotificationText.GetText("SignOutDescription")) };

        if (!singleStep)
        {
            stepsContext.SecondStep = CreateStep2ViewModel(
                NotificationText.GetText("SignOutConfirmTitle"),
                NotificationText.GetText("SignOutConfirmDescription"),
                NotificationText.GetText("RetryMessage"));
        }

        return new DialogViewModel(stepsContext)
            {
                PrimaryButtonCommand = primaryButtonCommand,
                PrimaryButtonText = "Sign Out",
            };
    }

    public IDialogContext CreateQuitContext(ICommand primaryButtonCommand, bool singleStep)
    {
        var stepsContext = new DialogStepsContext() { FirstStep = new Step1ViewModel(NotificationText.GetText("QuitTitle"), NotificationText.GetText("QuitDescription")) };

        if (!singleStep)
        {
            stepsContext.SecondStep = CreateStep2ViewModel(
                NotificationText.GetText("QuitTitle"),
                NotificationText.GetText("QuitConfirmDescription"),
                NotificationText.GetText("RetryMessage"));
        }

        return new DialogViewModel(stepsContext)
        {
            PrimaryButtonCommand = primaryButtonCommand,
            PrimaryButtonText = "Quit",
        };
    }

    private Step2ViewModel CreateStep2ViewModel(string title, string message, string validationErrorMessage)
    {
        // A cached step still in its error state keeps its timer, code and countdown, and only its
        // texts are swapped. So a quit dialog opened during a sign-out error carries on the same
        // countdown.
        if (_cachedStep2ViewModel?.HasValidationError == true)
        {
            _cachedStep2ViewModel.Title = title;
            _cachedStep2ViewModel.Message = message;
            _cachedStep2ViewModel.ValidationErrorMessage = validationErrorMessage;
            return _cachedStep2ViewModel;
        }
        
        // Disposing stops the old step's timer before the step is dropped. On the first call
        // nothing is cached, so the null-conditional skips this.
        _cachedStep2ViewModel?.Dispose();
        _cachedStep2ViewModel = new Step2ViewModel(title, message, validationErrorMessage);
        return _cachedStep2ViewModel;
    }

    /// <summary>
    /// Always a single-step dialog with no second step, and its texts are fixed strings rather than
    /// looked up.
    /// </summary>
    public IDialogContext CreateTroubleshootingContext(ICommand primaryButtonCommand)
    {
        var stepsContext = new DialogStepsContext() 
        {
            FirstStep = new Step1ViewModel(
                "Run Troubleshooting Script?",
                "This script gathers logs and forwards them to Lorrinia Support. It collects all necessary information, which is then password-protected. By executing this script, you agree to share the gathered data with the Lorrinia team for the purposes of troubleshooting and tracking.") 
        };

        return new DialogViewModel(stepsContext)
        {
            PrimaryButtonCommand = primaryButtonCommand,
            PrimaryButtonText = "Start",
        };
    }
}
