using Lorrinia.Entities.Interfaces;

namespace Lorrinia.ViewModels.Dialogs;

/// <summary>
/// ViewModel for Step 2 of the dialog process, which includes code validation and timeout handling.
/// </summary>
public class Step2ViewModel : Step1ViewModel, IValidatableDialogStepContext, IDisposable
{
    /// <summary>
    /// Seconds the retry countdown runs after a failed code.
    /// </summary>
    private const int validationTimeout = 15;
    private string _code;
    private string _validationErrorMessage;
    private bool _hasValidationError;
    private int _timeLeft;
    private System.Timers.Timer? _timer;
    private bool _isCodeValid;

    /// <summary>
    /// Event triggered when the validation state changes.
    /// </summary>
    public event EventHandler<bool>? ValidationStateChanged;

    /// <summary>
    /// Event triggered when the primary button is requested.
    /// </summary>
    public event EventHandler? PrimaryButtonRequested;

    /// <summary>
    /// Indicates whether there is a validation error.
    /// </summary>
    public bool HasValidationError
    {
        get => _hasValidationError;
        set
        {
            if (_hasValidationError != value)
            {
                _hasValidationError = value;
                OnPropertyChanged(nameof(HasValidationError));
                ValidationStateChanged?.Invoke(this, value);
            }
        }
    }

    /// <summary>
    /// Indicates whether the entered code is valid, i.e. non-empty and exactly six characters long.
    /// </summary>
    public bool IsCodeValid
    {
        get => _isCodeValid;
        private set
        {
            if (_isCodeValid != value)
            {
                _isCodeValid = value;
                OnPropertyChanged(nameof(IsCodeValid));
            }
        }
    }

    /// <summary>
    /// Gets or sets the validation code.
    /// </summary>
    public string Code
    {
        get => _code;
        set
        {
            if (_code != value)
            {
                _code = value;
                OnPropertyChanged(nameof(Code));
                // Validity is only a length check: exactly six characters, e.g. "123456" or
                // "abcdef" both pass; content is not checked here.
                IsCodeValid = !string.IsNullOrEmpty(_code) && _code.Length == 6;
            }
        }
    }

    /// <summary>
    /// Gets or sets the validation error message.
    /// </summary>
    public string ValidationErrorMessage
    {
        // The "<number>" placeholder is replaced on each read with the seconds left, e.g. with 12
        // left "Retry in <number>s" becomes "Retry in 12s"; the stored template is unchanged.
        get => _validationErrorMessage.Replace("<number>", _timeLeft.ToString());
        set
        {
            if (_validationErrorMessage != value)
            {
                _validationErrorMessage = value;
                OnPropertyChanged(nameof(ValidationErrorMessage));
            }
        }
    }

    public Step2ViewModel(string title, string message, string validationErrorMessage) 
        : base(title, message)
    {
        _code = string.Empty;
        _timeLeft = validationTimeout;
        HasValidationError = false;
        _validationErrorMessage = validationErrorMessage;
        IsCodeValid = false;

        // The timer ticks every second but is not started until a validation error is shown.
        _timer = new System.Timers.Timer(1000);
        _timer.Elapsed += OnTimerElapsed;
        _timer.AutoReset = true;
    }

    /// <summary>
    /// Restarts the countdown from the full timeout even if one is already running.
    /// </summary>
    public void ShowValidationError()
    {
        _timer?.Stop();
        _timeLeft = validationTimeout;
        OnPropertyChanged(nameof(ValidationErrorMessage));
        _timer?.Start();
        HasValidationError = true;
    }

    public void Dispose()
    {
        _timer?.Stop();
        _timer?.Dispose();
    }

    /// <summary>
    /// Runs on a thread-pool thread, so change notifications here come off the UI thread.
    /// </summary>
    private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        _timeLeft--;
        // At zero the entered code is cleared, the error is hidden and ticking stops; reaching
        // zero is the only way the error clears here.
        if (_timeLeft > 0)
        {
            OnPropertyChanged(nameof(ValidationErrorMessage));
        }
        else
        {
            Code = string.Empty;
            HasValidationError = false;
            _timer?.Stop();
        }
    }

    public void RequestPrimaryButton()
    {
        PrimaryButtonRequested?.Invoke(this, EventArgs.Empty);
    }
}
