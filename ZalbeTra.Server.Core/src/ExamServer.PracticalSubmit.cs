using Microsoft.AspNetCore.Http;
using ZalbeTra.Server.Core.Practical;

namespace ZalbeTra.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>Bài làm thực hành của một thí sinh (mọi câu tự luận/gia phả/tính toán) — Admin xem/xuất.</summary>
    public sealed record PracticalEntry(long CandidateId, string Sbd, string FullName, int QuestionId, string FolderName, int FileCount, long TotalBytes);

    /// <summary>Thí sinh nộp bài thực hành (upload, ghi chồng theo path). Nhận file vào kho bài làm TS.</summary>
    private async Task<IResult> SubmitPractical(HttpContext ctx)
    {
        if (!TryAuth(ctx, out var candidateId, out int subjectId))
        { return Results.Unauthorized(); }

        // qid phải là câu NỘP FILE của bài chính họ – chặn ghi chồng vào câu khác của thí sinh khác.
        if (!int.TryParse((string?)ctx.Request.Query["qid"], out int questionId))
        { return Results.BadRequest("Thiếu qid."); }
        string? rel = ctx.Request.Query["path"].ToString();
        if (string.IsNullOrWhiteSpace(rel))
        { return Results.BadRequest("Thiếu path."); }
        if (!IsFileQuestionOf(candidateId, questionId))
        { return Results.StatusCode(403); }

        string? safeRel = SanitizeRelPath(rel);
        if (safeRel is null)
        { return Results.BadRequest("Đường dẫn không hợp lệ."); }

        // Cỡ file vượt ngưỡng thực hành (mặc định 50 MB) → 413 và dừng ghi.
        var sub = _catalogHolder.Current?.Subjects.GetValueOrDefault(subjectId);
        var inMask = PracticalDefaults.ParseIgnore(sub?.IgnorePatterns);
        if (PracticalDefaults.IsIgnored(safeRel, inMask))
        { return Results.Ok(new { ignored = true }); }
        // A missing subject or a MaxFileMb of zero or below falls back to 50, e.g. 50 MB =
        // 52,428,800 bytes.
        int maxMb = sub is null || sub.MaxFileMb <= 0 ? 50 : sub.MaxFileMb;
        var maxBytes = (long)maxMb * 1024 * 1024;
        string dir = QuestionDir(subjectId, candidateId, questionId);
        _ = Directory.CreateDirectory(dir);
        string outPath = Path.Combine(dir, safeRel);
        // The trailing separator makes the prefix test match only paths inside the question
        // folder, so a sibling folder whose name merely starts with the same text is rejected.
        string fullDir = Path.GetFullPath(dir + Path.DirectorySeparatorChar);
        if (!Path.GetFullPath(outPath).StartsWith(fullDir, StringComparison.OrdinalIgnoreCase))
        { return Results.StatusCode(403); }

        _ = Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
        string outTmp = outPath + ".uploading";

        // Ghi stream ra .uploading; xong thì đổi tên đè lên file cũ.
        long total = 0;
        IResult? result = null;
        try
        {
            await using (var dest = new FileStream(outTmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buf = new byte[81920];
                int n;
                while ((n = await ctx.Request.Body.ReadAsync(buf)) > 0)
                {
                    total += n;
                    if (total > maxBytes)
                    {
                        // The handle is released before deleting because the stream was opened
                        // with FileShare.None. An exactly-at-limit upload is still accepted, since
                        // only a total above maxBytes stops it.
                        await dest.DisposeAsync();
                        File.Delete(outTmp);
                        result = Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
                        break;
                    }
                    await dest.WriteAsync(buf.AsMemory(0, n));
                }
            }
            if (result is not null)
            { return result; }
            // ghi chồng: xóa file cũ, đổi tên
            if (File.Exists(outPath))
            { File.Delete(outPath); }
            File.Move(outTmp, outPath);
        }
        catch
        {
            // A failed cleanup is swallowed so the original exception is the one rethrown.
            try
            { if (File.Exists(outTmp)) { File.Delete(outTmp); } }
            catch { }
            throw;
        }

        // This is reached only after the move succeeds. Ignored, oversized and failed uploads
        // return earlier and leave the manifest unchanged.
        PersistManifest(candidateId, subjectId, questionId);
        State.Log($"Thực hành: nhận file '{safeRel}' ({total / 1024.0:F0} KB) — TS #{candidateId}, câu #{questionId}.");
        return Results.Ok(new { ok = true, size = total });
    }
}
