/*
 * Reads the first worksheet of a workbook into a grid of trimmed text and offers its first row as
 * column choices. A column is guessed for each field from header keywords. Room and slot value
 * maps are rebuilt whenever the header row count or their column changes. BuildRows turns the data
 * rows into import rows, and ImportAsync passes them to the caller's import function and keeps the
 * result.
 */
using System.Collections.ObjectModel;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>
/// Nhập học sinh/thí sinh từ tệp Excel: đọc trang tính đầu, chọn dòng tiêu đề và cột cho từng trường,
/// gán giá trị cột phòng/ca cho phòng/ca của kỳ thi, rồi giao danh sách cho hàm nhập của bên gọi.
/// </summary>
public sealed partial class ExcelImportDialogViewModel : ObservableObject
{
    private readonly Func<IReadOnlyList<ImportStudentRow>, Task<ImportResult>> _import;
    /// <summary>
    /// Each entry is one used row of trimmed formatted cell text. Rows may differ in length.
    /// </summary>
    private readonly List<string[]> _grid = [];

    public string Title { get; }
    public string FileName { get; }
    public ObservableCollection<ColumnOption> Columns { get; } = [];
    [ObservableProperty] private int _headerRows = 1;
    [ObservableProperty] private ColumnOption? _codeColumn;
    [ObservableProperty] private ColumnOption? _nameColumn;
    [ObservableProperty] private ColumnOption? _groupColumn;
    [ObservableProperty] private ColumnOption? _birthdayColumn;
    [ObservableProperty] private ColumnOption? _genderColumn;
    [ObservableProperty] private ColumnOption? _sbdColumn;
    [ObservableProperty] private ColumnOption? _passwordColumn;
    /// <summary>Có cột SBD/mật khẩu (nhập thí sinh vào môn) hay chỉ học sinh (thư viện).</summary>
    public bool ForCandidates { get; }
    public ImportAssignColumn? Room { get; }
    public ImportAssignColumn? Slot { get; }
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;
    public ImportResult? Result { get; private set; }

    public ExcelImportDialogViewModel(string path, string title, Func<IReadOnlyList<ImportStudentRow>, Task<ImportResult>> import,
        IReadOnlyList<AssignTarget>? rooms, IReadOnlyList<AssignTarget>? slots, bool forCandidates)
    {
        Title = title; FileName = Path.GetFileName(path); _import = import; ForCandidates = forCandidates;
        using (var wb = new XLWorkbook(path))
        {
            var ws = wb.Worksheets.First();
            // RangeUsed returns null for an empty sheet, which leaves the grid empty and only the
            // "none" column to choose from.
            var used = ws.RangeUsed();
            if (used is not null)
                foreach (var row in used.Rows())
                    _grid.Add(row.Cells().Select(c => c.GetFormattedString().Trim()).ToArray());
        }
        // The column labels always come from the first grid row, whatever HeaderRows is set to.
        var header = _grid.FirstOrDefault() ?? [];
        // Index -1 marks "no column". Cell returns an empty string for it.
        Columns.Add(new ColumnOption { Index = -1, Display = "(không có)" });
        for (var i = 0; i < header.Length; i++)
            Columns.Add(new ColumnOption { Index = i, Display = $"Cột {i + 1}: {header[i]}" });
        // The first column, from left to right, whose header contains any key in any case wins.
        // For example, "Họ và tên" matches "họ" for the name field. With no match, the result is
        // "none".
        ColumnOption Guess(params string[] keys) =>
            Columns.Skip(1).FirstOrDefault(c => keys.Any(k => header[c.Index].Contains(k, StringComparison.OrdinalIgnoreCase))) ?? Columns[0];
        // The backing fields are set directly, so no change handlers run during construction.
        _codeColumn = Guess("mã", "ma hs", "code");
        _nameColumn = Guess("họ", "tên", "name");
        _groupColumn = Guess("lớp", "nhóm", "class");
        _birthdayColumn = Guess("ngày sinh", "sinh", "birth");
        _genderColumn = Guess("giới", "gender");
        _sbdColumn = Guess("sbd", "số báo danh");
        _passwordColumn = Guess("mật khẩu", "password");
        if (rooms is not null) { Room = new ImportAssignColumn("Phòng", rooms, Columns) { Column = Guess("phòng", "room") }; Room.RebuildMaps(_grid, HeaderRows); }
        if (slots is not null) { Slot = new ImportAssignColumn("Ca", slots, Columns) { Column = Guess("ca", "slot") }; Slot.RebuildMaps(_grid, HeaderRows); }
        // These handlers are attached after the initial build, so the maps are rebuilt only when
        // the user picks a different column.
        if (Room is not null) Room.ColumnPicked += () => Room.RebuildMaps(_grid, HeaderRows);
        if (Slot is not null) Slot.ColumnPicked += () => Slot.RebuildMaps(_grid, HeaderRows);
        // Math.Max keeps the count at zero or above: 31 rows with 1 header row shows 30, and 0
        // rows shows 0.
        Status = $"{Math.Max(0, _grid.Count - HeaderRows)} dòng dữ liệu.";
    }

