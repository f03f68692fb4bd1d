/*
 * Describes one banner to display: its type, its text, its buttons and whether it is processing.
 * Because it extends INotifyPropertyChanged, bound views can update when implementers raise change
 * events.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Input;
using Lorrinia.Entities.Enums;

namespace Lorrinia.Entities.Interfaces
{
    public interface IBannerContext : INotifyPropertyChanged
    {
        public BannerType BannerType { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }

        public string PrimaryButtonMessage { get; set; }

        public string ProcessingMessage { get; set; }
        public bool IsProcessing { get; set; }

        public ICommand PrimaryButtonCommand { get; set; }
        public ICommand? CancelButtonCommand { get; set; }

        public CancellationToken? CancellationToken { get; set; }

        /// <summary>
        /// Null gives no page list; otherwise the list holds ApplicationPage values.
        /// </summary>
        public List<ApplicationPage>? DisplayScope { get; set; }
    }
}
