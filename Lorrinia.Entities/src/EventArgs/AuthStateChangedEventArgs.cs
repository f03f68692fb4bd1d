/*
 * Carries the new AuthState to listeners; the value is fixed when the instance is constructed.
 */
using Lorrinia.Entities.Enums;

namespace Lorrinia.Entities.EventArgs
{
    public class AuthStateChangedEventArgs : System.EventArgs
    {
        public AuthStateChangedEventArgs(AuthState state)
        {
            State = state;
        }

        public AuthState State { get; }
    }
}
