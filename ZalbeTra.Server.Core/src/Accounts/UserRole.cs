namespace ZalbeTra.Server.Core.Accounts;

/// <summary>Role of an app user account (<see cref="UserRecord.Role"/>). No code in this version reads a role.</summary>
public enum UserRole
{
}
