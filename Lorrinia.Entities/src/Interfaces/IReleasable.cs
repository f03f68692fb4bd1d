namespace Lorrinia.Entities.Interfaces
{
    /// <summary>
    /// Defines a contract for objects that own managed/unmanaged resources.
    ///
    /// Implementations should release resources that can be torn down deterministically
    /// (timers, sockets, file handles, native handles, external process handles, etc.).
    /// </summary>
    public interface IReleasable
    {
        /// <summary>
        /// Frees what the implementer owns.
        /// </summary>
        void Release();
    }
}
