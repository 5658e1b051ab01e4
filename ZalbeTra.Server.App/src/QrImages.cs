/*
 * Encodes text as a QR code with medium error correction and 8 pixels per module, then decodes the
 * PNG into an Avalonia Bitmap. Any failure returns null.
 */
using Avalonia.Media.Imaging;
using QRCoder;

namespace ZalbeTra.Server.App;

/// <summary>Mã QR (PNG qua QRCoder) thành ảnh Avalonia.</summary>
public static class QrImages
{
    public static Bitmap? Create(string text)
    {
        try
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(data).GetGraphic(8);
            return new Bitmap(new MemoryStream(png));
        }
        catch { return null; }
    }
}
