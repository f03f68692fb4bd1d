using System.Collections.Concurrent;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Enums;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Services;
using Lorrinia.Infrastructure.Extensions;
using Lorrinia.SharedResources.Strings;

namespace Lorrinia.Services
{
    /// <summary>
    /// Implements mechanism responsible for showing notifications.
    /// </summary>
    public class NotificationService : INotificationService
    {
        #region Fields

        private readonly INetworkMonitoringService _networkMonitoringService;
        private readonly ConcurrentQueue<INotificationContext> _notificationsQueue;
        private readonly SemaphoreSlim _semaphore;
        private readonly AutoResetEvent _releaseEvent;
        private CancellationTokenSource? _networkNotificationCts;
        private bool _processing;

        #endregion

        #region Events

        public event EventHandler<INotificationContext>? NotificationRaised;
        public event EventHandler? NotificationClosed;
        public event EventHandler<string>? SplashTitleChanged;

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationService"/> class.
        /// </summary>
        public NotificationService(INetworkMonitoringService networkMonitoringService)
        {
            _notificationsQueue = new();
            _releaseEvent = new(false);
            _semaphore = new(1, 1);
            _networkMonitoringService = networkMonitoringService;
            _networkMonitoringService.InternetConnectionStateChanged += OnInternetConnectionStateChanged;
        }

        /// <summary>
        /// Sends a notification
        /// </summary>
        public async void SendNotification(INotificationContext notificationContext)
        {
            // Once five or more notifications are waiting, the backlog is dropped rather than
            // trimmed, so the new one starts a fresh queue.
            if (_notificationsQueue.Count >= 5)
            {
                _notificationsQueue.Clear();
            }

            var isNetworkFailure = notificationContext.Type == NotificationType.NetworkError;
            // A network-down notice always passes; any other notice is discarded, not deferred,
            // when the connection check fails.
            var canShowNotification = isNetworkFailure || await _networkMonitoringService.CheckInternetConnectionAsync(false);

            if (canShowNotification)
            {
                _notificationsQueue.Enqueue(notificationContext);
                ProcessQueue();
            }
        }

        /// <summary>
        /// Closes currently opened notification and clears the queue
        /// </summary>
        public void Close()
        {
            _notificationsQueue.Clear();
            NotificationClosed?.Invoke(this, EventArgs.Empty);
            Release();
        }

        /// <summary>
        /// Called after user closed the opened notification
        /// </summary>
        public void OnNotificationClosedByUser()
        {
            Release();
        }

        public void UpdateSplashTitle(string title)
        {
            SplashTitleChanged?.Invoke(this, title);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Processes the notifications queue
        /// </summary>
        private async void ProcessQueue()
        {
            // Only one loop drains the queue. Later callers just enqueue, and the running loop
            // picks up their items. The flag is checked and set in one step, as callers come from
            // several threads.
            if (Interlocked.Exchange(ref _processing, true))
            {
                return;
            }

            while (_notificationsQueue.TryDequeue(out var notification))
            {
                // The semaphore admits one notification at a time, so each must be released before
                // the next is raised.
                await _semaphore.WaitAsync();

                // A Release given while nothing was shown is dropped, so it can't end this
                // notification at once.
                _releaseEvent.Reset();
                NotificationRaised?.Invoke(this, notification);

                // The auto-reset event wakes a single waiter per Set. The waiter also ends with the
                // notification's token, so no leftover waiter takes the Set meant for a later one.
                var closeTask = Task.Run(() => WaitHandle.WaitAny(notification.CancellationToken is { } token
                    ? [_releaseEvent, token.WaitHandle]
                    : [_releaseEvent]));
                // Without a cancellation token the lifetime task never completes, so only Close or
                // a user close ends that notification.
                var lifeTimeTask = notification.CancellationToken?.WaitHandle != null
                    ? Task.Run(() => notification.CancellationToken.Value.WaitHandle.WaitOne())
                    : Task.Delay(Timeout.Infinite);

                await Task.WhenAny(closeTask, lifeTimeTask);

                _semaphore.Release();
            }

            _processing = false;

            // An item enqueued just as the loop ended found it still running: drain it now.
            if (!_notificationsQueue.IsEmpty)
            {
                ProcessQueue();
            }
        }

        /// <summary>
        /// Handles the internet connection state change event
        /// </summary>
        private void OnInternetConnectionStateChanged(object? sender, bool e)
        {
            if (!e)
            {
                // Any earlier network notice is cancelled first, so at most one network notice is
                // tied to a live token.
                _networkNotificationCts?.SafeCancel();
                _networkNotificationCts = new();
                // Pending and shown notifications are cleared so the network-down notice displays
                // next.
                Close();

                SendNotification(new NotificationContext
                {
                    ColoredTitle = NotificationText.GetText("NetworkDownTitle"),
                    Message = NotificationText.GetText("NetworkDownMessage"),
                    Type = NotificationType.NetworkError,
                    CancellationToken = _networkNotificationCts.Token
                });
            }
            else
            {
                // Cancelling the token ends the network-down notice. The queue is then restarted
                // in case it stopped with items left.
                _networkNotificationCts?.SafeCancel();
                ProcessQueue();
            }
        }

        /// <summary>
        /// Releases the currently displayed notification
        /// </summary>
        private void Release()
        {
            _releaseEvent.Set();
        }

        #endregion
    }
}
