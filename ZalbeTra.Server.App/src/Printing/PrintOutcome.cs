namespace ZalbeTra.Server.App.Printing;

/// <summary>
/// Terminal result of a print attempt.
/// </summary>
public enum PrintOutcome
{
    /// <summary>Document was sent to the printer and accepted.</summary>
    Printed,

    /// <summary>No printer reachable or no default printer configured.</summary>
    PrinterUnavailable,

    /// <summary>Printing failed.</summary>
    Failed
}
