using Lorrinia.Entities.Services;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Views;

/// <summary>
/// The splash page; its title is whatever the notification service last set.
/// </summary>
public class SplashViewModel : BaseViewModel
{
    private string? _title;

    public string? Title
    {
        get => _title;
        private set
        {
            _title = value;
            OnPropertyChanged();
        }
    }

    public SplashViewModel(INotificationService notificationService)
    {
        notificationService.SplashTitleChanged += (s, title) => Title = title;
    }
}
