/*
 * Shared observable base for view models; it adds nothing to ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTra.Client.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
