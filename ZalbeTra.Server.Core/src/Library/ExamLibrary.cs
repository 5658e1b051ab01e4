namespace ZalbeTra.Server.Core.Library;

/// <summary>Room metadata row (SQLite <c>rooms</c> table).</summary>
public sealed record LibRoom(int Id, string Name, int Capacity, int Rows, int Cols, string? Layout = null);

/// <summary>Student metadata row (SQLite <c>students</c> table).</summary>
public sealed record LibStudent(int Id, string Code, string FullName, string Group, string? Birthday = null, string? Gender = null);
