using System.Reflection;

namespace ZalbeTra.Paper;

/// <summary>
/// <para>Miękki kursor: skrypt `soft-caret.js` osadzony w assembly, opakowany w znacznik
/// &lt;script&gt;.</para>
/// </summary>
public static class SoftCaret
{
    /// <summary>Skrypt wstrzykiwany do WebView — pusty, gdy zasób niedostępny.</summary>
    private static string? _tag;
    /// <summary>
    /// Loaded once and cached; an empty result is also cached, so a missing resource is not
    /// searched for again.
    /// </summary>
    public static string ScriptTag => _tag ??= Load();

    private static string Load()
    {
        try
        {
            // Zasób osadzony w tym samym assembly.
            var asm = typeof(SoftCaret).Assembly;
            // Matched by suffix because the manifest name carries the namespace and folder prefix.
            var name = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("soft-caret.js", StringComparison.Ordinal));
            if (name == null) return "";
            using var s = asm.GetManifestResourceStream(name);
            if (s == null) return "";
            using var r = new StreamReader(s);
            return "<script>" + r.ReadToEnd() + "</script>";
        }
        catch
        {
            // Zasób nieczytelny — bez skryptu.
            return "";
        }
    }
}
