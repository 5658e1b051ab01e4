/*
 * Builds the report pages for one subject as strings for report consumers: subject statistics,
 * answer sheets, entry cards, test and item analysis, and a per-student analysis. Statistics,
 * answer sheets and the student analysis hand their data to report compilers. Entry cards and item
 * analysis assemble HTML here with a StringBuilder and HTML-encode every text value. Data comes
 * from the AppState snapshot or from the server's analysis builders, and organisation settings
 * come from ReportStore. Only the item analysis supports Excel export; the other IReportSource
 * implementations throw NotSupportedException from ExportExcel.
 */
using System.Globalization;
using System.Net;
using System.Text;
using ZalbeTra.Server.App.Reports;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Thống kê một môn (số liệu, phân bố điểm, theo phòng).</summary>
public sealed class SubjectStatsViewModel : ViewModelBase, IReportSource
{
    private readonly AppState _state;
    private readonly int _subjectId;

    public SubjectStatsViewModel(AppState state, int subjectId) { _state = state; _subjectId = subjectId; }

    public string Title => "Thống kê môn";
    public bool Landscape => false;
    public bool CanExportExcel => false;
    /// <summary>
    /// Compiles on every call with the current organisation settings and the current time, so the
    /// printed date is the moment of compilation.
    /// </summary>
    public string Compile() => SubjectStatsReport.Compile(_state, _subjectId, ReportStore.LoadOrg(), DateTime.Now);
    /// <summary>
    /// Runs synchronously on the caller's thread, and the returned task is already completed.
    /// </summary>
    public Task<string> CompileAsync() => Task.FromResult(Compile());
    public void ExportExcel(string path) => throw new NotSupportedException();
}

/// <summary>Phiếu trả lời của các thí sinh ĐÃ NỘP trong danh sách (rỗng = cả môn), mỗi người một tờ.</summary>
public sealed class AnswerSheetViewModel : ViewModelBase, IReportSource
{
    private readonly AnswerSheetData _data = new();

    public AnswerSheetViewModel(AppState state, int subjectId, IReadOnlyList<long> candidateIds)
    {
        // An empty id list means the whole subject: every candidate of subjectId in the current
        // snapshot.
        var ids = candidateIds.Count > 0 ? candidateIds
            : state.Snapshot().Candidates.Where(c => c.SubjectId == subjectId).Select(c => c.Id).ToList();
        foreach (var id in ids)
            if (state.Server.AnswerSheet(id) is { Status: "Finished" } sheet) _data.Candidates.Add(sheet);
        // An ordinal sort by Sbd gives one sheet per candidate in a culture-independent order.
        _data.Candidates.Sort((a, b) => string.CompareOrdinal(a.Sbd, b.Sbd));
        _data.Vars["MON"] = state.Server.Subject(subjectId)?.Title ?? "";
        // The data is captured once at construction, so later submissions appear only in a new
        // view model. The date uses the invariant culture so its slashes stay fixed.
        _data.Vars["NGAY"] = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    }

    public int CandidateCount => _data.Candidates.Count;
    public string Title => "Phiếu trả lời";
    /// <summary>
    /// Reads the definition on every access, so orientation follows whatever definition is saved at
    /// that moment.
    /// </summary>
    public bool Landscape => Definition.PageSize == "A4-landscape";
    public bool CanExportExcel => false;
    /// <summary>
    /// A saved definition under AnswerSheetReport.Key wins; otherwise the built-in default is used.
    /// </summary>
    private static ReportDefinition Definition => ReportStore.LoadDefinition(AnswerSheetReport.Key) ?? AnswerSheetReport.DefaultDefinition();
    public string CompileSaved() => AnswerSheetReport.Compile(Definition, _data, ReportStore.LoadOrg());
    public Task<string> CompileAsync() => Task.FromResult(CompileSaved());
    public void ExportExcel(string path) => throw new NotSupportedException();
}

/// <summary>Thẻ dự thi: tài khoản (SBD), mật khẩu, phòng / ca và địa chỉ máy chủ; nhiều thẻ một trang.</summary>
public sealed class EntryCardViewModel : ViewModelBase, IReportSource
{
    private readonly AppState _state;
    private readonly int _subjectId;

