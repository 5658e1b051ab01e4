/*
 * Maps a page view model to its view by naming convention and builds that view, so a content area
 * can show whatever page object it holds. The type found for each view-model type is cached,
 * including a miss.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App;

/// <summary>Trang (XxxViewModel) → view cùng tên trong Views (XxxView), dùng cho các ContentControl hiện CurrentPage.</summary>
public sealed class ViewLocator : IDataTemplate
{
    private static readonly Dictionary<Type, Type?> Cache = new();

    public Control? Build(object? param)
    {
        if (param is null) return null;
        var vmType = param.GetType();
        if (!Cache.TryGetValue(vmType, out var viewType))
        {
            // The view name comes from the view-model name: AppDashboardViewModel becomes
            // AppDashboardView, and a name without the suffix, such as Foo, becomes FooView.
            var name = vmType.Name.EndsWith("ViewModel") ? vmType.Name[..^"ViewModel".Length] + "View" : vmType.Name + "View";
            // A null result is cached as well, so a page with no view is looked up only once.
            Cache[vmType] = viewType = typeof(ViewLocator).Assembly.GetType("ZalbeTra.Server.App.Views." + name);
        }
        // If no view type was found, a text block naming the view-model type is shown instead of a
        // blank area.
        return viewType is not null ? (Control)Activator.CreateInstance(viewType)! : new TextBlock { Text = "Chưa có trang: " + vmType.Name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
