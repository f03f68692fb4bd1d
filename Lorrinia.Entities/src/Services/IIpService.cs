/*
 * Declares a change-notifying holder of public and private IP strings, a cached public IP and
 * display text, with an async SavePublicIp taking a SignInContext.
 */
using System.ComponentModel;
using Lorrinia.Entities.DTOs;

namespace Lorrinia.Entities.Services;

public interface IIpService: INotifyPropertyChanged
{
    string PublicIp { get; }
    string PrivateIp { get; }
    string PublicIpText { get; }
	string CachedPublicIp { get; }

	void RefreshPublicIp(string ip);
    void RefreshPrivateIp(string? ip = null);
	Task SavePublicIp(SignInContext signInContext);
}
