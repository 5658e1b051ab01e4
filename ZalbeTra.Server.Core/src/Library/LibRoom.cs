/*
 * Immutable record holding a room's id, name, capacity, row and column counts, and an optional
 * layout.
 */
namespace ZalbeTra.Server.Core.Library;

public sealed record LibRoom(int Id, string Name, int Capacity, int Rows, int Cols, string? Layout = null);
