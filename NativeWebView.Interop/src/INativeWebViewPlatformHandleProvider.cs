namespace NativeWebView.Interop;

/// <summary>
/// Provides access to the platform-specific native handles hosting an <see cref="IWebView"/>.
/// </summary>
public interface INativeWebViewPlatformHandleProvider : IPlatformHandleProvider
{
    /// <summary>
    /// Attempts to retrieve the platform-specific native view handle for a <see cref="IWebView"/> instance.
    /// </summary>
    /// <param name="handle">When this method returns with <c>true</c> this contains the platform-specific view handle.</param>
    /// <returns><c>true</c> when <paramref name="handle"/> contains the platform-specific view handle; otherwise <c>false</c>.</returns>
    public bool TryGetViewHandle(out NativePlatformHandle handle);

    /// <summary>
    /// Attempts to retrieve the platform-specific native controller handle for a <see cref="IWebView"/> instance.
    /// </summary>
    /// <param name="handle">When this method returns with <c>true</c> this contains the platform-specific controller handle.</param>
    /// <returns><c>true</c> when <paramref name="handle"/> contains the platform-specific controller handle; otherwise <c>false</c>.</returns>
    public bool TryGetControllerHandle(out NativePlatformHandle handle);
}
