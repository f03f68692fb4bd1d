/*
 * First dialog page: it binds its XAML to the given step context and has no logic of its own.
 */
using System.Windows.Controls;

using Lorrinia.Entities.Interfaces;

namespace Lorrinia.SharedResources.UserControls.Dialogs;

/// <summary>
/// Interaction logic for Step1.xaml
/// </summary>
public partial class Step1 : Page
{
    public Step1(IDialogStepContext context)
    {
        DataContext = context;
        InitializeComponent();
    }
}
