namespace NativeWebView.Interop;

/// <summary>
/// Provides access to the platform-specific native handles hosting a <see cref="NativeWebDialog"/>.
/// </summary>
public interface INativeWebDialogPlatformHandleProvider : IPlatformHandleProvider
{
    /// <summary>
    /// Attempts to retrieve the platform-specific native handle of the dialog.
    /// </summary>
    /// <param name="handle">When this method returns with <c>true</c> this contains the handle of the dialog.</param>
    /// <returns><c>true</c> when <paramref name="handle"/> contains the handle for the dialog; otherwise <c>false</c>.</returns>
    public bool TryGetDialogHandle(out NativePlatformHandle handle);

    /// <summary>
    /// Attempts to retrieve the platform-specific native handle of the window hosting the dialog.
    /// </summary>
    /// <param name="handle">When this method returns <c>true</c> this contains the handle to the window.</param>
    /// <returns><c>true</c> when <paramref name="handle"/> contains the handle to the window; otherwise <c>false</c>.</returns>
    public bool TryGetHostWindowHandle(out NativePlatformHandle handle);
}
