using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Practical;

namespace ZalbeTra.Server.Core;

/// <summary>Phần web của thi thực hành: file bài làm thí sinh gửi lên và mẫu đề thí sinh tải về.</summary>
public sealed partial class ExamServer
{
    /// <summary>Gốc dữ liệu của thi thực hành.</summary>
    private string PracticalRoot => Path.Combine(Path.GetDirectoryName(DbPath)
        ?? AppContext.BaseDirectory, "practical");

    /// <summary>
    /// Files are laid out as practical/&lt;subject&gt;/&lt;candidate&gt;/q&lt;question&gt;.
    /// PracticalRoot sits beside the database file and falls back to the application base
    /// directory.
    /// </summary>
    private string QuestionDir(int subjectId, long candidateId, int questionId) =>
        Path.Combine(PracticalRoot, subjectId.ToString(), candidateId.ToString(),
            "q" + questionId.ToString());

    private void MapPracticalEndpoints(IEndpointRouteBuilder app)
    {
        app.MapGet("/practical/config", PracticalSettings);

        // Tải một file mẫu đề của câu thực hành theo chỉ số.
        app.MapGet("/practical/template", (HttpContext ctx) =>
        {
            // The candidate comes from authentication, not from the query, so each candidate can
            // only reach their own questions.
            if (!TryAuth(ctx, out var candidateId, out _))
                return Results.Unauthorized();
            if (!int.TryParse(ctx.Request.Query["qid"], out var questionId)
                || !int.TryParse(ctx.Request.Query["i"], out var index))
                return Results.BadRequest("Thiếu qid hoặc i.");
            // Chỉ ĐÚNG câu thực hành đã cấp cho thí sinh này mới được kéo file về —
            // mọi câu thường khác đều trả 403.
            if (!IsFileQuestionOf(candidateId, questionId))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            var catalog = _catalogHolder.Current;
            if (catalog == null || !catalog.CandidatesById.TryGetValue(candidateId, out var candidate)
                || !catalog.Questions.TryGetValue(questionId, out var question))
                return Results.NotFound();
            var templates = TemplateSource.ListFor(catalog, candidate, question);
            // A negative or out-of-range index returns 404.
            if (index < 0 || index >= templates.Count) return Results.NotFound();
            // The file is served from AssetRoot, but the browser receives the template's display
            // Name, not the asset name.
            var path = Path.GetFullPath(Path.Combine(AssetRoot, templates[index].AssetName));
            return Results.File(path, "application/octet-stream", templates[index].Name);
        });

        // File thí sinh vừa nộp (ghi theo luồng, giới hạn cỡ, bỏ qua mẫu loại trừ).
        app.MapPost("/practical/file", (Func<HttpContext, Task<IResult>>)SubmitPractical);

        app.MapDelete("/practical/file", (HttpContext ctx) =>
        {
            if (!TryAuth(ctx, out var candidateId, out var subjectId))
                return Results.Unauthorized();
            if (!int.TryParse(ctx.Request.Query["qid"], out var questionId))
                return Results.BadRequest("Thiếu qid.");
            if (!IsFileQuestionOf(candidateId, questionId))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            var relPath = SanitizeRelPath(ctx.Request.Query["path"]);
            if (relPath == null) return Results.BadRequest("Đường dẫn không hợp lệ.");
            var file = Path.Combine(QuestionDir(subjectId, candidateId, questionId), relPath);
            // A missing file or a failed delete is ignored. The manifest is still rewritten, and
            // the response is ok.
            try { if (File.Exists(file)) File.Delete(file); } catch { }
            PersistManifest(candidateId, subjectId, questionId);
            return Results.Ok(new { ok = true });
        });
    }
}
