using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalsavo.App.ViewModels;

/// <summary>
/// Base of the app's view models: property-change notification for the MVVM generators.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
