/*
 * Opens and closes banners, exposes the current banner context, which may be null, and raises
 * BannerOpened or BannerClosed.
 */
using System;
using Lorrinia.Entities.Interfaces;

namespace Lorrinia.Entities.Services
{
    public interface IBannerService
    {
        public event EventHandler<IBannerContext>? BannerOpened;
        public event EventHandler? BannerClosed;

        public IBannerContext? CurrentBannerContext { get; }

        public void OpenBanner(IBannerContext bannerContext);
        public void CloseBanner();
    }
}
