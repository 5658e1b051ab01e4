/*
 * Inlines images that HTML references through a relative assets folder by turning each matching
 * src attribute into a base64 data URI. Files are resolved under examDir's assets folder and read
 * once per distinct path. References that cannot be embedded are left unchanged.
 */
using System.Text.RegularExpressions;

namespace ZalbeTra.Server.Core.Export;

/// <summary>Replace asset image references in HTML with base64 data URIs.</summary>
public static class HtmlAssets
{
    /// <summary>
    /// The path stops at a query or fragment, so "assets/a.png?v=1" does not match, and the closing
    /// quote must be the same as the opening one.
    /// </summary>
    private static readonly Regex AssetSrc = new(
        @"(?<pre>\bsrc\s*=\s*)(?<q>[""'])assets/(?<path>[^""'?#]+)\k<q>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string EmbedImages(string? html, string examDir)
    {
        // When nothing mentions "assets/", the input is returned untouched without running the
        // regex.
        if (string.IsNullOrEmpty(html) || html.IndexOf("assets/", StringComparison.OrdinalIgnoreCase) < 0)
            return html!;
        var assets = Path.GetFullPath(Path.Combine(examDir, "assets"));
        var cache = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        return AssetSrc.Replace(html, m =>
        {
            var rel = Uri.UnescapeDataString(m.Groups["path"].Value);
            // Missing, escaped or unsupported files are cached as null as well, so repeated
            // references cost one disk check.
            if (!cache.TryGetValue(rel, out var data))
            {
                data = null;
                var file = Path.GetFullPath(Path.Combine(assets, rel));
                // The separator suffix keeps resolved paths inside the assets folder: "../x.png"
                // lands outside and stays as written.
                if (file.StartsWith(assets + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(file))
                {
                    var mime = Mime(file);
                    if (mime is not null)
                        data = $"data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(file))}";
                }
                cache[rel] = data;
            }
            return data is null ? m.Value : m.Groups["pre"].Value + m.Groups["q"].Value + data + m.Groups["q"].Value;
        });
    }

    /// <summary>
    /// An extension that is not listed gives null, which leaves the original reference in place.
    /// </summary>
    private static string? Mime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" or ".jfif" => "image/jpeg",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".svg" => "image/svg+xml",
        ".webp" => "image/webp",
        _ => null
    };
}
