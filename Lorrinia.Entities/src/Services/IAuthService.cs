/*
 * Exposes the authentication state with a change event, sign-in and sign-up entry points,
 * sign-out, a refresh of the user configuration, and two socket callbacks. SignOutAsync takes an
 * optional flag, false by default, that controls reporting the device sign-out;
 * UpdateUserConfigAsync returns a bool.
 */
using System;
using System.Threading.Tasks;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.EventArgs;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Models.Sockets;

namespace Lorrinia.Entities.Services
{
    public interface IAuthService
    {
        public AuthState State { get; }

        public event EventHandler<AuthStateChangedEventArgs> AuthStateChanged;

        public Task OpenSignInWindowAsync();
        public void OpenSignUpWindow();
        public void ReceivedSignInResponse(SignInContext context);

        public Task InitializeAsync();

        public Task SignOutAsync(bool reportDeviceSignOut = false);
        public Task<bool> UpdateUserConfigAsync();
        public Task DpcSocketCallback();
        public Task SignOutSocketCallback(SignOutEvent socketSignOutEvent);
        public Task<SignInContext> GetSignInContextAsync();
    }
}
