/*
 * Backs the add/edit dialog for a student in the library. A given record fills the fields.
 * SaveAsync validates and normalises the input, then adds a student when no record was given or
 * updates that record's Id otherwise. Validation messages and repository exceptions end up in
 * Error, and the method returns false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Server.Core.Library;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Thêm hoặc sửa một học sinh trong Thư viện thí sinh.</summary>
public sealed partial class StudentDialogViewModel : ObservableObject
{
    private readonly LibraryRepository _library;
    private readonly LibStudent? _existing;

    public string Title { get; }
    [ObservableProperty] private string _studentCode = "";
    [ObservableProperty] private string _className = "";
    [ObservableProperty] private string _fullName = "";
    [ObservableProperty] private string _dateOfBirth = "";
    /// <summary>
    /// The index order matters: GenderIndex 1 and 2 map to the stored values Nam and Nữ, and 0
    /// means no gender.
    /// </summary>
    public IReadOnlyList<string> Genders { get; } = ["(không ghi)", "Nam", "Nữ"];
    [ObservableProperty] private int _genderIndex;
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private bool _isBusy;

    /// <summary><paramref name="existing"/> null = thêm mới.</summary>
    public StudentDialogViewModel(LibraryRepository library, LibStudent? existing = null)
    {
        _library = library; _existing = existing;
        Title = existing is null ? "Thêm học sinh" : "Sửa học sinh";
        if (existing is not null)
        {
            StudentCode = existing.Code; ClassName = existing.Group; FullName = existing.FullName;
            DateOfBirth = existing.Birthday ?? "";
            // Any stored gender other than Nam or Nữ, including null, shows as index 0.
            GenderIndex = existing.Gender switch { "Nam" => 1, "Nữ" => 2, _ => 0 };
        }
    }

    public async Task<bool> SaveAsync()
    {
        Error = "";
        var code = StudentCode.Trim();
        // The code is trimmed before the empty check, so a code made only of spaces is rejected.
        if (code.Length == 0) { Error = "Nhập mã học sinh."; return false; }
        if (string.IsNullOrWhiteSpace(FullName)) { Error = "Nhập họ tên."; return false; }
        // A blank class or birthday is stored as null rather than as an empty string.
        string? group = string.IsNullOrWhiteSpace(ClassName) ? null : ClassName.Trim();
        string? dob = string.IsNullOrWhiteSpace(DateOfBirth) ? null : DateOfBirth.Trim();
        string? gender = GenderIndex switch { 1 => "Nam", 2 => "Nữ", _ => null };
        IsBusy = true;
        try
        {
            // IsBusy stays true during the repository call and is cleared in finally, whatever the
            // outcome.
            if (_existing is null) await _library.AddStudentAsync(code, FullName.Trim(), group, dob, gender);
            else await _library.UpdateStudentAsync(_existing.Id, code, FullName.Trim(), group, dob, gender);
            return true;
        }
        catch (Exception ex) { Error = ex.Message; return false; }
        finally { IsBusy = false; }
    }
}
