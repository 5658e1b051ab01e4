namespace NativeWebView.Interop;

/// <summary>
/// Provides access to a cross-platform native handle to manage the native control.
/// </summary>
public interface INativeWebViewManagedControlHandleProvider
{
    /// <summary>
    /// Creates the managed control handle for a <see cref="IWebView"/> instance.
    /// </summary>
    /// <returns>An <see cref="object"/> representing the native control handle.</returns>
    /// <exception cref="InvalidOperationException">The <see cref="IWebView"/> is already disposed.</exception>
    public object CreateManagedControlHandle();

    /// <summary>
    /// Release the managed control handle.
    /// </summary>
    /// <param name="handle">The control handle to be released as returned from <see cref="CreateManagedControlHandle"/>.</param>
    public void ReleaseManagedControlHandle(object handle);
}
