/*
 * Turns an HTML-like string into Avalonia inlines for a TextBlock. Setting the attached Source
 * property fires a class handler, and that handler clears the block's inlines and refills them
 * from Parse. Parse walks the string once. It buffers plain text and flips bold, italic, underline
 * and sub/superscript flags at each recognised tag. Before any flag changes, Flush turns the
 * buffered text into one styled, entity-decoded Run. Image tags go through GetAttribute and
 * LoadImage, which read base64 data URIs or existing local files and fall back to a placeholder
 * glyph.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Net;
using Avalonia.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace ZalbeTra.Client.App.Markup;

/// <summary>
/// Renders a small safe HTML subset into a <see cref="TextBlock"/>'s inlines.
/// Supports: &lt;b&gt;/&lt;strong&gt;, &lt;i&gt;/&lt;em&gt;, &lt;u&gt;, &lt;sup&gt;, &lt;sub&gt;, &lt;br&gt;,
/// &lt;img src="data:image/png;base64,..."/&gt;.
///
/// <para>Bound on a TextBlock's attached <c>Html.Source</c> property:
/// <c>&lt;TextBlock local:Html.Source="{Binding HtmlText}"/&gt;</c>.</para>
/// </summary>
public sealed class Html
{
    /// <summary>
    /// Attached only to TextBlock; the default is null, the value is not inherited and bindings
    /// default to one-way.
    /// </summary>
    public static readonly AttachedProperty<string?> SourceProperty =
        AvaloniaProperty.RegisterAttached<Html, TextBlock, string?>(
            "Source", default, false, Avalonia.Data.BindingMode.OneWay);

    static Html()
    {
        // The handler is registered once per type, so every change of Source on any TextBlock
        // re-renders it, and a null new value renders as empty.
        SourceProperty.Changed.AddClassHandler<TextBlock>((tb, e) => Apply(tb, e.NewValue as string));
    }

    private Html() { }

    public static void SetSource(TextBlock e, string? v) => e.SetValue(SourceProperty, v);
    public static string? GetSource(TextBlock e) => e.GetValue(SourceProperty);

    private static void Apply(TextBlock tb, string? html)
    {
        // A TextBlock without an Inlines collection is left untouched.
        if (tb.Inlines is null)
            return;

        // Clearing first means old and new content never mix when Source changes.
        tb.Inlines.Clear();
        foreach (var inline in Parse(html))
            tb.Inlines.Add(inline);
    }

    /// <summary>
    /// Builds the whole list eagerly in document order, for example "a&lt;b&gt;c&lt;/b&gt;" gives a
    /// plain Run "a" then a bold Run "c"; null or empty input yields an empty list.
    /// </summary>
    private static IEnumerable<Inline> Parse(string? html)
    {
        var result = new List<Inline>();

        if (string.IsNullOrEmpty(html))
            return result;

        // The flags are plain booleans, not nesting counters, so in "<b><b>x</b>y</b>" the first
        // closing tag ends bold and "y" is not bold.
        bool bold = false;
        bool italic = false;
        bool underline = false;
        // <sup>/<sub> are approximated by a smaller font size; no baseline shift is applied.
        int baseline = 0;

        var text = new StringBuilder();

        // Called before every tag that changes state, so each Run carries exactly the flags that
        // were active while its text was collected.
        void Flush()
        {
            if (text.Length == 0)
                return;

            // Entities are decoded only after tags have been scanned, so "&lt;b&gt;" shows as the
            // literal text "<b>" and is never treated as a tag.
            var run = new Run(WebUtility.HtmlDecode(text.ToString()));
            if (bold) run.FontWeight = FontWeight.Bold;
            if (italic) run.FontStyle = FontStyle.Italic;
            if (underline) run.TextDecorations = TextDecorations.Underline;
            // Superscript and subscript get the same fixed size, so the sign of baseline has no
            // visible effect.
            if (baseline != 0) run.FontSize = 10;

            result.Add(run);
            text.Clear();
        }

        int i = 0;
        while (i < html.Length)
        {
            char c = html[i];

            if (c == '<')
            {
                int end = html.IndexOf('>', i);
                // With no later '>', the rest of the input, including the '<', is kept as text and
                // scanning ends.
                if (end < 0)
                {
                    text.Append(html.Substring(i));
                    break;
                }

                // Keeps the original case of the tag text so attribute values such as base64 data
                // stay intact; for example "< B >" becomes "B".
                string tag = html.Substring(i + 1, end - i - 1).Trim();
                i = end + 1;

                string name = tag.ToLowerInvariant();
                bool closing = name.StartsWith("/");
                // Strips leading slashes, takes the word before the first whitespace and drops a
                // trailing self-closing slash, so "/B" gives "b", "br/" gives "br" and "img src=x
                // /" gives "img".
                string tagName = name.TrimStart('/').Split(new[] { ' ', '\t', '\r', '\n' }, 2)[0].TrimEnd('/');

                switch (tagName)
                {
                    // The closing flag is ignored here, so "</br>" also breaks the line.
                    case "br":
                        Flush();
                        result.Add(new LineBreak());
                        break;

                    case "strong":
                    case "b":
                        Flush();
                        // Any closing tag turns the style off, however many matching opening tags
                        // came before it.
                        bold = !closing;
                        break;

                    case "em":
                    case "i":
                        Flush();
                        italic = !closing;
                        break;

                    case "u":
                        Flush();
                        underline = !closing;
                        break;

                    case "sup":
                        Flush();
                        baseline = closing ? 0 : 1;
                        break;

                    case "sub":
                        Flush();
                        baseline = closing ? 0 : -1;
                        break;

                    // Opening block tags only end the current run; each closing tag adds a break,
                    // so "<p>a</p><p>b</p>" gives a, break, b, break.
                    case "tr":
                    case "div":
                    case "p":
                        Flush();
                        if (!closing)
                            break;
                        result.Add(new LineBreak());
                        break;

                    // An opening item adds a bullet run and a closing one adds a line break, so a
                    // list renders one bullet per line.
                    case "li":
                        Flush();
                        if (closing)
                            result.Add(new LineBreak());
                        else
                            result.Add(new Run("• "));
                        break;

                    // Only opening image tags render; when loading fails, a placeholder glyph
                    // marks where the image would be.
                    case "img":
                        if (closing)
                            break;
                        Flush();
                        var img = LoadImage(GetAttribute(tag, "src"));
                        if (img is not null)
                            result.Add(new InlineUIContainer(img));
                        else
                            result.Add(new Run("🖼"));
                        break;

                    // The tag is dropped but the text around and inside it is kept, so
                    // "<span>x</span>" renders "x".
                    default:
                        // Unknown tag — skip silently.
                        break;
                }
            }
            else
            {
                text.Append(c);
                i++;
            }
        }

        // Emits text that follows the last tag.
        Flush();
        return result;
    }

    /// <summary>
    /// Finds the first case-insensitive "attr=" anywhere in the tag with no spaces around '='. A
    /// quoted value runs to the matching quote, so src='a b.png' gives "a b.png". An unquoted value
    /// stops at a space or tab, so src=a.png alt=x gives "a.png". An unterminated quote or nothing
    /// after '=' gives null.
    /// </summary>
    private static string? GetAttribute(string tag, string attr)
    {
        int idx = tag.IndexOf(attr + "=", System.StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return null;

        idx += attr.Length + 1;
        if (idx >= tag.Length)
            return null;

        char quote = tag[idx];
        if (quote == '"' || quote == '\'')
        {
            int end = tag.IndexOf(quote, idx + 1);
            if (end >= 0)
                return tag.Substring(idx + 1, end - idx - 1);
            return null;
        }

        int space = tag.IndexOfAny(new[] { ' ', '\t' }, idx);
        if (space >= 0)
            return tag.Substring(idx, space - idx);

        return tag.Substring(idx);
    }

    /// <summary>
    /// A "data:" source is decoded from everything after its first comma, whatever media type or
    /// encoding it names; any other source is tried as an existing local file path.
    /// </summary>
    private static Control? LoadImage(string? src)
    {
        if (string.IsNullOrWhiteSpace(src))
            return null;

        try
        {
            Bitmap bitmap;

            if (src.StartsWith("data:", System.StringComparison.OrdinalIgnoreCase))
            {
                // data:image/png;base64,XXXX
                int comma = src.IndexOf(',');
                if (comma < 0)
                    return null;

                var bytes = System.Convert.FromBase64String(src.Substring(comma + 1));
                using (var ms = new MemoryStream(bytes))
                {
                    bitmap = new Bitmap(ms);
                }
            }
            else if (TryGetLocalFile(src, out var localPath))
            {
                bitmap = new Bitmap(localPath);
            }
            else
            {
                return null;
            }

            // Uniform stretch keeps the aspect ratio while MaxWidth caps wide images at 560, with
            // a small vertical gap above and below.
            var imgControl = new Avalonia.Controls.Image
            {
                Source = bitmap,
                Stretch = Stretch.Uniform,
                MaxWidth = 560,
                Margin = new Thickness(0, 4, 0, 4),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            return imgControl;
        }
        catch
        {
            // Bad base64, an undecodable image or a path error all end here, which the caller
            // shows as the placeholder.
            return null;
        }
    }

    private static bool TryGetLocalFile(string path, out string fullPath)
    {
        // Relative paths resolve against the process's current directory; an invalid path throws
        // here and is caught in LoadImage.
        fullPath = Path.GetFullPath(path);
        // Network shares and device paths are not read; only files on this machine.
        if (fullPath.StartsWith(@"\\", System.StringComparison.Ordinal) ||
            fullPath.StartsWith("//", System.StringComparison.Ordinal))
            return false;
        return File.Exists(fullPath);
    }
}
