using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ZalbeTra.Client.App.Views;

/// <summary>The App palette for views built in code before they join the visual tree.</summary>
internal static class AppBrushes
{
    public static IBrush? Get(string key) => Application.Current?.FindResource(key) as IBrush;
}
