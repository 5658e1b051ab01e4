using ZalbeTra.Hosting;

namespace ZalbeTra.Server.App.Printing;

/// <summary>In một trang HTML từ khung xem báo cáo: nạp trang vào WebHost rồi mở hộp thoại in của trình duyệt.</summary>
public static class WebPrint
{
    public static async Task NavigateAndPrintAsync(WebHost host, string html)
    {
        await SilentPrinter.LoadAsync(host, html, "document.readyState==='complete'");
        await host.InvokeScript("window.print()");
    }
}
