/*
 * Notification window that stays pinned to its owner's position as the owner moves and closes when
 * its button is clicked. The LocationChanged handler is detached on Closed so the owner keeps no
 * reference to a closed window.
 */
using System.Windows;

namespace Lorrinia.SharedResources.UserControls.Dialogs;

/// <summary>
/// Interaction logic for NetworkNotification.xaml
/// </summary>

public partial class NetworkNotification : Window
{
    public NetworkNotification(Window owner)
    {
        Owner = owner;
        owner.LocationChanged += OnLocationChanged;
        Closed += (sender, e) => owner.LocationChanged -= OnLocationChanged;
        InitializeComponent();
    }

    private void OnLocationChanged(object? sender, EventArgs e)
    {
        Left = Owner.Left;
        Top = Owner.Top;
    }
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
