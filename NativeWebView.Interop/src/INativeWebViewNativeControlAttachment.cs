namespace NativeWebView.Interop;

/// <summary>
/// Controls whether a managed <see cref="IWebView"/> view instance is attached to a native parent handle.
/// </summary>
public interface INativeWebViewNativeControlAttachment
{
    /// <summary>
    /// Attaches the managed <see cref="IWebView"/> view instance to a platform-specific native parent handle.
    /// </summary>
    /// <param name="parentHandle">The native parent handle.</param>
    /// <returns>A <see cref="NativePlatformHandle"/> object of the parent handle.</returns>
    public NativePlatformHandle AttachToNativeParent(NativePlatformHandle parentHandle);

    /// <summary>
    /// Detaches the managed <see cref="IWebView"/> view instance from the native parent.
    /// </summary>
    public void DetachFromNativeParent();
}
