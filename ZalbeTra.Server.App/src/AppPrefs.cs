using System.Text.Json;
using Avalonia;
using Avalonia.Media.Imaging;

namespace ZalbeTra.Server.App;

/// <summary>Tùy chọn của ứng dụng (không thuộc kỳ thi nào).</summary>
public sealed class AppPrefs
{
    public bool TelemetryEnabled { get; set; } = true;
}

/// <summary>Đọc / ghi <see cref="AppPrefs"/> (prefs.json trong thư mục dữ liệu).</summary>
public static class AppPrefsStore
{
    private static string FilePath => Path.Combine(Hosting.AppContext.DefaultDataDir(), "prefs.json");

    public static AppPrefs Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<AppPrefs>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    public static void Save(AppPrefs prefs)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(prefs));
    }
}

public static class ImageUtil
{
    /// <summary>Thu ảnh (data URI) để cạnh dài nhất ≤ maxSide, trả data URI PNG; chuỗi rỗng / không đọc được thì trả nguyên.</summary>
    public static string ShrinkPngDataUri(string dataUri, int maxSide)
    {
        var i = dataUri.IndexOf("base64,", StringComparison.Ordinal);
        if (i < 0) return dataUri;
        try
        {
            using var src = new Bitmap(new MemoryStream(Convert.FromBase64String(dataUri[(i + 7)..])));
            var (w, h) = (src.PixelSize.Width, src.PixelSize.Height);
            var scale = Math.Min(1.0, (double)maxSide / Math.Max(w, h));
            using var outBmp = scale < 1 ? src.CreateScaledBitmap(new PixelSize(Math.Max(1, (int)(w * scale)), Math.Max(1, (int)(h * scale)))) : null;
            using var ms = new MemoryStream();
            (outBmp ?? src).Save(ms);
            return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception) { return dataUri; }
    }
}
