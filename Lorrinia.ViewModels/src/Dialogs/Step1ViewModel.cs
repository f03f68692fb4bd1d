/*
 * Holds the title and message of a dialog step and raises a change notice when either changes.
 * Step2ViewModel builds on it.
 */
using Lorrinia.Entities.Interfaces;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Dialogs;

public class Step1ViewModel : BaseViewModel, IDialogStepContext
{
    private string _title;
    private string _message;

    public string Title
    {
        get => _title;
        set
        {
            if (_title != value)
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }
    }

    public string Message
    {
        get => _message;
        set
        {
            if (_message != value)
            {
                _message = value;
                OnPropertyChanged(nameof(Message));
            }
        }
    }

    /// <summary>
    /// Assigns through the setters, so notices fire during construction, before any handler can be
    /// attached.
    /// </summary>
    public Step1ViewModel(string title, string message)
    {
        Title = title;
        Message = message;
    }
}
