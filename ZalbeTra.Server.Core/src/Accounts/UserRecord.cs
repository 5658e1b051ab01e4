/*
 * Immutable user account data with role, optional email and active flag.
 */
namespace ZalbeTra.Server.Core.Accounts;

public sealed record UserRecord(int Id, string Username, string DisplayName, UserRole Role, string? Email,
    DateTime CreatedAt, bool IsActive);
