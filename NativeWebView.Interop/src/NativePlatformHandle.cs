namespace NativeWebView.Interop;

/// <summary>
/// Provides access to the platform-specific native handle that can be passed to a native UI toolkit.
/// </summary>
public readonly record struct NativePlatformHandle(nint Handle, string HandleDescriptor);
