/*
 * Hosts one subject's detail page: a header with title, status and duration, and a tab whose
 * content view model is created fresh on every tab switch. The tab key in Page drives the five
 * IsSubjectPage flags and selects the child view model. Replacing the child disposes the old one
 * if it is disposable, which for the operate tab stops its refresh timer. The info and operate
 * tabs receive RefreshHeader so that their edits update the header.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Trang một môn thi trong vỏ kỳ thi: tiêu đề + các thẻ Thông tin / Lịch thi / Đề thi / Xếp chỗ / Điều hành.</summary>
public sealed partial class SubjectDetailViewModel : ViewModelBase, IDisposable
{
    private readonly AppState _state;
    private readonly Action _back;
    public int SubjectId { get; }

    [ObservableProperty] private string _subjectDetailTitle = "";
    [ObservableProperty] private string _subjectDetailStatus = "";
    [ObservableProperty] private string _subjectDetailMeta = "";
    [ObservableProperty] private string _page = "";
    [ObservableProperty] private ViewModelBase? _subjectPageContent;

    public bool IsSubjectPageInfo => Page == "info";
    public bool IsSubjectPageSchedule => Page == "schedule";
    public bool IsSubjectPageTest => Page == "test";
    public bool IsSubjectPageSeating => Page == "seating";
    public bool IsSubjectPageOperate => Page == "operate";

    public SubjectDetailViewModel(AppState state, int subjectId, Action back)
    {
        _state = state; SubjectId = subjectId; _back = back;
        RefreshHeader();
        // Page starts empty, so this first call is not skipped by the same-key check.
        SelectSubjectPage("info");
    }

    /// <summary>Tiêu đề, trạng thái và thời lượng của môn (sau khi sửa cấu hình).</summary>
    public void RefreshHeader()
    {
        var s = _state.Server.Subject(SubjectId);
        // If the subject no longer exists, the header keeps its previous text.
        if (s is null) return;
        SubjectDetailTitle = s.Title;
        // Any status other than the three listed, including null, shows as preparing.
        SubjectDetailStatus = s.Status switch { "Testing" => "Đang thi", "Stopped" => "Đã dừng", "Finished" => "Đã xong", _ => "Chuẩn bị" };
        SubjectDetailMeta = $"{s.Time.DurationSec / 60} phút · " + (s.KioskMode ? "Kiosk" : "Thi mở");
    }

    partial void OnPageChanged(string value)
    {
        OnPropertyChanged(nameof(IsSubjectPageInfo)); OnPropertyChanged(nameof(IsSubjectPageSchedule));
        OnPropertyChanged(nameof(IsSubjectPageTest)); OnPropertyChanged(nameof(IsSubjectPageSeating));
        OnPropertyChanged(nameof(IsSubjectPageOperate));
    }

    /// <summary>
    /// Disposes the replaced page as soon as a new one is assigned.
    /// </summary>
    partial void OnSubjectPageContentChanged(ViewModelBase? oldValue, ViewModelBase? newValue) => (oldValue as IDisposable)?.Dispose();

    [RelayCommand]
    private void SelectSubjectPage(string key)
    {
        // Re-selecting the current tab keeps the existing page and its state.
        if (key == Page) return;
        Page = key;
        RefreshHeader();
        // Any other key, info included, builds the info page, although Page keeps the key that was
        // given.
        SubjectPageContent = key switch
        {
            "schedule" => new SubjectScheduleViewModel(_state, SubjectId),
            "test" => new SubjectTestViewModel(_state, SubjectId),
            "seating" => new SubjectSeatingViewModel(_state, SubjectId),
            "operate" => new SubjectOperateViewModel(_state, SubjectId, RefreshHeader),
            _ => new SubjectInfoViewModel(_state, SubjectId, RefreshHeader),
        };
    }

    [RelayCommand]
    private void CloseSubjectDetail() => _back();

    /// <summary>
    /// Setting the content to null fires the change hook, which disposes the current page.
    /// </summary>
    public void Dispose() => SubjectPageContent = null;
}
