/*
 * Manages the variants of one root test for a dialog. It reads the variants from the server
 * through AppState, shows each non-root one as a row, and lets the user generate, rename and
 * delete them. Every successful server change sets Changed and calls Load, which rebuilds all rows
 * from the server, so row objects do not survive a change. Busy keeps the generate and delete
 * commands from overlapping, and Status holds the message shown to the user.
 */
namespace ZalbeTra.Server.App.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public sealed partial class VariantsDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly int _rootTestId;

    /// <summary>
    /// Set by any successful server change and never reset here, so the code that opens the dialog
    /// can tell whether to refresh.
    /// </summary>
    public bool Changed { get; private set; }
    public ObservableCollection<VariantRowVm> Variants { get; } = new();

    [ObservableProperty] private string _rootName = "";
    [ObservableProperty] private int _numVariants = 4;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _allChecked;

    public VariantsDialogViewModel(AppState state, int rootTestId)
    {
        _state = state;
        _rootTestId = rootTestId;
        Load();
    }

    private void Load()
    {
        var all = _state.Server.TestVariants(_rootTestId);
        // The root entry only supplies the header name, and "Đề" is used when its Name is null.
        RootName = all.FirstOrDefault(v => v.IsRoot).Name ?? "Đề";
        Variants.Clear();
        foreach (var v in all.Where(x => !x.IsRoot))
            Variants.Add(new VariantRowVm { TestId = v.TestId, Name = v.Name, Count = v.Count });
        // The rows are new and unselected, so the select-all toggle is cleared to match them.
        AllChecked = false;
    }

    partial void OnAllCheckedChanged(bool value)
    {
        // Pushes the select-all value to every current row.
        foreach (var v in Variants) v.IsSelected = value;
    }

    [RelayCommand]
    private async Task DeleteSelected()
    {
        var selected = Variants.Where(v => v.IsSelected).ToList();
        if (selected.Count == 0) { Status = "Chưa chọn mã đề nào."; return; }
        if (Busy) return;
        // Variants that already have submissions are left out of the deletion and only reported.
        var locked = selected.Where(v => _state.Server.TestHasSubmissions(v.TestId)).ToList();
        var toDelete = selected.Except(locked).ToList();
        if (toDelete.Count == 0) { Status = $"Không thể xóa: {locked.Count} mã đề đã có thí sinh làm bài."; return; }
        Busy = true;
        try
        {
            // Deletes one at a time. If a call throws, the earlier deletions stay done, Changed
            // and Load are skipped, and the error goes to Status.
            foreach (var v in toDelete)
                await _state.Server.DeleteTestAsync(v.TestId);
            Changed = true;
            Load();
            Status = locked.Count == 0
                ? $"Đã xóa {toDelete.Count} mã đề."
                : $"Đã xóa {toDelete.Count} mã đề; bỏ qua {locked.Count} mã đề đã có thí sinh làm bài.";
        }
        catch (Exception ex) { Status = "Lỗi xóa: " + ex.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void BeginEdit(VariantRowVm? r)
    {
        if (r is null) return;
        // Copies the current name into the edit buffer, so cancelling leaves Name as it was.
        r.EditName = r.Name;
        r.IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit(VariantRowVm? r)
    {
        if (r is not null) r.IsEditing = false;
    }

    [RelayCommand]
    private async Task ConfirmRename(VariantRowVm? r)
    {
        if (r is null) return;
        var name = (r.EditName ?? "").Trim();
        // A blank or unchanged name only leaves edit mode, without a server call.
        if (name.Length == 0 || name == r.Name) { r.IsEditing = false; return; }
        await _state.Server.RenameTestAsync(r.TestId, name);
        Changed = true;
        r.IsEditing = false;
        Load();
        Status = $"Đã đổi tên mã đề thành “{name}”.";
    }

    [RelayCommand]
    private async Task Generate()
    {
        if (Busy) return;
        if (NumVariants <= 0) { Status = "Số mã đề phải lớn hơn 0."; return; }
        Busy = true;
        Status = $"Đang tạo {NumVariants} mã đề…";
        try
        {
            // Status reports n, the count returned by the server, rather than NumVariants.
            int n = await _state.Server.GenerateVariantsAsync(_rootTestId, NumVariants,
                randomizeQuestions: true, randomizeAnswers: true);
            Changed = true;
            Load();
            Status = $"✓ Đã tạo thêm {n} mã đề (hoán vị câu & đáp án).";
        }
        catch (Exception ex) { Status = "Lỗi tạo mã đề: " + ex.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task DeleteVariant(VariantRowVm? r)
    {
        if (r is null || Busy) return;
        // Applies the same submissions rule as DeleteSelected, to a single row.
        if (_state.Server.TestHasSubmissions(r.TestId))
        {
            Status = $"Không thể xóa {r.Name}: đã có thí sinh làm bài.";
            return;
        }
        Busy = true;
        try
        {
            await _state.Server.DeleteTestAsync(r.TestId);
            Changed = true;
            Load();
            Status = $"Đã xóa {r.Name}.";
        }
        catch (Exception ex) { Status = "Lỗi xóa: " + ex.Message; }
        finally { Busy = false; }
    }

    /// <summary>
    /// The preview gets both the root id and the chosen variant id.
    /// </summary>
    public TestPreviewDialogViewModel BuildPreview(int testId) =>
        new TestPreviewDialogViewModel(_state, _rootTestId, testId);
}
