using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Lorrinia.ViewModels.Common;

/// <summary>
/// Base of every view model: raises PropertyChanged for the calling member, or for the name given.
/// </summary>
public class BaseViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
