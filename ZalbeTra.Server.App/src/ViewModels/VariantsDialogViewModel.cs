/*
 * Backs a dialog for managing one root test and its variants. Load asks the server for the variant
 * list, keeps the root entry only for its name, and rebuilds the Variants rows from the rest. The
 * commands delete one row or all checked rows, rename a row inline, or generate more variants
 * through _state.Server. After each success they set Changed and call Load again. The Busy flag
 * stops a second delete or generate from starting while one is running, but rename does not check
 * it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>
/// "Quản lý mã đề" — an xếp mã đề của một đề. The root test
/// plus every variant: rename, delete (if no attempts), and generate more
/// shuffled copies. Preview opens the reader on a chosen variant.
/// </summary>
public sealed partial class VariantsDialogViewModel : ObservableObject
{
    private readonly AppState _state;
    private readonly int _rootTestId;

    public ObservableCollection<VariantRowVm> Variants { get; } = new();

    [ObservableProperty]
    private bool _busy;

    [ObservableProperty]
    private bool _allChecked;

    [ObservableProperty]
    private string _rootName = "";

    [ObservableProperty]
    private int _numVariants = 4;

    [ObservableProperty]
    private string _status = "";

    public bool Changed { get; private set; }

    public VariantsDialogViewModel(AppState state, int rootTestId)
    {
        _state = state;
        _rootTestId = rootTestId;
        Load();
    }

    private void Load()
    {
        var variants = _state.Server.TestVariants(_rootTestId);
        // When the list has no root entry, the header falls back to "Đề".
        RootName = variants.FirstOrDefault(v => v.IsRoot)?.Name ?? "Đề";
        Variants.Clear();
        foreach (var v in variants.Where(v => !v.IsRoot))
        {
            Variants.Add(new VariantRowVm
            {
                TestId = v.TestId,
                Name = v.Name,
                Count = v.Count,
            });
        }
        // Resets the header checkbox after the rows are rebuilt so it never shows as checked over
        // a fresh list.
        AllChecked = false;
    }

    /// <summary>
    /// Copies the header checkbox value onto every row; ticking single rows never updates
    /// AllChecked in return.
    /// </summary>
    partial void OnAllCheckedChanged(bool value)
    {
        foreach (var v in Variants)
        {
            v.IsSelected = value;
        }
    }

    [RelayCommand]
    private async Task DeleteSelected()
    {
        // The selection is read before the Busy check, so an empty selection reports its message
        // even while busy.
        var selected = Variants.Where(v => v.IsSelected).ToList();
        if (selected.Count == 0)
        {
            Status = "Chưa chọn mã đề nào.";
            return;
        }
        if (Busy) return;

        // Rows whose test already has submissions are skipped rather than deleted; with 5 selected
        // and 2 locked, 3 are deleted and the status mentions the 2 skipped.
        var locked = selected
            .Where(v => _state.Server.TestHasSubmissions(v.TestId))
            .ToList();
        var toDelete = selected.Except(locked).ToList();
        if (toDelete.Count == 0)
        {
            Status = $"Không thể xóa: {locked.Count} mã đề đã có thí sinh làm bài.";
            return;
        }

        Busy = true;
        try
        {
            // Deletes run one after another; if one throws, earlier ones stay deleted but Changed
            // and Load are skipped, so the list keeps stale rows.
            foreach (var v in toDelete)
            {
                await _state.Server.DeleteTestAsync(v.TestId);
            }
            Changed = true;
            Load();
            Status = locked.Count == 0
                ? $"Đã xóa {toDelete.Count} mã đề."
                : $"Đã xóa {toDelete.Count} mã đề; bỏ qua {locked.Count} mã đề đã có thí sinh làm bài.";
        }
        catch (Exception ex)
        {
            Status = "Lỗi xóa: " + ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void BeginEdit(VariantRowVm? r)
    {
        if (r == null) return;
        // Seeds the edit box with the current name so editing starts from it.
        r.EditName = r.Name;
        r.IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit(VariantRowVm? r)
    {
        if (r != null) r.IsEditing = false;
    }

    [RelayCommand]
    private async Task ConfirmRename(VariantRowVm? r)
    {
        if (r == null) return;
        var name = (r.EditName ?? "").Trim();
        // An empty or unchanged name just closes the editor without calling the server.
        if (name.Length == 0 || name == r.Name)
        {
            r.IsEditing = false;
            return;
        }
        try
        {
            // If this throws, the editor stays open with the typed text so the user can retry.
            await _state.Server.RenameTestAsync(r.TestId, name);
            Changed = true;
            r.IsEditing = false;
            Load();
            Status = $"Đã đổi tên mã đề thành “{name}”.";
        }
        catch (Exception ex)
        {
            Status = "Lỗi đổi tên: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task Generate()
    {
        if (Busy) return;
        if (NumVariants <= 0)
        {
            Status = "Số mã đề phải lớn hơn 0.";
            return;
        }
        Busy = true;
        Status = $"Đang tạo {NumVariants} mã đề…";
        try
        {
            var count = await _state.Server.GenerateVariantsAsync(
                _rootTestId, NumVariants, true, true);
            Changed = true;
            Load();
            // Reports the count returned by the server rather than NumVariants.
            Status = $"✓ Đã tạo thêm {count} mã đề (hoán vị câu & đáp án).";
        }
        catch (Exception ex)
        {
            Status = "Lỗi tạo mã đề: " + ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteVariant(VariantRowVm? r)
    {
        if (r == null || Busy) return;
        // Uses the same submission check as bulk delete, so a test with attempts cannot be removed
        // here either.
        if (_state.Server.TestHasSubmissions(r.TestId))
        {
            Status = "Không thể xóa " + r.Name + ": đã có thí sinh làm bài.";
            return;
        }
        Busy = true;
        try
        {
            await _state.Server.DeleteTestAsync(r.TestId);
            Changed = true;
            Load();
            // r is the row object from before Load, so it still holds the deleted variant's name.
            Status = "Đã xóa " + r.Name + ".";
        }
        catch (Exception ex)
        {
            Status = "Lỗi xóa: " + ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>The dialog header preview picks one of the variant test ids.</summary>
    public TestPreviewDialogViewModel BuildPreview(int testId) =>
        new(_state, _rootTestId, testId);
}
