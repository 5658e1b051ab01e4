/*
 * Defines two table reports built from one subject's candidates: a room-by-slot attendance list
 * and a score sheet. CandidateTableSpec does the shared work. BuildData reads the dashboard
 * snapshot, keeps the subject's candidates sorted by SBD, and fills the exam, subject, print-date
 * and headcount variables. Each subclass supplies a column catalog, a default layout and a Row
 * method that turns a candidate into field-to-text pairs. Definition builds a default layout by
 * looking up the named fields in the subclass's catalog.
 */
using System.Globalization;
using ZalbeTra.Server.Core.Dashboard;

namespace ZalbeTra.Server.App.Reports;

/// <summary>Phần chung của hai báo cáo bảng lấy từ danh sách thí sinh một môn.</summary>
public abstract class CandidateTableSpec : TableReportSpec
{
    /// <summary>Đầu trang mặc định: đơn vị bên trái, quốc hiệu bên phải, rồi tên báo cáo và môn.</summary>
    protected string DefaultHeader(string title) =>
        "<table style=\"width:100%\"><tr><td style=\"text-align:center;width:45%\">{ORG_PARENT}<br/><b>{ORG_NAME}</b></td>"
        + "<td style=\"text-align:center\"><b>{QUOC_HIEU}</b><br/><u>{QUOC_HIEU_2}</u></td></tr></table>"
        + "<h2 style=\"text-align:center;margin:12px 0 2px\">" + title + "</h2>"
        + "<div style=\"text-align:center\">Môn: <b>{MON}</b></div><div style=\"text-align:center\">{NHOM_LABEL}</div>";

    /// <summary>
    /// Placeholders offered by both reports, each with a display label. BuildData and SampleData
    /// set KY_THI, MON, NGAY and SISO themselves.
    /// </summary>
    public override IReadOnlyList<ReportVar> Variables { get; } = new[]
    {
        new ReportVar("ORG_NAME", "Tên đơn vị"), new ReportVar("ORG_PARENT", "Đơn vị cấp trên"),
        new ReportVar("ORG_ADDRESS", "Địa chỉ"), new ReportVar("ORG_LOGO", "Logo"),
        new ReportVar("KY_THI", "Kỳ thi"), new ReportVar("MON", "Môn thi"), new ReportVar("NGAY", "Ngày in"),
        new ReportVar("NHOM", "Phòng / ca"), new ReportVar("NHOM_LABEL", "Dòng phòng thi"), new ReportVar("SISO", "Sĩ số"),
    };

    /// <summary>
    /// Every field passed must exist in Catalog. Each column copies its catalog header and
    /// alignment and leaves Width at 0.
    /// </summary>
    protected ReportDefinition Definition(string title, string footer, string? groupBy, params string[] fields) => new()
    {
        HeaderHtml = DefaultHeader(title),
        FooterHtml = footer,
        Table = new TableDef
        {
            GroupBy = groupBy,
            Columns = fields.Select(f => Find(f)!).Select(c => new ReportColumn { Field = c.Field, Header = c.Header, Align = c.Align }).ToList(),
        },
    };

    public override TableReportData BuildData(AppState state, int subjectId, DateTime now)
    {
        var data = new TableReportData();
        // An unknown subject id gives an empty MON and a pass score of 0, and a pass score of 0
        // leaves every Result cell blank.
        var subject = state.Server.Subject(subjectId);
        data.Vars["KY_THI"] = state.ExamName;
        data.Vars["MON"] = subject?.Title ?? "";
        data.Vars["NGAY"] = now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        // SBD values are compared as ordinal text: "002" comes before "010", but "10" would come
        // before "9" if the numbers were not zero-padded.
        var rows = state.Snapshot().Candidates.Where(c => c.SubjectId == subjectId)
            .OrderBy(c => c.Sbd, StringComparer.Ordinal).ToList();
        foreach (var c in rows) data.Rows.Add(Row(c, subject?.PassScore ?? 0));
        // The headcount is the number of rows for this subject after filtering, not the whole
        // exam.
        data.Vars["SISO"] = rows.Count.ToString();
        return data;
    }

    /// <summary>
    /// Fixed decimals, with digits clamped to 0–4. For example, 7.5 with 2 digits gives "7.50", and
    /// null gives an empty cell.
    /// </summary>
    protected static string Score(double? v, int digits) =>
        v is { } s ? s.ToString("F" + Math.Clamp(digits, 0, 4), CultureInfo.InvariantCulture) : "";

    protected abstract Dictionary<string, string> Row(DashboardCandidate c, double passScore);

    /// <summary>
    /// Three fictitious candidates with SBD 001 to 003, rows built against a pass score of 5.
    /// </summary>
    public override TableReportData SampleData()
    {
        var data = new TableReportData();
        data.Vars["KY_THI"] = "Kỳ thi mẫu";
        data.Vars["MON"] = "Toán";
        data.Vars["NGAY"] = DateTime.Now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        string[] names = { "Nguyễn Văn An", "Trần Thị Bình", "Lê Minh Châu" };
        for (int i = 0; i < names.Length; i++)
        {
            var c = new DashboardCandidate(i + 1, $"{i + 1:000}", names[i], 1, "Toán", "Finished", 10, 10, false,
                7 + i, 1, "P101", 0, 1, "Ca 1", (i + 1).ToString(), "Đề 01", $"HS{i + 1:000}", true, "123456",
                "01/01/2010", i % 2 == 0 ? "Nam" : "Nữ", 40, 2, 0, 7 + i);
            data.Rows.Add(Row(c, 5));
        }
        data.Vars["SISO"] = names.Length.ToString();
        return data;
    }
}