    public EntryCardViewModel(AppState state, int subjectId) { _state = state; _subjectId = subjectId; }

    public string Title => "Thẻ dự thi";
    public bool Landscape => false;
    public bool CanExportExcel => false;
    public void ExportExcel(string path) => throw new NotSupportedException();

    public Task<string> CompileAsync()
    {
        var org = ReportStore.LoadOrg();
        var subject = _state.Server.Subject(_subjectId)?.Title ?? "";
        // Cards are ordered by room name (culture-aware) and then Sbd (ordinal), so the cards of
        // one room print together.
        var rows = _state.Snapshot().Candidates.Where(c => c.SubjectId == _subjectId)
            .OrderBy(c => c.RoomName, StringComparer.CurrentCulture).ThenBy(c => c.Sbd, StringComparer.Ordinal);
        // Every value written into the markup goes through E, which turns null into an empty
        // string before encoding.
        static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        var sb = new StringBuilder(16 * 1024);
        // Lays out two cards per row on A4; page-break-inside:avoid keeps a card from splitting
        // across pages.
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><style>@page{size:A4;margin:10mm}")
          .Append("html,body{margin:0;font:12px/1.45 'Segoe UI',Arial,sans-serif;color:#1F2937}")
          .Append(".grid{display:grid;grid-template-columns:1fr 1fr;gap:6mm}.card{border:1px dashed #555;padding:8px 10px;page-break-inside:avoid}")
          .Append(".org{text-align:center;font-weight:600}.t{text-align:center;font-size:14px;font-weight:700;margin:4px 0}.k{color:#555}")
          .Append(".acc{font:600 15px Consolas,monospace}</style></head><body><div class=\"grid\">");
        foreach (var c in rows)
        {
            // An empty organisation name falls back to the exam name. Each card prints the
            // candidate's stored password as plain text, along with the server address from
            // HubAddress.
            sb.Append("<div class=\"card\"><div class=\"org\">").Append(E(org.Name.Length > 0 ? org.Name : _state.ExamName)).Append("</div>")
              .Append("<div class=\"t\">THẺ DỰ THI · ").Append(E(subject)).Append("</div>")
              .Append("<div><span class=\"k\">Họ tên:</span> <b>").Append(E(c.FullName)).Append("</b></div>")
              .Append("<div><span class=\"k\">Ngày sinh:</span> ").Append(E(c.Birthday)).Append(" · <span class=\"k\">Phòng:</span> ").Append(E(c.RoomName))
              .Append(" · <span class=\"k\">Ca:</span> ").Append(E(c.SlotName)).Append(" · <span class=\"k\">Chỗ:</span> ").Append(E(c.SeatNo)).Append("</div>")
              .Append("<div><span class=\"k\">Tài khoản (SBD):</span> <span class=\"acc\">").Append(E(c.Sbd)).Append("</span></div>")
              .Append("<div><span class=\"k\">Mật khẩu:</span> <span class=\"acc\">").Append(E(c.Password)).Append("</span></div>")
              .Append("<div class=\"k\">Máy chủ: ").Append(E(_state.HubAddress)).Append("</div></div>");
        }
        sb.Append("</div></body></html>");
        return Task.FromResult(sb.ToString());
    }
}

/// <summary>Phân tích đề và câu hỏi (độ khó, độ phân biệt, phương án, độ tin cậy).</summary>
public sealed class AnalysisViewModel : ViewModelBase, IReportSource
{
    private readonly AppState _state;
    private readonly int _subjectId;

    public AnalysisViewModel(AppState state, int subjectId) { _state = state; _subjectId = subjectId; }

    public string Title => "Phân tích đề và câu hỏi";
    public bool Landscape => true;
    public bool CanExportExcel => true;

    public void ExportExcel(string path)
    {
        // Blocks the calling thread until the analysis is built, because ExportExcel is
        // synchronous.
        var d = _state.Server.BuildExamAnalysisAsync(_subjectId).GetAwaiter().GetResult();
        if (d == null) throw new InvalidOperationException("Chưa có dữ liệu phân tích.");
        ExcelHelper.ExportItemAnalysis(path, d);
    }

