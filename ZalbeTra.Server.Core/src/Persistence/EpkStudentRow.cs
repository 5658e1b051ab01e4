namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// A single row of the EPK HOCSINH (student) table, exposed to the C# side.
/// Every column except the identifier may be null.
/// </summary>
public sealed record EpkStudentRow(
    int Id,
    string? Code,
    string? FullName,
    string? Password,
    string? Birthday,
    string? Gender);
