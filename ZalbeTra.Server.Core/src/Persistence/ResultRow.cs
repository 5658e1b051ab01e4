namespace ZalbeTra.Server.Core.Persistence;

/// <summary>One projected result row.</summary>
public sealed record ResultRow(string Sbd, string FullName, string SubjectTitle, double? Score,
    string Status);
