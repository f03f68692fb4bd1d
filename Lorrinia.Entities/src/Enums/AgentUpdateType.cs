namespace Lorrinia.Entities.Enums
{
    /// <summary>
    /// Names match server strings in upper case, so keep spelling if parsed by name.
    /// </summary>
    public enum AgentUpdateType
    {
        /// <summary>
        /// Agent updates will be downloaded and installed automatically in the background.
        /// </summary>
        AUTOMATIC_SILENT,

        /// <summary>
        /// A notification will be shown to the user when an agent update is available, 
        /// allowing them to decide when to update.
        /// </summary>
        NOTIFY_USERS,

        /// <summary>
        /// Disables all agent update checks and notifications.
        /// </summary>
        DISABLED
    }
}
