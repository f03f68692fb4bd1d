// Stand-in replacement for the CredentialManagement package, which isn't served: how long a saved
// credential lasts, with only the member Lorrinia uses; handed to
// Meziantou.Framework.Win32.CredentialManager as its CredentialPersistence.
namespace CredentialManagement
{
    public enum PersistanceType
    {
        // CRED_PERSIST_LOCAL_MACHINE, the same value as CredentialPersistence.LocalMachine.
        LocalComputer = 2
    }
}
