namespace NativeWebView.Interop;

/// <summary>
/// Provides access to the platform-specific native handle of an object.
/// </summary>
public interface IPlatformHandleProvider
{
    /// <summary>
    /// Attempts to retrieve the platform-specific native handle of an object.
    /// </summary>
    /// <param name="handle">When this method returns <c>true</c> this contains the handle the object.</param>
    /// <returns><c>true</c> when <paramref name="handle"/> contains the platform-specific native handle of an object; otherwise <c>false</c>.</returns>
    public bool TryGetPlatformHandle(out NativePlatformHandle handle);
}
