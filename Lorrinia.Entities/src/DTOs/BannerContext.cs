/*
 * Holds a banner's text, buttons, processing state and page scope as bindable state. Each property
 * writes its backing field through Set, which raises PropertyChanged with the property's own name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Interfaces;

namespace Lorrinia.Entities.DTOs
{
    /// <summary>
    /// Every setter raises PropertyChanged, since an open banner is updated in place (progress).
    /// </summary>
    public class BannerContext : IBannerContext
    {
        private BannerType _bannerType;
        private string _title = string.Empty;
        private string _message = string.Empty;
        private string _primaryButtonMessage = string.Empty;
        private string _processingMessage = string.Empty;
        private bool _isProcessing;
        /// <summary>
        /// null! satisfies the non-nullable type until a creator assigns a command; reading it
        /// before then yields null.
        /// </summary>
        private ICommand _primaryButtonCommand = null!;
        private ICommand? _cancelButtonCommand;
        private CancellationToken? _cancellationToken;
        private List<ApplicationPage>? _displayScope;

        public event PropertyChangedEventHandler? PropertyChanged;

        public BannerType BannerType { get => _bannerType; set => Set(ref _bannerType, value); }
        public string Title { get => _title; set => Set(ref _title, value); }
        public string Message { get => _message; set => Set(ref _message, value); }
        public string PrimaryButtonMessage { get => _primaryButtonMessage; set => Set(ref _primaryButtonMessage, value); }
        public string ProcessingMessage { get => _processingMessage; set => Set(ref _processingMessage, value); }
        public bool IsProcessing { get => _isProcessing; set => Set(ref _isProcessing, value); }
        public ICommand PrimaryButtonCommand { get => _primaryButtonCommand; set => Set(ref _primaryButtonCommand, value); }
        public ICommand? CancelButtonCommand { get => _cancelButtonCommand; set => Set(ref _cancelButtonCommand, value); }
        /// <summary>
        /// Null means no token was given, which is distinct from a default token that can never be
        /// cancelled.
        /// </summary>
        public CancellationToken? CancellationToken { get => _cancellationToken; set => Set(ref _cancellationToken, value); }
        /// <summary>
        /// Only replacing the list raises PropertyChanged; adding or removing pages in the existing
        /// list notifies nobody.
        /// </summary>
        public List<ApplicationPage>? DisplayScope { get => _displayScope; set => Set(ref _displayScope, value); }

        /// <summary>
        /// Raises even when the value is unchanged, unlike Gateway.RoundtripTime; CallerMemberName
        /// supplies the name, so setting Title raises "Title".
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
