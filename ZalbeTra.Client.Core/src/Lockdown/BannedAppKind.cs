using System.Security.Cryptography;
using System.Text.Json;

using Microsoft.Win32;

namespace ZalbeTra.Client.Core.Lockdown;

/// <summary>Loại phần mềm bị cấm: App = phần mềm thường, Remote = điều khiển từ xa, SystemTool = tiện ích hệ thống.</summary>
public enum BannedAppKind
{
    /// <summary>
    /// Only the names are shown here, with no values or handling attached.
    /// </summary>
    App,
    Remote,
    SystemTool,
}
