using System.ComponentModel;
using System.Net.NetworkInformation;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.Infrastructure.Repositories;
using Lorrinia.Infrastructure.Utilities;
using Lorrinia.SharedResources.Strings;

namespace Lorrinia.Services
{
    public class IpService : IIpService, INotifyPropertyChanged
    {
        public string PublicIp { get; private set; }
        public string PrivateIp { get; private set; }
        public string CachedPublicIp { get; private set; }

        public string PublicIpText => PublicIp ?? "Retrieving...";
        public string PrivateIpText => PrivateIp ?? string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fetches the public IP and stores it in <see cref="CachedPublicIp"/>.
        /// </summary>
        public async Task SavePublicIp(SignInContext signInContext)
        {
            string ip = await NetworkRepository.GetPublicIpAsync(signInContext);

            // A failed or empty lookup keeps the previously cached address.
            if(!string.IsNullOrEmpty(ip))
            {
                CachedPublicIp = ip;
            }
        }

        public void RefreshPublicIp(string ip)
        {
            // Null becomes empty, so PublicIpText shows nothing rather than "Retrieving..." after
            // a refresh.
            PublicIp = ip ?? string.Empty;
            // Raised for PublicIpText because that is the property that changes for bindings.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PublicIpText)));
        }

        /// <summary>
        /// Refreshes the local (OpenVPN tunnel) IP and raises <c>PropertyChanged</c> only
        /// when the value actually changes.
        /// </summary>
        /// <param name="ip">Optional pre-resolved IP; when null is resolved from the adapter.</param>
        public void RefreshPrivateIp(string ip = null)
        {
            try
            {
                string latestIp = ip ?? NetworkInterfaceUtility.GetOvpnAdapterIpv4();

                if (PrivateIp == latestIp)
                {
                    return;
                }

                PrivateIp = latestIp;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrivateIpText)));
            }
            catch (Exception)
            {
                // adapter unavailable — keep the last known value.
            }
        }
    }
}
