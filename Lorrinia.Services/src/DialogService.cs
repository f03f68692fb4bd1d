/*
 * Shows one modeless dialog at a time over an owner window that Init sets; Init must run before
 * OpenDialog. A static semaphore shared by all instances is taken without waiting, so a request
 * made while a dialog is open returns at once and is dropped. The dialog's Closed event, or a
 * failure while creating or showing it, releases the semaphore.
 */
using System.Windows;
using Lorrinia.Entities.DTOs;
using Lorrinia.Entities.Interfaces;
using Lorrinia.Entities.Services;
using Lorrinia.SharedResources.UserControls.Dialogs;

namespace Lorrinia.Services
{
    public class DialogService : IDialogService
    {
        private static SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private Window _currentDialog;

        public Window Owner { get; private set; }

        public void Init(Window owner)
        {
            Owner = owner;
        }

        public async Task OpenDialog(IDialogContext context)
        {
            if (Owner == null)
            {
                throw new ArgumentNullException(nameof(Owner));
            }

            if (!await _semaphore.WaitAsync(0))
            {
                return;
            }

            try
            {
                _currentDialog = new ApplicationDialog(context, Owner);

                _currentDialog.Closed += (sender, e) => ReleaseSemaphore();
                _currentDialog.Show();
                _currentDialog.Activate();
            }
            catch
            {
                ReleaseSemaphore();
            }
        }

        public void CloseDialog()
        {
            _currentDialog?.Close();
        }

        private static void ReleaseSemaphore()
        {
            try
            {
                // Release throws when the count is already at its maximum, and that is ignored.
                _semaphore.Release();
            }
            catch
            {
                // ignored
            }
        }
    }
}
