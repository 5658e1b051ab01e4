/*
 * Holds one student's fixed identity fields and observable password state for a bound row. ShowSet
 * and ShowOnline are computed from HasPassword and the constructor-fixed PasswordOnline flag. A
 * change to HasPassword raises notifications for both, so bound controls update together.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>One student row for the password-management screen.</summary>
public sealed partial class StudentPwRow : ObservableObject
{
    public StudentPwRow(int id, string code, string? fullName, int subjectCount, bool hasPassword, bool passwordOnline = false)
    {
        // Assigning the backing field directly means construction raises no change notifications.
        Id = id; Code = code; FullName = fullName; SubjectCount = subjectCount; _hasPassword = hasPassword;
        PasswordOnline = passwordOnline;
    }
    public int Id { get; }
    public string Code { get; }
    public string? FullName { get; }
    public int SubjectCount { get; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSet)), NotifyPropertyChangedFor(nameof(ShowOnline))] private bool _hasPassword;
    /// <summary>Fixed at construction: selects which password action this row shows.</summary>
    public bool PasswordOnline { get; }
    /// <summary>
    /// At most one of ShowSet and ShowOnline is true; both are false while HasPassword is false.
    /// </summary>
    public bool ShowSet => HasPassword && !PasswordOnline;
    public bool ShowOnline => HasPassword && PasswordOnline;
    [ObservableProperty] private string _newPassword = "";
}
