// Stand-in replacement for the CredentialManagement package, which isn't served: a Windows Credential
// Manager entry with only the members Lorrinia calls, handing the work to
// Meziantou.Framework.Win32.CredentialManager.
using System.ComponentModel;
using Meziantou.Framework.Win32;

namespace CredentialManagement
{
    /// <summary>
    /// A generic credential in the Windows Credential Manager, named by <see cref="Target"/>.
    /// </summary>
    public class Credential
    {
        public string Target { get; set; } = string.Empty;
        public string? Username { get; set; }
        public string? Password { get; set; }
        public PersistanceType PersistanceType { get; set; }

        /// <summary>
        /// Reads the credential named by <see cref="Target"/> and fills <see cref="Username"/> and
        /// <see cref="Password"/>; false when there is none.
        /// </summary>
        public bool Load()
        {
            var credential = CredentialManager.ReadCredential(Target);
            if (credential is null)
            {
                return false;
            }

            Username = credential.UserName;
            Password = credential.Password;
            return true;
        }

        /// <summary>
        /// Writes the credential (created or replaced) with <see cref="PersistanceType"/>; false when Windows refuses it.
        /// </summary>
        public bool Save()
        {
            try
            {
                CredentialManager.WriteCredential(Target, Username ?? string.Empty, Password ?? string.Empty, (CredentialPersistence)PersistanceType);
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the credential named by <see cref="Target"/>; false when there is none or Windows refuses it.
        /// </summary>
        public bool Delete()
        {
            try
            {
                return CredentialManager.TryDeleteCredential(Target);
            }
            catch (Win32Exception)
            {
                return false;
            }
        }
    }
}