    public async Task<string> CompileAsync()
    {
        var d = await _state.Server.BuildExamAnalysisAsync(_subjectId);
        static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        // Formats a nullable number with the invariant culture, or prints a dash when there is no
        // value; for example, 0.456 with the default format gives 0.46.
        static string N(double? v, string f = "0.00") => v is { } x ? x.ToString(f, CultureInfo.InvariantCulture) : "—";
        var sb = new StringBuilder(16 * 1024);
        sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><style>@page{size:A4 landscape;margin:12mm}")
          .Append("html,body{margin:0;font:12px/1.45 'Segoe UI',Arial,sans-serif;color:#1F2937}table{border-collapse:collapse;width:100%}")
          .Append("td,th{border:1px solid #bbb;padding:3px 6px;text-align:center}th{background:#f0f2f5}.ok{color:#2E7D32;font-weight:700}")
          .Append("</style></head><body><h2>PHÂN TÍCH ĐỀ VÀ CÂU HỎI · ").Append(E(_state.Server.Subject(_subjectId)?.Title)).Append("</h2>");
        // The heading is written before this check so that the empty-data page still names the
        // subject.
        if (d == null || d.FinishedCount == 0)
            return sb.Append("<p>Chưa có thí sinh nộp bài.</p></body></html>").ToString();
        sb.Append("<p>Số bài: <b>").Append(d.FinishedCount).Append("</b> · Số câu: <b>").Append(d.QuestionCount)
          .Append("</b> · Cronbach α: <b>").Append(N(d.CronbachAlpha)).Append("</b> · KR-20: <b>").Append(N(d.Kr20))
          .Append("</b> · SEM: <b>").Append(N(d.Sem)).Append("</b></p>");
        sb.Append("<table><thead><tr><th>Câu</th><th>Mã</th><th>Loại</th><th>Số bài</th><th>Bỏ trống</th><th>Độ khó p</th><th>r<sub>pb</sub></th><th>Độ phân biệt D</th><th>Phương án (số lượng · %)</th></tr></thead><tbody>");
        foreach (var it in d.Items)
        {
            // The blank count is Examinees minus Answered; for example, 40 examinees with 37
            // answers gives 3. Unscored items show dashes for difficulty, point-biserial and
            // discrimination.
            sb.Append("<tr><td>").Append(it.Number).Append("</td><td>").Append(E(it.Code)).Append("</td><td>").Append(E(it.TypeText))
              .Append("</td><td>").Append(it.Examinees).Append("</td><td>").Append(it.Examinees - it.Answered).Append("</td><td>")
              .Append(it.IsScored ? N(it.PValue) : "—").Append("</td><td>").Append(it.IsScored ? N(it.PointBiserial) : "—").Append("</td><td>")
              .Append(it.IsScored ? N(it.Discrimination) : "—").Append("</td><td style=\"text-align:left\">");
            // The correct option gets class ok (green, bold). Percent uses the 0.# format, so
            // 33.333 prints as 33.3.
            foreach (var op in it.Options)
                sb.Append("<span class=\"").Append(op.IsCorrect ? "ok" : "").Append("\">").Append(E(op.Label)).Append(": ")
                  .Append(op.Count).Append(" · ").Append(N(op.Percent, "0.#")).Append("%</span>&nbsp;&nbsp; ");
            sb.Append("</td></tr>");
        }
        return sb.Append("</tbody></table></body></html>").ToString();
    }
}

/// <summary>Phân tích thí sinh theo từng phần (mạnh / yếu).</summary>
public sealed class StudentAnalysisViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly int _subjectId;
    /// <summary>
    /// Loaded once at construction. CompileAsync reuses this value, so ReloadOrg must be called to
    /// pick up later changes.
    /// </summary>
    private OrgConfig _org = ReportStore.LoadOrg();

    public StudentAnalysisViewModel(AppState state, int subjectId) { _state = state; _subjectId = subjectId; }

    public void ReloadOrg() => _org = ReportStore.LoadOrg();

    public async Task<string> CompileAsync()
    {
        var d = await _state.Server.BuildStudentAnalysisAsync(_subjectId);
        // A null analysis yields a small placeholder page rather than an error.
        return d == null
            ? "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body style=\"font:14px 'Segoe UI',Arial;padding:20px\">Chưa có dữ liệu phân tích.</body></html>"
            : StudentAnalysisReport.Compile(d, _org, DateTime.Now);
    }
}
