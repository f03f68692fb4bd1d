using System.Windows.Input;
using Lorrinia.Entities;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Services;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Components;

/// <summary>
/// The in-app notification strip: the notification the service raised, until it is closed in code,
/// by the user, or its token is cancelled.
/// </summary>
public class NotificationViewModel : BaseViewModel
{
    private readonly INotificationService _notificationService;
    private INotificationContext? _notificationContext;

    public INotificationContext? NotificationContext
    {
        get => _notificationContext;
        private set
        {
            _notificationContext = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsVisible));
        }
    }

    public bool IsVisible => NotificationContext is not null;

    public ICommand CloseCommand { get; }

    public NotificationViewModel(INotificationService notificationService)
    {
        _notificationService = notificationService;
        _notificationService.NotificationRaised += OnNotificationRaised;
        _notificationService.NotificationClosed += (s, e) => NotificationContext = null;
        CloseCommand = new RelayCommand(OnCloseClick);
    }

    /// <summary>
    /// The service moves on when a token is cancelled but raises nothing, so the strip hides itself
    /// then, unless a newer notification has replaced it.
    /// </summary>
    private void OnNotificationRaised(object? sender, INotificationContext context)
    {
        NotificationContext = context;
        context.CancellationToken?.Register(() =>
        {
            if (NotificationContext == context)
            {
                NotificationContext = null;
            }
        });
    }

    private void OnCloseClick()
    {
        NotificationContext = null;
        _notificationService.OnNotificationClosedByUser();
    }
}
