/*
 * Holds dialog state bound by a view: the steps to show, two button commands with their texts, the
 * buttons' visibility flags, and a Step flag. Each setter raises a change notice only when the
 * value differs. DialogContextBuilder sets the primary command and text at creation, and the
 * secondary text starts as "Cancel".
 */
using System.Windows.Input;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Interfaces;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Dialogs;

public class DialogViewModel : BaseViewModel, IDialogContext
{
    private bool _isPrimaryBtnVisible;
    private bool _isSecondaryBtnVisible;
    /// <summary>
    /// A bool, so only two positions can be told apart. It starts false, and this class never sets
    /// it.
    /// </summary>
    private bool _step;
    private string _primaryButtonText;
    private string _secondaryButtonText = "Cancel";

    public DialogStepsContext StepsContext { get; set; }

    public ICommand PrimaryButtonCommand { get; set; }

    public ICommand SecondaryButtonCommand { get; set; }

    public string PrimaryButtonText
    {
        get => _primaryButtonText;
        set
        {
            if (_primaryButtonText != value)
            {
                _primaryButtonText = value;
                OnPropertyChanged(nameof(PrimaryButtonText));
            }
        }
    }

    public string SecondaryButtonText
    {
        get => _secondaryButtonText;
        set
        {
            if (_secondaryButtonText != value)
            {
                _secondaryButtonText = value;
                OnPropertyChanged(nameof(SecondaryButtonText));
            }
        }
    }

    public bool IsPrimaryBtnVisible
    {
        get => _isPrimaryBtnVisible;
        set
        {
            if (_isPrimaryBtnVisible != value)
            {
                _isPrimaryBtnVisible = value;
                OnPropertyChanged(nameof(IsPrimaryBtnVisible));
            }
        }
    }

    public bool IsSecondaryBtnVisible
    {
        get => _isSecondaryBtnVisible;
        set
        {
            if (_isSecondaryBtnVisible != value)
            {
                _isSecondaryBtnVisible = value;
                OnPropertyChanged(nameof(IsSecondaryBtnVisible));
            }
        }
    }

    public bool Step
    {
        get => _step;
        set
        {
            if (_step != value)
            {
                _step = value;
                OnPropertyChanged(nameof(Step));
            }
        }
    }

    /// <summary>
    /// Both buttons start visible. The fields are set directly, so no change notices fire for them.
    /// SecondaryButtonCommand stays null unless a caller assigns it.
    /// </summary>
    public DialogViewModel(DialogStepsContext dialogStepsContext)
    {
        _isPrimaryBtnVisible = true;
        _isSecondaryBtnVisible = true;
        StepsContext = dialogStepsContext;
    }
}
