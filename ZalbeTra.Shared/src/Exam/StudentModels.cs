namespace ZalbeTra.Shared.Exam;

/// <summary>
/// Kết quả tra cứu thí sinh.
/// </summary>
public sealed record StudentLookupResult(bool Ok, string Message, string Code, string? FullName = null, int SubjectCount = 0);

/// <summary>Thông tin thí sinh.</summary>
public sealed record StudentInfoDto(int StudentId, string Code, string FullName);

/// <summary>Kết quả đăng nhập thí sinh.</summary>
public sealed record LoginResult(bool Ok, string Message, StudentInfoDto? Student);
