/*
 * Describes one notification: its type, title parts, colored title, message, whether it can be
 * closed, an optional button command and a cancellation token. Type is the only member on this
 * interface without a setter.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;
using Lorrinia.Entities.Enums;

namespace Lorrinia.Entities.Interfaces
{
    public interface INotificationContext
    {
        public NotificationType Type { get; }

        public List<string>? TitleList { get; set; }
        public string? ColoredTitle { get; set; }
        public string? Message { get; set; }
        public bool Closable { get; set; }
        public ICommand? ButtonCommand { get; set; }

        public CancellationToken? CancellationToken { get; set; }
    }
}
