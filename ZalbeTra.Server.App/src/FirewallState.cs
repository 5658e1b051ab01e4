namespace ZalbeTra.Server.App;

/// <summary>Result of a TCP port firewall probe.</summary>
internal enum FirewallState
{
    /// <summary>Couldn't probe.</summary>
    Unknown,

    /// <summary>An inbound allow rule covers the port.</summary>
    Open,

    /// <summary>No rule allows the port.</summary>
    NotAllowed,

    /// <summary>An explicit inbound block rule matches.</summary>
    Blocked
}
