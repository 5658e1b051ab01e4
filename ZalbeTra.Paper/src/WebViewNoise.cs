using System.Runtime.InteropServices;

namespace ZalbeTra.Paper;

/// <summary>
/// Klasyfikacja wyjątków WebView2 jako szumu — jedna wspólna definicja.
/// </summary>
public static class WebViewNoise
{
    private const int E_ABORT = unchecked((int)0x80004004);

    /// <summary>
    /// Sygnatura = COMException z E_ABORT(0x80004004), którego stos wskazuje
    /// WebView2HwndAdapter; przegląda do 10 poziomów wyjątków wewnętrznych, a
    /// AggregateException z jednym wyjątkiem rozwija do niego.
    /// </summary>
    public static bool IsWebView2InitAborted(Exception ex)
    {
        Exception? e = ex;
        for (int depth = 0; depth < 10 && e != null; depth++)
        {
            // The first matching abort decides the result; a deeper exception is not examined once
            // this one fails the stack check.
            if (e is COMException com && e.HResult == E_ABORT)
                return com.StackTrace?.Contains("WebView2HwndAdapter", StringComparison.Ordinal) ?? false;
            // An aggregate is unwrapped only when it holds exactly one exception; otherwise the
            // walk follows InnerException.
            e = e is AggregateException ag && ag.InnerExceptions is { Count: 1 }
                ? ag.InnerExceptions[0]
                : e.InnerException;
        }
        return false;
    }
}
