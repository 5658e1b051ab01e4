/*
 * Builds the subject operations page in code. The constructor calls BuildLayout, and this part
 * supplies the panels and item controls for the filter chips, switch and exit requests and
 * candidate rows, plus the handlers for the page and bulk buttons. Each handler reads the view
 * model from DataContext and the owner window from the visual tree, and returns quietly when
 * either is missing. Item controls find their data through the clicked control's DataContext at
 * click time, so one template serves every item. Bulk actions act on the view model's current
 * selection; the destructive ones go through ConfirmThen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZalbeTra.Server.App.Reports;
using ZalbeTra.Server.App.ViewModels;
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.App.Views;

/// <summary>Phần còn lại của trang điều hành: hàm dựng, mẫu hàng / chip / yêu cầu và các nút bấm.</summary>
public partial class SubjectOperateView
{
    public SubjectOperateView() => BuildLayout();

    /// <summary>
    /// Null until DataContext holds a SubjectOperateViewModel, so handlers that fire early do
    /// nothing.
    /// </summary>
    private SubjectOperateViewModel? Vm => DataContext as SubjectOperateViewModel;
    /// <summary>
    /// Null when the control is not attached to a window; dialogs need it as their owner.
    /// </summary>
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    // ----- Mẫu cho các danh sách -----

    private static Panel BuildSlotChipsPanel() => new WrapPanel();
    /// <summary>
    /// Wrap panels let chips and request cards flow onto further lines when there are many.
    /// </summary>
    private static Panel BuildRoomChipsPanel() => new WrapPanel();
    private static Panel BuildSwitchRequestsPanel() => new WrapPanel();
    private static Panel BuildExitRequestsPanel() => new WrapPanel();

    /// <summary>
    /// Slot and room chips share one template and differ only in which toggle they call.
    /// </summary>
    private Control BuildSlotChip() => Chip((vm, chip) => vm.ToggleSlot(chip));
    private Control BuildRoomChip() => Chip((vm, chip) => vm.ToggleRoom(chip));

    /// <summary>
    /// The label and the "active" style class come from bindings to FilterChip. On click the chip
    /// is taken from the button's DataContext, so a template reused for another item toggles the
    /// item it now shows.
    /// </summary>
    private Button Chip(Action<SubjectOperateViewModel, FilterChip> toggle)
    {
        var b = new Button { Margin = new Thickness(0, 0, 6, 4) };
        b.Classes.Add("statchip");
        b.Bind(ContentControl.ContentProperty, new Binding(nameof(FilterChip.Label)));
        b.BindClass("active", new Binding(nameof(FilterChip.IsActive)), null!);
        b.Click += (s, _) => { if (Vm is { } vm && (s as Control)?.DataContext is FilterChip chip) toggle(vm, chip); };
        return b;
    }

    /// <summary>
    /// The text reads as "Sbd FullName: FromMachine → ToMachine", for example "012 &lt;name&gt;: M3
    /// → M7".
    /// </summary>
    private Control BuildSwitchRequest()
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0} {1}: {2} → {3}",
            Bindings = { new Binding("Sbd"), new Binding("FullName"), new Binding("FromMachine"), new Binding("ToMachine") },
        });
        var ok = new Button { Content = "Duyệt" };
        // Approve and reject both act on the request Id; approve is awaited, while reject is a
        // synchronous call.
        ok.Click += async (s, _) => { if (Vm is { } vm && (s as Control)?.DataContext is ExamSwitchRequest r) await vm.ApproveSwitchAsync(r.Id); };
        var no = new Button { Content = "Từ chối" };
        no.Click += (s, _) => { if (Vm is { } vm && (s as Control)?.DataContext is ExamSwitchRequest r) vm.RejectSwitch(r.Id); };
        return RequestItem(text, ok, no);
    }

    /// <summary>
    /// Exit requests get only an approve button and no reject.
    /// </summary>
    private Control BuildExitRequest()
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0} {1}",
            Bindings = { new Binding("Sbd"), new Binding("FullName") },
        });
        var ok = new Button { Content = "Duyệt" };
        ok.Click += async (s, _) => { if (Vm is { } vm && (s as Control)?.DataContext is ExamExitRequest r) await vm.ApproveExitAsync(r.Id); };
        return RequestItem(text, ok);
    }

    /// <summary>
    /// The parts are placed side by side in the order given, inside a rounded card that uses the
    /// "Surface" brush.
    /// </summary>
    private static Border RequestItem(params Control[] parts)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var p in parts) row.Children.Add(p);
        return new Border
        {
            Child = row, Padding = new Thickness(8, 4), Margin = new Thickness(0, 0, 8, 6),
            CornerRadius = new CornerRadius(8), Background = Res<IBrush>("Surface"),
        };
    }

    /// <summary>Một hàng thí sinh; các cột khớp với hàng tiêu đề của BuildRosterCard.</summary>
    private Control BuildCandidateRow()
    {
        // Nine columns, filled by index 0 to 8 in the Cell calls below. All are fixed-pixel except
        // the star-sized name column and the two toggled ones.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(32, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(80, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        // The room and slot columns, indexes 3 and 4, come from ToggledColumn with the named
        // flags.
        grid.ColumnDefinitions.Add(ToggledColumn("ShowRoomColumn", grid));
        grid.ColumnDefinitions.Add(ToggledColumn("ShowSlotColumn", grid));
        grid.ColumnDefinitions.Add(new ColumnDefinition(70, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(110, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(90, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(150, GridUnitType.Pixel));

        var check = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // The two-way binding writes IsSelected. A CheckBox toggles before raising Click, so the
        // Click handler below sees the new value when it tells the view model to recount.
        check.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        check.Click += OnRowChecked;
        Cell(grid, 0, check);

        Cell(grid, 1, Text("Sbd", bold: true));
        var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(Text("FullName"));
        var sub = Text("IdentitySub");
        sub.Classes.Add("muted");
        sub.FontSize = 11;
        // The second name line appears only when HasIdentitySub is true.
        sub.Bind(Visual.IsVisibleProperty, new Binding("HasIdentitySub"));
        name.Children.Add(sub);
        Cell(grid, 2, name);
        Cell(grid, 3, Text("RoomName"));
        Cell(grid, 4, Text("SlotName"));
        Cell(grid, 5, Text("TestName"));

        var status = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var st = Text("StatusText", bold: true);
        st.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
        status.Children.Add(st);
        var progress = new TextBlock { FontSize = 11 };
        progress.Classes.Add("muted");
        // Three values joined by spaces: OnlineText, Progress and Warn.
        progress.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0} {1} {2}",
            Bindings = { new Binding("OnlineText"), new Binding("Progress"), new Binding("Warn") },
        });
        status.Children.Add(progress);
        Cell(grid, 6, status);

        var score = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        score.Children.Add(Text("ScoreText", bold: true));
        var pen = Text("PenaltyLine");
        pen.FontSize = 11;
        pen.Foreground = Res<IBrush>("DangerBrush");
        // The red penalty line under the score appears only when HasPenalty is true.
        pen.Bind(Visual.IsVisibleProperty, new Binding("HasPenalty"));
        score.Children.Add(pen);
        Cell(grid, 7, score);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        var detail = new Button { Content = "Bài làm" };
        detail.Classes.Add("link");
        // Both link buttons resolve their row from their own DataContext in the handlers.
        detail.Click += OnRowDetail;
        var edit = new Button { Content = "Sửa" };
        edit.Classes.Add("link");
        edit.Click += OnEditCandidate;
        actions.Children.Add(detail);
        actions.Children.Add(edit);
        Cell(grid, 8, actions);
        return grid;
    }

    private static TextBlock Text(string path, bool bold = false)
    {
        // Ellipsis trimming keeps long text from overflowing the fixed-width columns.
        var t = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        if (bold) t.FontWeight = FontWeight.SemiBold;
        t.Bind(TextBlock.TextProperty, new Binding(path));
        return t;
    }

    private static void Cell(Grid grid, int column, Control c)
    {
        Grid.SetColumn(c, column);
        grid.Children.Add(c);
    }

    // ----- Hàng và chọn -----

    private void OnRowChecked(object? sender, RoutedEventArgs e) => Vm?.SelectionChanged();

    /// <summary>
    /// An unchecked or indeterminate header box counts as false and clears the selection.
    /// </summary>
    private void OnHeaderCheck(object? sender, RoutedEventArgs e) => Vm?.SelectAll((sender as CheckBox)?.IsChecked == true);

    private async void OnRowDetail(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner || (sender as Control)?.DataContext is not CandidateRowViewModel row) return;
        await new ReportViewerDialog(new CandidatePaperSource(vm.State, row.Id)).ShowDialog(owner);
    }

    private async void OnEditCandidate(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner || (sender as Control)?.DataContext is not CandidateRowViewModel row) return;
        // A CandidateDialogViewModel given a row id edits that candidate; the page refreshes after
        // the dialog closes, however it was closed.
        await new CandidateDialog { DataContext = new CandidateDialogViewModel(vm.State, vm.SubjectId, row.Id) }.ShowDialog(owner);
        vm.Refresh();
    }

    // ----- Nút đầu trang -----

    private async void OnAddCandidate(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner) return;
        // The picker returns an action key; null from a cancel, or an unknown key, matches no case
        // and nothing happens.
        switch (await ActionPickerDialog.AddCandidate().ShowDialog<string?>(owner))
        {
            case "manual":
                await new CandidateDialog { DataContext = new CandidateDialogViewModel(vm.State, vm.SubjectId) }.ShowDialog(owner);
                vm.Refresh();
                break;
            case "library":
                var students = await vm.State.Library.StudentsAsync(null);
                // Multiple plus Toggle selection lets each click add or remove a student without
                // holding modifier keys.
                var list = new ListBox
                {
                    SelectionMode = SelectionMode.Multiple | SelectionMode.Toggle, Height = 320,
                    ItemsSource = students,
                };
                list.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ZalbeTra.Server.Core.Library.LibStudent>(
                    (s, _) => new TextBlock { Text = s == null ? "" : $"{s.Code} · {s.FullName} · {s.Group}" });
                // The list is embedded in a confirm dialog. A cancel, or confirming with nothing
                // selected, returns from the whole handler.
                if (await ConfirmDialog.Build("Chọn từ thư viện", "Chọn học sinh để thêm vào môn này.", "Thêm", "Hủy", false, list)
                        .ShowDialog<bool?>(owner) != true || list.SelectedItems is not { Count: > 0 } picked) return;
                var added = await vm.AddFromLibraryAsync(picked.Cast<ZalbeTra.Server.Core.Library.LibStudent>().ToList());
                // The notice reports how many candidates the view model inserted, updated and
                // skipped.
                await ConfirmDialog.NotifyAsync(owner, "Thêm thí sinh", $"Đã thêm {added.Inserted}, cập nhật {added.Updated}, bỏ qua {added.Skipped}.", "OK");
                break;
            case "excel":
                var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Chọn tệp Excel thí sinh (cột A: SBD, cột B: họ tên)",
                    FileTypeFilter = new[] { new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } },
                });
                // A cancelled picker, or a file without a local path, exits silently.
                if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
                try
                {
                    // Read errors are caught below and shown with the "Không đọc được tệp" prefix;
                    // on success the counts, including renumbered SBDs, are reported.
                    var r = await vm.ImportExcelAsync(path);
                    await ConfirmDialog.NotifyAsync(owner, "Import Excel", $"Đã thêm {r.Inserted}, cập nhật {r.Updated}, đánh lại SBD {r.Renumbered}, bỏ qua {r.Skipped}.", "OK");
                }
                catch (Exception ex) { await ConfirmDialog.NotifyAsync(owner, "Import Excel", "Không đọc được tệp: " + ex.Message, "OK"); }
                break;
        }
    }

    private async void OnDistribute(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner) return;
        // Distribution replaces existing room and slot assignments, so it runs only after explicit
        // confirmation.
        if (!await ConfirmDialog.AskAsync(owner, "Xếp lịch",
                "Chia đều mọi thí sinh của môn (theo SBD) vào các ô Phòng × Ca đã xếp cho môn. Phòng / ca đang gán sẽ bị thay.", "Xếp")) return;
        var n = await vm.DistributeAsync();
        await ConfirmDialog.NotifyAsync(owner, "Xếp lịch", $"Đã xếp {n} thí sinh.", "OK");
    }

    private async void OnReports(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner) return;
        var state = vm.State;
        var id = vm.SubjectId;
        // Most report keys open the shared ReportViewerDialog with a different source; the rest
        // open their own dialogs.
        switch (await ActionPickerDialog.Reports().ShowDialog<string?>(owner))
        {
            case "entry-card": await Show(owner, new EntryCardViewModel(state, id)); break;
            case "candidate-list": await Show(owner, new ReportDesignerViewModel(state, id, new CandidateListSpec())); break;
            case "score-sheet": await Show(owner, new ReportDesignerViewModel(state, id, new ScoreSheetSpec())); break;
            // Answer sheets use the current selection, the same path as the bulk-bar button.
            case "answer-sheet": await AnswerSheets(owner, vm, vm.SelectedIds); break;
            case "stats": await Show(owner, new SubjectStatsViewModel(state, id)); break;
            case "analysis": await Show(owner, new AnalysisViewModel(state, id)); break;
            case "student-analysis":
                await new StudentAnalysisDialog { DataContext = new StudentAnalysisViewModel(state, id) }.ShowDialog(owner);
                break;
            case "candidate-paper":
                // Only finished candidates are passed as preselected. For example, selected {1, 2,
                // 3} and finished {2, 3, 5} give [2, 3], while the dialog also receives the full
                // finished set.
                var selected = vm.SelectedIds.Where(i => vm.FinishedIds.Contains(i)).ToList();
                await new CandidatePaperExportDialog { DataContext = new CandidatePaperExportViewModel(state, id, vm.FinishedIds, selected) }.ShowDialog(owner);
                break;
            case "practical":
                // The practical export is license-gated like report printing; a refusal ends the
                // handler.
                if (!await LicenseGate.RequireExportReportAsync(owner)) return;
                // The suggested ZIP name is the subject title, or "mon" when the subject is not
                // found, plus a suffix, passed through SafeName.
                var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    SuggestedFileName = ExamServer.SafeName((state.Server.Subject(id)?.Title ?? "mon") + "_bai_thuc_hanh.zip"), DefaultExtension = "zip",
                    FileTypeChoices = new[] { new FilePickerFileType("ZIP") { Patterns = new[] { "*.zip" } } },
                });
                if (file?.TryGetLocalPath() is not { } path) return;
                // The returned tuple gives the candidate, submitted-file and essay counts shown in
                // the notice.
                var (candidates, files, essays) = await state.Server.ExportPracticalAsync(id, path);
                await ConfirmDialog.NotifyAsync(owner, "Xuất bài thực hành/tự luận", $"{candidates} thí sinh · {files} tệp nộp · {essays} bài tự luận.", "OK");
                break;
            case "manual-score":
                await new ManualScoreDialog { DataContext = new ManualScoreDialogViewModel(state, id) }.ShowDialog(owner);
                // Manual scores change the roster, so the page refreshes after the dialog closes.
                vm.Refresh();
                break;
        }
    }

    private static Task Show(Window owner, IReportSource source) => new ReportViewerDialog(source).ShowDialog(owner);

    private static async Task AnswerSheets(Window owner, SubjectOperateViewModel vm, IReadOnlyList<long> ids)
    {
        var model = new AnswerSheetViewModel(vm.State, vm.SubjectId, ids);
        // With no submitted candidates among the ids, a notice is shown instead of an empty
        // report.
        if (model.CandidateCount == 0)
            await ConfirmDialog.NotifyAsync(owner, "Phiếu trả lời", "Chưa có thí sinh nào đã nộp bài trong danh sách này.", "OK");
        else await Show(owner, model);
    }

    // ----- Thanh thao tác hàng loạt -----

    private async void OnAnswerSheets(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm && Owner is { } owner) await AnswerSheets(owner, vm, vm.SelectedIds);
    }

    /// <summary>Hộp chọn một mục; trả null khi hủy.</summary>
    private static async Task<T?> PickAsync<T>(Window owner, string title, IReadOnlyList<T> items, Func<T, string> label) where T : class
    {
        // The combo shows labels only and preselects the first item when there is one; the
        // selected index maps back to items.
        var box = new ComboBox { ItemsSource = items.Select(label).ToList(), SelectedIndex = items.Count > 0 ? 0 : -1, HorizontalAlignment = HorizontalAlignment.Stretch };
        if (await ConfirmDialog.Build(title, "Áp dụng cho các thí sinh đã chọn.", "Gán", "Hủy", false, box).ShowDialog<bool?>(owner) != true) return null;
        // A cancel, or an empty list with index -1, yields null and the caller does nothing.
        return box.SelectedIndex >= 0 ? items[box.SelectedIndex] : null;
    }

    private async void OnAssignRoom(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner) return;
        // The pattern also rejects a room option whose Id is null, so picking it assigns nothing.
        if (await PickAsync(owner, "Gán phòng", vm.RoomOptions(), r => r.Name) is { Id: { } roomId }) await vm.AssignRoomAsync(roomId);
    }

    private async void OnAssignSlot(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner) return;
        if (await PickAsync(owner, "Gán ca", vm.SlotOptions(), s => s.Name) is { } slot) await vm.AssignSlotAsync(slot.Id);
    }

    private async void OnAssignTest(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner) return;
        if (await PickAsync(owner, "Gán đề", vm.TestOptions(), t => t.Name) is { } test) await vm.AssignTestAsync(test.Id);
    }

    private async void OnAdjustTime(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner) return;
        var text = await TextPromptDialog.AskAsync(owner, "± Thời gian", "Số phút cộng thêm (số âm để bớt):", "5");
        // The input is trimmed and parsed. " -10 " gives -10, which removes ten minutes, while
        // zero, blank or non-numeric input does nothing.
        if (int.TryParse(text?.Trim(), out var minutes) && minutes != 0) await vm.AddTimeAsync(minutes);
    }

    private async void OnSetPassword(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner) return;
        // The array order matters: the combo's selected index picks the mode from the same array.
        var modes = new[] { ("Mật khẩu chung", PasswordMode.Fixed), ("Bằng mã học sinh", PasswordMode.Code),
            ("Bằng ngày sinh", PasswordMode.Birthday), ("Ngẫu nhiên 6 số", PasswordMode.Random) };
        var box = new ComboBox { ItemsSource = modes.Select(m => m.Item1).ToList(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var value = new TextBox { Watermark = "Mật khẩu chung" };
        var panel = new StackPanel { Spacing = 8, Children = { box, value } };
        if (await ConfirmDialog.Build("Mật khẩu", "Đặt mật khẩu cho các thí sinh đã chọn (ghi đè).", "Đặt", "Hủy", false, panel)
                .ShowDialog<bool?>(owner) != true || box.SelectedIndex < 0) return;
        // The text box value is passed for every mode, as an empty string when it is null.
        await vm.SetPasswordAsync(modes[box.SelectedIndex].Item2, value.Text ?? "", 6);
    }

    private async void OnBulkMessage(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } owner) return;
        var text = await TextPromptDialog.AskAsync(owner, "Nhắn tin", "Nội dung gửi tới các thí sinh đã chọn:");
        // Blank or whitespace-only text is not sent; other text is trimmed first.
        if (!string.IsNullOrWhiteSpace(text)) await vm.MessageAsync(text.Trim());
    }

    /// <summary>
    /// Adds the selected count to the message, shows it in danger style, and runs the action only
    /// when the user confirms.
    /// </summary>
    private async Task ConfirmThen(string title, string message, string ok, Func<SubjectOperateViewModel, Task> action)
    {
        if (Vm is not { } vm || Owner is not { } owner) return;
        if (await ConfirmDialog.AskAsync(owner, title, $"{message}\n\nÁp dụng cho {vm.SelectedCount} thí sinh đã chọn.", ok, danger: true)) await action(vm);
    }

    private async void OnBulkCollect(object? sender, RoutedEventArgs e) =>
        await ConfirmThen("Thu bài", "Thu bài và chấm điểm ngay.", "Thu bài", vm => vm.CollectSelectedAsync());

    private async void OnBulkReLogin(object? sender, RoutedEventArgs e) =>
        await ConfirmThen("Cho vào lại", "Cho phép đăng nhập lại (trên máy khác).", "Cho vào lại", vm => vm.ReLoginSelectedAsync());

    /// <summary>
    /// PenaltyAsync receives the percentage and the label; 25 here and 50 in the next handler.
    /// </summary>
    private async void OnBulkWarn25(object? sender, RoutedEventArgs e) =>
        await ConfirmThen("Khiển trách", "Trừ 25% điểm bài thi.", "Trừ 25%", vm => vm.PenaltyAsync(25, "Khiển trách"));

    private async void OnBulkWarn50(object? sender, RoutedEventArgs e) =>
        await ConfirmThen("Cảnh cáo", "Trừ 50% điểm bài thi.", "Trừ 50%", vm => vm.PenaltyAsync(50, "Cảnh cáo"));

    private async void OnBulkStopNoMark(object? sender, RoutedEventArgs e) =>
        await ConfirmThen("Dừng thi", "Dừng thi, không trừ điểm.", "Dừng", vm => vm.StopNoPenaltyAsync());

    private async void OnBulkSuspend(object? sender, RoutedEventArgs e) =>
        await ConfirmThen("Đình chỉ", "Đình chỉ thi (−100% điểm).", "Đình chỉ", vm => vm.SuspendAsync());

    /// <summary>
    /// Deletes the selected candidates together with their papers for this subject, after
    /// confirmation.
    /// </summary>
    private async void OnDeleteSelected(object? sender, RoutedEventArgs e) =>
        await ConfirmThen("Xóa thí sinh", "Xóa thí sinh và bài làm khỏi môn này.", "Xóa", vm => vm.DeleteSelectedAsync());
}
