/*
 * Shows or hides a banner based on a banner service's open and close events, filtered by the page
 * the app is on. The service supplies the current context. Opening sets the stored flag and raises
 * change notices, and closing clears it. A page change only re-raises IsVisible, so the getter
 * checks the scope again.
 */
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Services;
using Lorrinia.ViewModels.Common;

namespace Lorrinia.ViewModels.Components;

public class BannerViewModel : BaseViewModel
{
    private ApplicationPage _currentPage;
    private IBannerService _bannerService;
    private bool _isVisible;

    public bool IsVisible
    {
        get
        {
            // When the context has a display scope, the banner shows only on the pages listed
            // there. A scope that lists a single page hides the banner on every other page, even
            // while the flag is true.
            if (BannerContext?.DisplayScope is not null)
            {
                return BannerContext.DisplayScope.Contains(_currentPage) && _isVisible;
            }
            else
            {
                return _isVisible;
            }
        }
        set
        {
            if (_isVisible != value)
            {
                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }
    }

    public IBannerContext? BannerContext
    {
        get => _bannerService.CurrentBannerContext;
    }

    public BannerViewModel(IBannerService bannerService)
    {
        _bannerService = bannerService;
        _bannerService.BannerOpened += OnBannerInvoked;
        _bannerService.BannerClosed += OnBannerClosed;
    }

    /// <summary>
    /// Stores the page and re-raises IsVisible without touching the flag. This way a banner opened
    /// earlier appears again when navigation returns to a page in its scope.
    /// </summary>
    public void PageChangingCallback(ApplicationPage page)
    {
        _currentPage = page;
        OnPropertyChanged(nameof(IsVisible));
    }

    private void OnBannerClosed(object? sender, EventArgs e)
    {
        IsVisible = false;
    }

    private void OnBannerInvoked(object? sender, IBannerContext context)
    {
        // Raised before IsVisible so the view has the new context when the banner becomes visible;
        // IsVisible is raised even if the flag was already true, since the new banner's scope may
        // differ.
        OnPropertyChanged(nameof(BannerContext));
        _isVisible = true;
        OnPropertyChanged(nameof(IsVisible));
    }
}
