namespace ZalbeTra.Server.Core.WordImport.Wmf;

/// <summary>Thrown for malformed or unsupported EMF data.</summary>
internal sealed class EmfParseException : Exception
{
    /// <summary>
    /// Carries only a message with no inner exception, so callers can tell unreadable picture data
    /// apart from other failures.
    /// </summary>
    public EmfParseException(string m) : base(m) { }
}
