/*
 * Reads worksheet cells from .xlsx files into trimmed string arrays, and writes several report
 * workbooks with ClosedXML. The readers open the workbook, take the named sheet or the first one,
 * and walk its used range cell by cell. ReadGrid drops blank rows, while ReadAllRows keeps them so
 * list positions match sheet rows. ExportTable builds its sheet top to bottom (optional banner,
 * title, header, data rows and optional footer), advancing one row counter. Per-row score-entry
 * columns come from WriteScoreEntry as Excel formulas, so totals recompute when per-question
 * scores are typed in. Every exporter creates the target directory before saving.
 */
using System.Globalization;
using ClosedXML.Excel;
using ZalbeTra.Server.Core.Scoring;

namespace ZalbeTra.Server.Core.Persistence;

/// <summary>Đọc/xuất Excel (ClosedXML).</summary>
public static class ExcelHelper
{
    /// <summary>
    /// Opens the whole workbook just to list its sheet names in workbook order; the workbook is
    /// disposed on return.
    /// </summary>
    public static IReadOnlyList<string> SheetNames(string path)
    {
        using var wb = new XLWorkbook(path);
        return wb.Worksheets.Select(w => w.Name).ToList();
    }

    /// <summary>Đọc mọi dòng của sheet thành mảng chuỗi theo cột (dòng trống bỏ qua).</summary>
    public static List<string[]> ReadGrid(string path, string? sheetName = null, int startRow = 1)
    {
        using var wb = new XLWorkbook(path);
        var ws = sheetName == null ? wb.Worksheets.First() : wb.Worksheet(sheetName);
        // RangeUsed gives null for a sheet with no used cells, and then an empty list is returned.
        var used = ws.RangeUsed();
        if (used == null) return new List<string[]>();
        // Every array is as wide as the last used column and is indexed from column 1, so arr[c -
        // 1] is always Excel column c, even in rows that end earlier.
        var lastRow = used.LastRow().RowNumber();
        var lastCol = used.LastColumn().ColumnNumber();
        var rows = new List<string[]>();
        // Row numbers are 1-based Excel rows; a startRow past lastRow runs no iterations and
        // yields an empty list.
        for (var r = startRow; r <= lastRow; r++)
        {
            var arr = new string[lastCol];
            var any = false;
            for (var c = 1; c <= lastCol; c++)
            {
                var v = ws.Cell(r, c).GetString().Trim();
                arr[c - 1] = v;
                if (v.Length > 0) any = true;
            }
            // A row is dropped only when every cell trims to empty, so after a gap the list index
            // no longer tracks the row number.
            if (any) rows.Add(arr);
        }
        return rows;
    }

    /// <summary>
    /// Đọc <b>toàn bộ</b> dòng của sheet (cả dòng trống) thành mảng chuỗi theo cột.
    /// Cần cho file có các khối được tách nhau bằng dải dòng trống —
    /// <see cref="ReadGrid"/> sẽ bỏ mất dải dòng trống, làm lệch vị trí ô.
    /// </summary>
    public static List<string[]> ReadAllRows(string path, string? sheetName = null)
    {
        using var wb = new XLWorkbook(path);
        var ws = sheetName == null ? wb.Worksheets.First() : wb.Worksheet(sheetName);
        var used = ws.RangeUsed();
        if (used == null) return new List<string[]>();
        var lastRow = used.LastRow().RowNumber();
        var lastCol = used.LastColumn().ColumnNumber();
        var rows = new List<string[]>();
        // Starts at row 1 whatever the used range's first row is, so rows[i] is Excel row i + 1 up
        // to the last used row.
        for (var r = 1; r <= lastRow; r++)
        {
            var arr = new string[lastCol];
            for (var c = 1; c <= lastCol; c++) arr[c - 1] = ws.Cell(r, c).GetString().Trim();
            rows.Add(arr);
        }
        return rows;
    }

