namespace Lorrinia.Entities.Models.Dpc
{
    /// <summary>
    /// String-table keys of the notification shown when a posture check fails.
    /// </summary>
    public class DpcErrorContext
    {
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string ColoredTitle { get; set; } = string.Empty;
    }
}
