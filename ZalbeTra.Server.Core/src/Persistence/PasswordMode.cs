namespace ZalbeTra.Server.Core.Persistence;

/// <summary>How <see cref="ExamRepository.ApplyPasswordModeAsync"/> makes each student's password.</summary>
public enum PasswordMode
{
    /// <summary>One given value for everyone.</summary>
    Fixed,
    /// <summary>The student's code.</summary>
    Code,
    /// <summary>The student's birthday (ddMMyyyy).</summary>
    Birthday,
    /// <summary>Random characters of the given length.</summary>
    Random
}
