/*
 * Keeps at most one banner open and decides whether a new one may replace it: an empty slot always
 * accepts, an open Reconnecting banner yields to an Update, and a KillSwitch replaces whatever is
 * open; other requests are dropped. Opening raises BannerOpened and ties closing to the context's
 * cancellation token.
 */
using System;
using System.Threading;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Services;

namespace Lorrinia.Services
{
    public class BannerService : IBannerService
    {
        /// <summary>
        /// Disposed on each new banner so an earlier banner's token cannot close its successor.
        /// </summary>
        private CancellationTokenRegistration? _tokenRegistration;

        public IBannerContext CurrentBannerContext { get; private set; }

        public event EventHandler<IBannerContext> BannerOpened;
        public event EventHandler BannerClosed;

        public void CloseBanner()
        {
            if (CurrentBannerContext != null)
            {
                // Raised before the context is cleared, so handlers can still read the closing
                // banner.
                BannerClosed?.Invoke(this, EventArgs.Empty);
                CurrentBannerContext = null;
            }
        }

        public void OpenBanner(IBannerContext bannerContext)
        {
            if (CurrentBannerContext == null)
            {
                SetCurrentContext(bannerContext);
            }
            else if (CurrentBannerContext.BannerType == BannerType.Reconnecting && bannerContext.BannerType == BannerType.Update)
            {                
                // Closing first raises BannerClosed for the old banner before BannerOpened for the
                // new one.
                CloseBanner();
                SetCurrentContext(bannerContext);
            }
            else if (bannerContext.BannerType == BannerType.KillSwitch)
            {
                CloseBanner();
                SetCurrentContext(bannerContext);
            }
        }

        private void SetCurrentContext(IBannerContext bannerContext)
        {
            CurrentBannerContext = bannerContext;
            _tokenRegistration?.Dispose();
            BannerOpened?.Invoke(this, bannerContext);
            // Registered after BannerOpened, so an already-cancelled token closes the banner after
            // it is announced. A null token leaves the registration null; this banner then closes
            // only through CloseBanner.
            _tokenRegistration = CurrentBannerContext.CancellationToken?.Register(CloseBanner);
        }
    }
}
