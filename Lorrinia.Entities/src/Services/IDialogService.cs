/*
 * Declares a WPF dialog host with an owner Window set through Init, an awaitable OpenDialog and
 * CloseDialog.
 */
using System.Windows;
using Lorrinia.Entities.Interfaces;

namespace Lorrinia.Entities.Services;

public interface IDialogService
{
    Window Owner { get; }
    void Init(Window owner);
    void CloseDialog();
	Task OpenDialog(IDialogContext context);
}
