/*
 * Exposes two flags, CurrentGatewayTrusted and ConnectedForcibly, each with its own change event,
 * and setters for a TCP port and the forced connection state; Release comes from IReleasable.
 */
using System;
using Lorrinia.Entities.Interfaces;

namespace Lorrinia.Entities.Services
{
    public interface IAlwaysOnService : IReleasable
    {
        public event EventHandler? ForcibleStateChanged;
        public event EventHandler? TrustedStateChanged;

        public bool CurrentGatewayTrusted { get; }
        public bool ConnectedForcibly { get; }

        public void Initialize();

        public void SetAppLockTcpPort(int port);
        public void SetForcedConnectionState(bool state);
    }
}