    /// <summary>
    /// Xuất bảng (có tiêu đề + header in đậm) ra .xlsx, kèm (tuỳ chọn)
    /// <see cref="ReportBanner"/> thông tin ca thi và các cột nhập điểm.
    /// Khi <paramref name="banner"/> khác null: phần banner được đặt TRƯỚC hàng
    /// tiêu đề, in đậm, cột trái ở nửa trái và cột phải ở nửa phải bảng;
    /// chân bảng (nếu có) đặt sau bảng.
    /// Null → xuất bảng thuần.
    /// </summary>
    public static void ExportTable(string path, string title, IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<string>> rows, ReportBanner? banner = null,
        ScoreEntryExport? entry = null)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Báo cáo");
        var entryHeaders = entry == null
            ? new List<string>()
            : ScoreEntryHeaders(entry);
        // Banner và chân bảng chia hai nửa: nửa trái từ cột 1, nửa phải từ cột half + 1.
        var total = Math.Max(1, headers.Count + entryHeaders.Count);
        // half is total / 2 rounded up. For example, total = 7 gives half = 4, right half starting
        // at column 5 with width 3; total = 1 gives width 0 and dual = false.
        var half = Math.Max(1, (total + 1) / 2);
        var c2 = half + 1;
        var width = total - half;
        var dual = width >= 1;     // chỉ chia hai nửa khi bảng có từ 2 cột

