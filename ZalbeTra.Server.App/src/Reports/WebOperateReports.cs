using ZalbeTra.Server.App.ViewModels;
using ZalbeTra.Server.Core.Operate;

namespace ZalbeTra.Server.App.Reports;

/// <summary>
/// Server handler for operate-screen report requests: table reports, answer sheets and subject
/// statistics, each returned as one HTML document built by the existing report view models.
/// </summary>
public static class WebOperateReports
{
    public static OperateReportResult Build(AppState state, OperateReportRequest req)
    {
        // Checked before any view model is built. Callers of Compile bypass this check.
        if (!LicenseGate.CanExportReport) // licence tier without report printing/export.
            return new OperateReportResult(false, "Gói bản quyền hiện tại không có in và xuất báo cáo.", "");
        return Compile(state, req);
    }

    public static OperateReportResult Compile(
        AppState state, OperateReportRequest req)
        => req.Kind switch {
            "score-sheet"      => Table(state, req, new ScoreSheetSpec()),
            "candidate-list"   => Table(state, req, new CandidateListSpec()),

            "answer-sheet"     => AnswerSheet(state, req),

            "stats"            => new OperateReportResult(true, "OK", new SubjectStatsViewModel(state, req.SubjectId).Compile()),

            _                  => new OperateReportResult(false, "Loại báo cáo không hợp lệ.", ""),
        };

    static OperateReportResult AnswerSheet(AppState state, OperateReportRequest req)
    {
        var model = new AnswerSheetViewModel(state, req.SubjectId, req.CandidateIds);
        // No submitted candidates is reported as a failure instead of an empty document.
        return model.CandidateCount == 0
            ? new OperateReportResult(false, "Chưa có thí sinh nào đã nộp bài trong danh sách này.", "")
            : new OperateReportResult(true, "OK", model.CompileSaved());
    }

    static OperateReportResult Table(AppState state, OperateReportRequest req, TableReportSpec spec)
    {
        var model = new ReportDesignerViewModel(state, req.SubjectId, spec);
        // When a room is given, keep only that room's rows.
        if (req.RoomName is { } room)
        {
            // Rows with no RoomName are dropped as well. The match is exact and case-sensitive.
            model.Data.Rows.RemoveAll(r => !r.TryGetValue("RoomName", out var v) || v != room);
            model.SetPrintGroup(1);
        }
        // Checked after filtering, so a room with no candidates returns the error message instead
        // of a blank report.
        return model.Data.Rows.Count == 0
            ? new OperateReportResult(false, "Chưa có thí sinh nào để in.", "")
            : new OperateReportResult(true, "OK", model.CompileSaved());
    }
}