    /// <summary>
    /// Room and slot maps depend on which rows are data, so they are rebuilt with the new header
    /// count.
    /// </summary>
    partial void OnHeaderRowsChanged(int value)
    {
        Room?.RebuildMaps(_grid, value); Slot?.RebuildMaps(_grid, value);
        Status = $"{Math.Max(0, _grid.Count - value)} dòng dữ liệu.";
    }

    /// <summary>
    /// A row shorter than the chosen column index yields an empty string instead of throwing.
    /// </summary>
    private static string Cell(string[] row, ColumnOption? c) => c is { Index: >= 0 } && c.Index < row.Length ? row[c.Index].Trim() : "";

    /// <summary>Các dòng sẽ nhập (bỏ dòng không có mã, hoặc không có SBD khi nhập thí sinh).</summary>
    public IReadOnlyList<ImportStudentRow> BuildRows() =>
        _grid.Skip(Math.Max(0, HeaderRows)).Select(r =>
        {
            var sbd = Cell(r, SbdColumn);
            var code = Cell(r, CodeColumn);
            // With no code value, the SBD is used as the code, so a row with SBD "012" and an
            // empty code gets code "012".
            if (code.Length == 0) code = sbd;
            // Empty cells become null for the optional fields.
            string? Opt(ColumnOption? c) => Cell(r, c) is { Length: > 0 } v ? v : null;
            // SBD and password are sent only for candidate imports. Rows still without a code are
            // dropped by the filter that follows.
            return new ImportStudentRow(code, Cell(r, NameColumn), Cell(r, GroupColumn), Opt(BirthdayColumn), Opt(GenderColumn),
                Room?.Resolve(r), Slot?.Resolve(r), ForCandidates ? Opt(SbdColumn) : null, ForCandidates ? Opt(PasswordColumn) : null);
        }).Where(r => r.Code.Length > 0).ToList();

    public async Task<bool> ImportAsync()
    {
        // The busy flag rejects a second call while an import is running.
        if (Busy) return false;
        var rows = BuildRows();
        // With no rows, the import function is never called and the status explains why.
        if (rows.Count == 0) { Status = "Không có dòng nào có mã: kiểm tra cột mã và số dòng tiêu đề."; return false; }
        Busy = true;
        try
        {
            // Result stays set after success so the caller can read the counts once the dialog
            // closes.
            Result = await _import(rows);
            Status = $"Đã nhập {Result.Inserted} mới, cập nhật {Result.Updated}, bỏ qua {Result.Skipped}.";
            return true;
        }
        catch (Exception ex) { Status = "Lỗi nhập: " + ex.Message; return false; }
        finally { Busy = false; }
    }
}
