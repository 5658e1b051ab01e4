/*
 * Declares an immutable record that pairs a file name with its size, compared by value.
 */
namespace ZalbeTra.Server.Core;

public sealed record PracticalFileDto(string Name, long Size);
