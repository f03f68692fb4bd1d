using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Interfaces;

namespace Lorrinia.Entities.DTOs
{
    /// <summary>
    /// Type has a setter here so creators can fill it in an object initializer.
    /// </summary>
    public class NotificationContext : INotificationContext
    {
        public NotificationType Type { get; set; }
        public List<string>? TitleList { get; set; }
        public string? ColoredTitle { get; set; }
        public string? Message { get; set; }
        public bool Closable { get; set; }
        public ICommand? ButtonCommand { get; set; }
        public CancellationToken? CancellationToken { get; set; }
    }
}
