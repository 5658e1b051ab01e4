/*
 * Drives the subject list page. A periodic refresh started with StartTimer(1500) reconciles
 * Subjects with the server's subject overview. The add, start and delete actions call Refresh at
 * once instead of waiting for the next tick. Adding a subject or a practice lesson then opens the
 * new subject through the callback the page's owner supplies.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Trang "Môn thi": các môn của kỳ thi (cập nhật tại chỗ), thêm môn, thêm tiết thực hành, xóa, mở.</summary>
public sealed partial class SubjectsListViewModel : SectionViewModel
{
    private readonly Action<int> _openSubject;
    public ObservableCollection<SubjectRowViewModel> Subjects { get; } = [];
    [ObservableProperty] private string _status = "";
    public bool HasNoSubjects => Subjects.Count == 0;

    public SubjectsListViewModel(AppState state, Action<int> openSubject) : base(state)
    {
        _openSubject = openSubject;
        // HasNoSubjects is computed, so it needs a change notification on every change to the
        // collection for the empty-state view to update.
        Subjects.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoSubjects));
        StartTimer(1500);
    }

    protected override void Refresh() => Reconcile.Subjects(Subjects, State.SubjectsOverview().Subjects);

    public PracticeLessonDialogViewModel BuildPracticeLesson() => new(State);
    public SubjectConfigDialogViewModel BuildConfigDialog(SubjectRowViewModel row) => new(State, row.Id);

    /// <summary>Sau khi tạo tiết thực hành: nạp lại và mở môn vừa tạo.</summary>
    public void AfterPracticeLesson(PracticeLessonDialogViewModel vm)
    {
        Refresh();
        // A CreatedSubjectId of zero or less means the dialog created nothing, so no subject is
        // opened.
        if (vm.CreatedSubjectId > 0) _openSubject(vm.CreatedSubjectId);
    }

    [RelayCommand]
    private void OpenSubject(SubjectRowViewModel? row) { if (row is not null) _openSubject(row.Id); }

    [RelayCommand]
    private async Task AddSubject()
    {
        // The default title numbers the new subject after the current count; with 3 subjects
        // listed it is "Môn 4". An id of zero or less means nothing is opened.
        var id = await State.AddSubjectWithDefaultsAsync($"Môn {Subjects.Count + 1}");
        Refresh();
        if (id > 0) _openSubject(id);
    }

    [RelayCommand]
    private void StartSubject(SubjectRowViewModel? row)
    {
        if (row is null) return;
        State.Server.StartSubject(row.Id);
        Refresh();
    }

    public async Task DeleteAsync(SubjectRowViewModel row)
    {
        try
        {
            await State.Server.DeleteSubjectAsync(row.Id);
            Status = $"Đã xóa môn “{row.Title}”.";
        }
        catch (Exception ex) { Status = "Lỗi xóa môn: " + ex.Message; }
        // Refresh runs whether the deletion succeeded or failed, so the list shows the server's
        // actual state.
        Refresh();
    }
}