        var r = 1;
        if (banner != null)
        {
            // n is the length of the longer banner list, and each index becomes one sheet row.
            var n = Math.Max(banner.Left.Count, dual ? banner.Right.Count : banner.Right.Count);
            for (var k = 0; k < n; k++)
            {
                if (k < banner.Left.Count)
                {
                    var c = ws.Cell(r, 1);
                    c.Value = banner.Left[k];
                    c.Style.Font.Bold = true;
                    c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    Merge(ws, r, 1, half);
                }
                if (k < banner.Right.Count)
                {
                    // A one-column table has no right half, so right entries are placed in column
                    // 1 and span the full width.
                    var col = dual ? c2 : 1;
                    var span = dual ? width : total;
                    var c = ws.Cell(r, col);
                    c.Value = banner.Right[k];
                    c.Style.Font.Bold = true;
                    c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    Merge(ws, r, col, span);
                }
                r++;
            }
            // Logo: ảnh nhúng ở dòng riêng, cao 44 px, giữ
            // tỉ lệ; thiếu/lỗi ảnh không làm hỏng file xuất.
            if (banner.Logo is { Length: > 0 })
            {
                var lr = r;
                Merge(ws, lr, 1, half);
                ws.Row(lr).Height = 46;
                try
                {
                    using var ms = new MemoryStream(banner.Logo);
                    var pic = ws.AddPicture(ms).MoveTo(ws.Cell(lr, 1));
                    if (pic.OriginalHeight > 0) pic.Scale(44.0 / pic.OriginalHeight, false);
                }
                catch { /* ảnh không đọc được → bỏ qua */ }
                r++;
            }
            r++;   // dòng trống trước tiêu đề
        }
        // A blank or whitespace title writes nothing, and the header row follows directly.
        if (!string.IsNullOrWhiteSpace(title))
        {
            var t = ws.Cell(r, 1);
            t.Value = title;
            t.Style.Font.Bold = true;
            t.Style.Font.FontSize = 14;
            t.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            Merge(ws, r, 1, total);
            r++;
        }
        for (var k = 0; k < total; k++)
        {
            var c = ws.Cell(r, k + 1);
            // Header cells take the table headers first, then the score-entry headers. When both
            // lists are empty, the single column from total = 1 gets an empty header.
            c.Value = k < headers.Count
                ? headers[k]
                : (k - headers.Count < entryHeaders.Count ? entryHeaders[k - headers.Count] : "");
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.LightGray;
        }
        r++;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Values past headers.Count are ignored, and short rows leave trailing cells empty;
            // all values are written as strings.
            for (var k = 0; k < headers.Count && k < row.Count; k++) ws.Cell(r, k + 1).Value = row[k];
            // Score-entry columns start right after the table columns. entry.Rows is matched to
            // rows by index; a missing entry passes null and still gets input cells and formulas.
            if (entry != null)
                WriteScoreEntry(ws, r, headers.Count + 1, entry, i < entry.Rows.Count ? entry.Rows[i] : null);
            r++;
        }

        // The footer block is written only when the banner has footer lines or a note.
        if (banner != null &&
            (banner.FooterLeft is { Count: > 0 } || banner.FooterRight is { Count: > 0 } ||
             !string.IsNullOrEmpty(banner.FooterNote)))
        {
            r++;   // dòng trống trước chân bảng
            if (!string.IsNullOrEmpty(banner.FooterNote))
            {
                var n = ws.Cell(r, 1);
                n.Value = banner.FooterNote;
                n.Style.Font.Italic = true;
                Merge(ws, r, 1, total);
                // Skipping two rows leaves one blank row between the note and the footer lines.
                r += 2;
            }
            var fl = banner.FooterLeft ?? Array.Empty<string>();
            var fr = banner.FooterRight ?? Array.Empty<string>();
            var fn = Math.Max(fl.Count, fr.Count);
            for (var k = 0; k < fn; k++)
            {
                if (k < fl.Count)
                {
                    var c = ws.Cell(r, 1);
                    c.Value = fl[k];
                    c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    // Only the first line in each footer half is bold.
                    if (k == 0) c.Style.Font.Bold = true;
                    Merge(ws, r, 1, half);
                }
                if (k < fr.Count)
                {
                    var col = dual ? c2 : 1;
                    var span = dual ? width : total;
                    var c = ws.Cell(r, col);
                    c.Value = fr[k];
                    c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    if (k == 0) c.Style.Font.Bold = true;
                    Merge(ws, r, col, span);
                }
                r++;
            }
        }
        // Column widths are fitted after all cells, including footer and banner text, are written.
        ws.Columns().AdjustToContents();
        // GetFullPath resolves a bare file name against the current directory; CreateDirectory
        // does nothing when the folder exists.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        wb.SaveAs(path);
    }

    /// <summary>
    /// Decides for the whole sheet whether the "Trừ"/"Điểm cuối" columns exist. Both the header
    /// builder and WriteScoreEntry ask it, so the headers and every row stay aligned.
    /// </summary>
    private static bool HasPenalty(ScoreEntryExport entry) =>
        entry.Rows.Any(x => x != null && x.Penalty > 0);

    /// <summary>
    /// The order here must match the cells WriteScoreEntry writes: machine score, one column per
    /// question, total, scaled score, then optional penalty and final, then optional result.
    /// </summary>
    private static List<string> ScoreEntryHeaders(ScoreEntryExport entry)
    {
        var result = new List<string> { "Máy chấm" };
        result.AddRange(entry.Questions.Select(q => $"{q.Label} (tối đa {Plain(q.MaxScore)})"));
        result.Add("Tổng điểm");
        result.Add(entry.MaxScore > 0 ? $"Điểm (thang {Plain(entry.MaxScore)})" : "Điểm");
        if (HasPenalty(entry))
        {
            result.Add("Trừ");
            result.Add("Điểm cuối");
        }
        if (entry.PassScore > 0) result.Add("Kết quả");
        return result;
    }

    /// <summary>
    /// Rule 1 rounds to the nearest 0.25, rule 2 to the nearest 0.5, and anything else to digit
    /// decimals clamped to 0..5. The added 1E-11 lifts values stored just below a half boundary so
    /// they round up. For example, x = 7.3 with rule 1 gives ROUND(29.2,0)/4 = 7.25, and with rule
    /// 2 gives 15/2 = 7.5.
    /// </summary>
    private static string RoundFormula(string x, int rule, int digit) => rule switch
    {
        1 => $"ROUND(({x}+1E-11)*4,0)/4",
        2 => $"ROUND(({x}+1E-11)*2,0)/2",
        _ => $"ROUND({x}+1E-11,{Math.Clamp(digit, 0, 5)})"
    };

    private static void WriteScoreEntry(IXLWorksheet ws, int r, int c0, ScoreEntryExport entry, ScoreEntryExportRow? row)
    {
        // Uses invariant culture so numbers inside formulas always use "." as the decimal
        // separator, with trailing zeros dropped.
        static string N(double v) => v.ToString("0.############", CultureInfo.InvariantCulture);
        // Gives the relative address of column col on this row, such as "F5", for building
        // formulas.
        string A(int col) => ws.Cell(r, col).Address.ToStringRelative();
        var digits = ZalbeTra.Shared.Exam.ScoreRounding.DisplayDigits(entry.RoundRule, entry.RoundDigit);
        // The display format has as many zero decimals as DisplayDigits returns; for example, 2
        // gives "0.00".
        var format = digits > 0 ? "0." + new string('0', digits) : "0";
        var c = c0;

        var raw = ws.Cell(r, c++);
        // The machine-score cell is filled only when AutoRaw has a value; otherwise it stays blank
        // so the total can detect "no score".
        if (row?.AutoRaw is { } auto) raw.Value = auto;
        var rawStart = c;
        for (var i = 0; i < entry.Questions.Count; i++)
        {
            var input = ws.Cell(r, c);
            // Each question cell is pre-filled with the row's manual score if present, shaded
            // yellow, and limited to a decimal between 0 and that question's maximum.
            if (row != null && i < row.Manual.Count && row.Manual[i] is { } manual)
                input.Value = manual;
            input.Style.Fill.BackgroundColor = XLColor.LightYellow;
            var validation = input.CreateDataValidation();
            validation.Decimal.Between(0, entry.Questions[i].MaxScore);
            validation.ErrorMessage = $"Điểm phải từ 0 đến {N(entry.Questions[i].MaxScore)}.";
            c++;
        }
        // With questions in F..H on row 5, rawRange is "F5:H5". It stays empty when there are no
        // questions, so both formula fragments drop out.
        var rawRange = entry.Questions.Count > 0 ? $"{A(rawStart)}:{A(c - 1)}" : "";
        var rawRangeArg = rawRange.Length > 0 ? "," + rawRange : "";
        // Máy chấm trống và chưa nhập điểm câu nào thì để trống ô tổng.
        var rawRangeBlank = rawRange.Length > 0 ? ",COUNT(" + rawRange + ")=0" : "";
        // Ends up as, for example, IF(AND(E5="",COUNT(F5:H5)=0),"",SUM(E5,F5:H5)). The
        // post-increment puts the total at the current column and moves c past it.
        ws.Cell(r, c++).FormulaA1 =
            $"IF(AND({A(c0)}=\"\"{rawRangeBlank}),\"\",SUM({A(c0)}{rawRangeArg}))";
        var rawMax = row?.RawMax ?? 0;
        // Scales only when both maxima are positive. A total of 15 with RawMax 20 and MaxScore 10
        // gives 15/20*10 = 7.5; otherwise the raw total is used unchanged.
        var scoreExpr = entry.MaxScore > 0 && rawMax > 0
            ? $"{A(c - 1)}/{N(rawMax)}*{N(entry.MaxScore)}"
            : A(c - 1);
        var gross = ws.Cell(r, c++);
        // After c++, A(c - 2) is the total column, so a blank total keeps the scaled score blank.
        gross.FormulaA1 = $"IF({A(c - 2)}=\"\",\"\",{RoundFormula(scoreExpr, entry.RoundRule, entry.RoundDigit)})";
        gross.Style.NumberFormat.Format = format;
        // last tracks the column the pass/fail check reads: the scaled score, or the final score
        // once penalty columns are added.
        var last = A(c - 1);
        if (HasPenalty(entry))
        {
            var p = row?.Penalty ?? 0;
            // The penalty is shown as text, for example "-25%", and is blank when zero.
            ws.Cell(r, c++).Value = p > 0 ? $"-{p}%" : "";
            var fin = ws.Cell(r, c++);
            // A penalty of 100 or more forces 0. A partial penalty re-rounds from the unrounded
            // score; for example, a score of 8 with p = 25 becomes the rounding of 8*0.75 = 6.
            // Zero penalty just references the scaled score.
            var clear = p >= 100 ? "0" : p > 0
                ? RoundFormula("(" + scoreExpr + ")*" + N((100 - p) / 100.0), entry.RoundRule, entry.RoundDigit)
                : last;
            fin.FormulaA1 = $"IF({last}=\"\",\"\",{clear})";
            fin.Style.NumberFormat.Format = format;
            last = A(c - 1);
        }
        // The result column exists only with a positive PassScore. With PassScore 5, a final score
        // of 6 shows "Đạt", and a blank score stays blank.
        if (entry.PassScore > 0)
            ws.Cell(r, c).FormulaA1 =
                $"IF({last}=\"\",\"\",IF({last}>={N(entry.PassScore)},\"Đạt\",\"Không đạt\"))";
    }

    public static void ExportResults(string path, IReadOnlyList<ResultRow> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Kết quả");
        string[] h = { "SBD", "Họ tên", "Môn", "Điểm", "Trạng thái" };
        for (var i = 0; i < h.Length; i++)
        {
            var c = ws.Cell(1, i + 1);
            c.Value = h[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.LightGray;
        }
        var r = 2;
        foreach (var x in rows)
        {
            ws.Cell(r, 1).Value = x.Sbd;
            ws.Cell(r, 2).Value = x.FullName;
            ws.Cell(r, 3).Value = x.SubjectTitle;
            // A missing score is written as an empty string, so the cell stays textually blank.
            if (x.Score is { } s) ws.Cell(r, 4).Value = s;
            else ws.Cell(r, 4).Value = "";
            ws.Cell(r, 5).Value = x.Status;
            r++;
        }
        ws.Columns().AdjustToContents();
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        wb.SaveAs(path);
    }

    /// <summary>
    /// Xuất bố trí thi: mỗi SBD kèm ca thi, phòng, số ghế và mã đề.
    /// </summary>
    public static void ExportSeating(string path, IReadOnlyList<SeatingExportRow> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Bố trí thi");
        string[] h = { "STT", "SBD", "Họ tên", "Môn", "Ca thi", "Phòng", "Ghế", "Mã đề" };
        for (var i = 0; i < h.Length; i++)
        {
            var c = ws.Cell(1, i + 1);
            c.Value = h[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.LightGray;
        }
        var r = 2;
        foreach (var x in rows)
        {
            // r - 1 turns the sheet row into a 1-based sequence number, because data starts on row
            // 2.
            ws.Cell(r, 1).Value = r - 1;
            ws.Cell(r, 2).Value = x.Sbd;
            ws.Cell(r, 3).Value = x.FullName;
            ws.Cell(r, 4).Value = x.Subject;
            ws.Cell(r, 5).Value = x.Slot;
            ws.Cell(r, 6).Value = x.Room;
            ws.Cell(r, 7).Value = x.Seat;
            ws.Cell(r, 8).Value = x.Code;
            r++;
        }
        ws.Columns().AdjustToContents();
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        wb.SaveAs(path);
    }

    /// <summary>
    /// Xuất phân tích đề: sheet "Tham số câu hỏi" (mỗi câu 1 dòng, mỗi phương án
    /// 5 cột tần số/tỉ lệ/r_pb/t/p) và sheet "Tổng hợp đề".
    /// </summary>
    public static void ExportItemAnalysis(string path, ExamAnalysisDto d)
    {
        using var wb = new XLWorkbook();

        var ws = wb.AddWorksheet("Tham số câu hỏi");
        string[] head = { "Câu", "Mã", "Loại", "Số lượng", "Bỏ trống", "Độ khó (P)", "Độ phân biệt (r_pb)", "D (27%)", "α nếu bỏ câu", "Đổi đáp án TB", "Đáp án" };
        string[] sub = { "SL", "%", "TQ", "t-Value", "p-Value" };
        var fixedCols = head.Length;
        var optCols = sub.Length;
        // DefaultIfEmpty makes Max see one null when there are no items, giving 0 option columns
        // instead of throwing on an empty sequence.
        var maxOpt = d.Items.DefaultIfEmpty().Max(i => i?.Options.Count ?? 0);
        var totalCols = fixedCols + maxOpt * optCols;
        // Fixed headers are merged over rows 1–2, while option groups use row 1 for their title
        // and row 2 for the five sub-headers.
        for (var c = 0; c < fixedCols; c++)
        {
            ws.Cell(1, c + 1).Value = head[c];
            ws.Range(1, c + 1, 2, c + 1).Merge();
        }
        for (var o = 0; o < maxOpt; o++)
        {
            // Option o takes five columns starting after the eleven fixed ones; for example,
            // option 0 (A) uses columns 12–16.
            var c0 = fixedCols + 1 + o * optCols;
            ws.Cell(1, c0).Value = $"Phương án {o + 1} ({(char)('A' + o)})";
            ws.Range(1, c0, 1, c0 + optCols - 1).Merge();
            for (var s = 0; s < optCols; s++) ws.Cell(2, c0 + s).Value = sub[s];
        }
        var hdr = ws.Range(1, 1, 2, totalCols);
        hdr.Style.Font.Bold = true;
        hdr.Style.Fill.BackgroundColor = XLColor.LightGray;
        hdr.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        hdr.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        var row = 3;
        foreach (var it in d.Items)
        {
            ws.Cell(row, 1).Value = it.Number;
            ws.Cell(row, 2).Value = it.Code ?? "";
            ws.Cell(row, 3).Value = it.TypeText;
            ws.Cell(row, 4).Value = it.Examinees;
            // Blanks are examinees minus those who answered the item.
            ws.Cell(row, 5).Value = it.Examinees - it.Answered;
            // Difficulty, discrimination and alpha-if-deleted cells stay empty for unscored items.
            if (it.IsScored)
            {
                SetNumber(ws.Cell(row, 6), it.PValue);
                SetNumber(ws.Cell(row, 7), it.PointBiserial);
                SetNumber(ws.Cell(row, 8), it.Discrimination);
                SetNumber(ws.Cell(row, 9), it.AlphaIfDeleted);
            }
            SetNumber(ws.Cell(row, 10), it.AvgChanges, "0.00");
            ws.Cell(row, 11).Value = string.Join(",", it.Options.Where(o => o.IsCorrect).Select(o => o.Label));
            for (var o = 0; o < it.Options.Count; o++)
            {
                var op = it.Options[o];
                var c0 = fixedCols + 1 + o * optCols;
                ws.Cell(row, c0).Value = op.Count;
                SetNumber(ws.Cell(row, c0 + 1), op.Percent, "0.0");
                SetNumber(ws.Cell(row, c0 + 2), op.PointBiserial);
                // t and p go into the option's fourth and fifth columns only when the option has a
                // point-biserial value.
                if (op.PointBiserial is { } rpb && CttStatistics.CorrelationTTest(rpb, it.Examinees) is var (t, p))
                {
                    SetNumber(ws.Cell(row, c0 + 3), t);
                    SetNumber(ws.Cell(row, c0 + 4), p, "0.0000");
                }
            }
            row++;
        }
        // Math.Max keeps the border around the two header rows when there are no items.
        var block = ws.Range(1, 1, Math.Max(2, row - 1), totalCols);
        block.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        block.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        // Keeps the two header rows and the item-number column visible while scrolling.
        ws.SheetView.Freeze(2, 1);
        ws.Columns().AdjustToContents();

        var sum = wb.AddWorksheet("Tổng hợp đề");
        // Format is used only for double values; strings and ints are written as they are.
        var items = new (string Label, object? Value, string Format)[]
        {
            ("Môn thi", d.SubjectTitle, ""),
            ("Số thí sinh đã nộp", d.FinishedCount, "0"),
            ("Số câu", d.QuestionCount, "0"),
            ("Số câu tính độ tin cậy", d.ReliabilityItemCount, "0"),
            ("Cronbach α", d.CronbachAlpha, "0.000"),
            ("KR-20", d.Kr20, "0.000"),
            ("SEM (điểm thô)", d.Sem, "0.000"),
            ("Điểm thô trung bình", d.RawMean, "0.00"),
            ("Độ lệch chuẩn điểm thô", d.RawSd, "0.00"),
            ("Điểm trung bình (quy đổi)", d.AvgScore, "0.00")
        };
        sum.Cell(1, 1).Value = "Chỉ số";
        sum.Cell(1, 2).Value = "Giá trị";
        var sumHdr = sum.Range(1, 1, 1, 2);
        sumHdr.Style.Font.Bold = true;
        sumHdr.Style.Fill.BackgroundColor = XLColor.LightGray;
        for (var i = 0; i < items.Length; i++)
        {
            sum.Cell(i + 2, 1).Value = items[i].Label;
            // A null value, such as a statistic with no value, matches no case, and its cell is
            // left empty.
            switch (items[i].Value)
            {
                case string s: sum.Cell(i + 2, 2).Value = s; break;
                case int n: sum.Cell(i + 2, 2).Value = n; break;
                case double v: SetNumber(sum.Cell(i + 2, 2), v, items[i].Format); break;
            }
        }
        var sumBlock = sum.Range(1, 1, items.Length + 1, 2);
        sumBlock.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        sumBlock.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        sum.Columns().AdjustToContents();

        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        wb.SaveAs(path);
    }

    private static void SetNumber(IXLCell cell, double? value, string format = "0.000")
    {
        // Null, NaN and infinite values leave the cell empty. Stored values are rounded to 4
        // decimals, while the format only controls what is displayed.
        if (value is not { } v || double.IsNaN(v) || double.IsInfinity(v)) return;
        cell.Value = Math.Round(v, 4);
        cell.Style.NumberFormat.Format = format;
    }

    private static void Merge(IXLWorksheet ws, int row, int c1, int span)
    {
        // A span of 1 or less leaves the single cell unmerged; row 3, c1 = 5, span = 3 merges
        // E3:G3.
        if (span > 1) ws.Range(row, c1, row, c1 + span - 1).Merge();
    }

    /// <summary>
    /// Shows at most two decimals in invariant culture for header labels; for example, 10 becomes
    /// "10" and 2.5 becomes "2.5".
    /// </summary>
    private static string Plain(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
