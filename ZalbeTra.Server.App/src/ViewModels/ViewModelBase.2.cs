/*
 * An empty abstract base that gives view models ObservableObject's change notification.
 */
namespace ZalbeTra.Server.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public abstract class ViewModelBase : ObservableObject
{
}