/// <summary>Danh sách dự thi: theo phòng × ca, mỗi phòng một trang (dán cửa phòng).</summary>
public sealed class CandidateListSpec : CandidateTableSpec
{
    public override string Key => "candidate-list";
    public override string Title => "Danh sách dự thi";

    public override IReadOnlyList<ReportColumnDef> Catalog { get; } = new[]
    {
        new ReportColumnDef("Sbd", "SBD", "center"), new ReportColumnDef("FullName", "Họ và tên", "left"),
        new ReportColumnDef("Code", "Mã HS", "center"), new ReportColumnDef("Birthday", "Ngày sinh", "center"),
        new ReportColumnDef("Gender", "Giới tính", "center"), new ReportColumnDef("RoomName", "Phòng", "center"),
        new ReportColumnDef("SlotName", "Ca", "center"), new ReportColumnDef("SeatNo", "Chỗ ngồi", "center"),
        new ReportColumnDef("TestName", "Mã đề", "center"), new ReportColumnDef("Password", "Mật khẩu", "center"),
        new ReportColumnDef("Signature", "Ký tên", "left"),
    };

    /// <summary>
    /// Grouped by room and slot. The footer shows the headcount, and the default columns end with a
    /// blank signature column.
    /// </summary>
    public override ReportDefinition DefaultDefinition() =>
        Definition("DANH SÁCH THÍ SINH DỰ THI", "<p>Sĩ số: <b>{SISO}</b></p>", TableReportCompiler.GroupByRoomSlot,
            "Sbd", "FullName", "Birthday", "Gender", "SeatNo", "Signature");

    /// <summary>
    /// Signature is always empty, leaving the cell blank for a handwritten signature.
    /// </summary>
    protected override Dictionary<string, string> Row(DashboardCandidate c, double passScore) => new()
    {
        ["Sbd"] = c.Sbd, ["FullName"] = c.FullName, ["Code"] = c.Code ?? "", ["Birthday"] = c.Birthday,
        ["Gender"] = c.Gender, ["RoomName"] = c.RoomName, ["SlotName"] = c.SlotName, ["SeatNo"] = c.SeatNo,
        ["TestName"] = c.TestName, ["Password"] = c.Password, ["Signature"] = "",
    };
}

/// <summary>Bảng điểm: điểm, trừ điểm vi phạm, kết quả đạt / không đạt.</summary>
public sealed class ScoreSheetSpec : CandidateTableSpec
{
    public override string Key => "score-sheet";
    public override string Title => "Bảng điểm";

    public override IReadOnlyList<ReportColumnDef> Catalog { get; } = new[]
    {
        new ReportColumnDef("Sbd", "SBD", "center"), new ReportColumnDef("FullName", "Họ và tên", "left"),
        new ReportColumnDef("Code", "Mã HS", "center"), new ReportColumnDef("Birthday", "Ngày sinh", "center"),
        new ReportColumnDef("RoomName", "Phòng", "center"), new ReportColumnDef("SlotName", "Ca", "center"),
        new ReportColumnDef("TestName", "Mã đề", "center"), new ReportColumnDef("Answered", "Số câu đã làm", "center"),
        new ReportColumnDef("RawScore", "Điểm bài", "right"), new ReportColumnDef("Penalty", "Trừ điểm", "center"),
        new ReportColumnDef("Score", "Điểm", "right"), new ReportColumnDef("Result", "Kết quả", "center"),
        new ReportColumnDef("Status", "Trạng thái", "center"), new ReportColumnDef("Note", "Ghi chú", "left"),
    };

    /// <summary>
    /// No grouping. The footer shows the headcount and the print date.
    /// </summary>
    public override ReportDefinition DefaultDefinition() =>
        Definition("BẢNG ĐIỂM", "<p>Sĩ số: <b>{SISO}</b> · Ngày in: {NGAY}</p>", null,
            "Sbd", "FullName", "Birthday", "RoomName", "TestName", "Score", "Result", "Note");

    protected override Dictionary<string, string> Row(DashboardCandidate c, double passScore)
    {
        // When there is no final score, the raw score is used for the Score and Result columns.
        var final = c.FinalScore ?? c.Score;
        return new()
        {
            ["Sbd"] = c.Sbd, ["FullName"] = c.FullName, ["Code"] = c.Code ?? "", ["Birthday"] = c.Birthday,
            ["RoomName"] = c.RoomName, ["SlotName"] = c.SlotName, ["TestName"] = c.TestName,
            ["Answered"] = $"{c.AnsweredCount}/{c.QuestionCount}",
            ["RawScore"] = Score(c.Score, c.ScoreDigits),
            ["Penalty"] = c.Penalty > 0 ? $"−{Math.Min(c.Penalty, 100)}%" : "",
            ["Score"] = Score(final, c.ScoreDigits),
            ["Result"] = final is { } f && passScore > 0 ? (f >= passScore ? "Đạt" : "Không đạt") : "",
            ["Status"] = c.Status switch
            {
                "Finished" => "Đã nộp", "Testing" => "Đang thi", "Suspension" => "Đình chỉ",
                "Absent" => "Vắng", "NotLogin" => "Chưa thi", _ => c.Status,
            },
            ["Note"] = "",
        };
    }
}
