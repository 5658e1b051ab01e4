using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>
/// ViewModel base. Concrete VMs can inherit from this; the observable plumbing
/// comes from [ObservableProperty] generated code.
/// </summary>
public abstract class ViewModelBase : ObservableObject;
