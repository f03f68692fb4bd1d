/*
 * Exposes the two root view models on a shared static instance, resolved from
 * ServiceLocator.Provider.
 */
using Microsoft.Extensions.DependencyInjection;
using Lorrinia.Services;

namespace Lorrinia.ViewModels.Common;

public class ViewModelLocator
{
    /// <summary>
    /// The static initializer runs the constructor, so ServiceLocator.Provider must be set before
    /// this class is first used.
    /// </summary>
    public static ViewModelLocator Instance { get; set; } = new ViewModelLocator();

    public AppViewModel AppViewModel { get; set; }
    public MinimizedAppViewModel MinimizedAppViewModel { get; set; }
 
    public ViewModelLocator()
    {
        AppViewModel = ServiceLocator.Provider.GetRequiredService<AppViewModel>();
        MinimizedAppViewModel = ServiceLocator.Provider.GetRequiredService<MinimizedAppViewModel>();
    }
}
