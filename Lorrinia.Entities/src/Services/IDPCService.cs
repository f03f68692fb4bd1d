/*
 * Declares a service that runs an async job for a SignInContext and exposes its DpcStatus, a
 * DpcStatusChanged event and a CancellationTokenSource.
 */
using System.ComponentModel;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Enums;

namespace Lorrinia.Entities.Services;

public interface IDPCService : INotifyPropertyChanged
{
    event EventHandler<DpcStatus> DpcStatusChanged;
	CancellationTokenSource DpcErrorCts { get; }
	DpcStatus DpcStatus { get; }
	Task RunDpcAsync(SignInContext context, CancellationToken token);
}
