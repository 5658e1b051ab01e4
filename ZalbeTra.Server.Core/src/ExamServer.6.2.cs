/*
 * Imports a sealed offline submission file and applies teacher suspensions to candidates. The
 * import reads the file and its unkeyed manifest, then checks the candidate, the expected owner
 * and the subject. It derives a key from the manifest's candidate, subject and attempt to unpack
 * the payload, then checks the attempt and status. The status is checked again under
 * State.FinalizeGate before ApplyOfflineLocked grades the work. Every refusal returns an
 * OfflineImportResult with false, a message and zeroed numbers, and carries the candidate's SBD
 * and name once the candidate is known. Suspension sets the penalty and status, grades the current
 * work when the subject resolves, queues a persistence update, then notifies the client and
 * subject views.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Dapper;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DWord = DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Scoring;
using ZalbeTra.Shared.Offline;

namespace ZalbeTra.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>Import a sealed offline submission file for a candidate and grade it.</summary>
    public async Task<OfflineImportResult> ImportOfflineSubmissionAsync(string path, long? expectedCandidateId = null)
    {
        // Without the catalog no candidate can be looked up, and without the export keys no key
        // can be derived, so the import stops here.
        if (_catalog == null || _exportKeys == null)
        {
            return new OfflineImportResult(false, "Chưa mở kỳ thi.", "", "", "", 0, 0, 0, 0, 0);
        }

        byte[] array;
        OfflineManifest manifest;
        CandidateRecord val;
        OfflinePayload payload;
        SubjectRecord subjectRecord;
        int attempt;
        try
        {
            array = await File.ReadAllBytesAsync(path);
        }
        catch (Exception ex)
        {
            return new OfflineImportResult(false, "Không đọc được file: " + ex.Message, "", "", "", 0, 0, 0, 0, 0);
        }

        try
        {
            // The manifest is read before any key exists because its candidate, subject and
            // attempt are the inputs to DeriveKey below.
            manifest = OfflineSubmissionCodec.ReadManifest(array);
        }
        catch (Exception ex2)
        {
            return new OfflineImportResult(false, "File nộp không hợp lệ: " + ex2.Message, "", "", "", 0, 0, 0, 0, 0);
        }

        if (!_catalog.CandidatesById.TryGetValue(manifest.CandidateId, out val))
        {
            return new OfflineImportResult(false, "Không tìm thấy thí sinh (mã nội bộ " + manifest.CandidateId + ") trong kỳ thi này.", "", "", "", 0, 0, 0, 0, 0);
        }

        // When a caller manages one candidate, a valid file belonging to someone else is refused,
        // and the result names the file's real owner.
        if (expectedCandidateId.HasValue)
        {
            long expected = expectedCandidateId.Value;
            if (expected != val.Id)
            {
                return new OfflineImportResult(false, "File này là bài của thí sinh khác (" + val.Sbd + " — " + val.FullName + "), không phải của người đang quản lý.", val.Sbd, val.FullName, "", 0, 0, 0, 0, 0);
            }
        }

        if (val.SubjectId != manifest.SubjectId)
        {
            return new OfflineImportResult(false, "File nộp không khớp môn của thí sinh.", val.Sbd, val.FullName, "", 0, 0, 0, 0, 0);
        }

        try
        {
            // The key depends on the candidate, subject and attempt, so a file sealed for attempt
            // 2 cannot unpack with the attempt 1 key. Any exception from deriving or unpacking
            // becomes one failure result.
            byte[] key = _exportKeys.DeriveKey(manifest.CandidateId, manifest.SubjectId, manifest.Attempt);
            payload = OfflineSubmissionCodec.Unpack(array, key, out _);
        }
        catch (Exception ex3)
        {
            return new OfflineImportResult(false, "Giải mã thất bại — file không thuộc máy chủ/kỳ thi này hoặc đã bị sửa (" + ex3.Message + ").", val.Sbd, val.FullName, "", 0, 0, 0, 0, 0);
        }

        subjectRecord = _catalog.SubjectFor(val);
        if (subjectRecord == null)
        {
            return new OfflineImportResult(false, "Không tìm thấy môn của thí sinh.", val.Sbd, val.FullName, "", 0, 0, 0, 0, 0);
        }

        // A manifest for attempt 1 while the candidate is on attempt 2 is refused, so a file from
        // before a reset is not graded into the new attempt.
        attempt = State.CurrentAttempt(val.Id);
        if (manifest.Attempt != attempt)
        {
            return new OfflineImportResult(false, "File thuộc lần làm bài thứ " + manifest.Attempt + ", hiện thí sinh đang ở lần " + attempt + " — không nhập.", val.Sbd, val.FullName, "", 0, 0, 0, 0, 0);
        }

        // These status checks outside the lock only give early, specific messages. The deciding
        // check is repeated inside FinalizeGate.
        if (string.Equals(val.Status, "Suspension", StringComparison.Ordinal))
        {
            return new OfflineImportResult(false, "Thí sinh đang bị đình chỉ — gỡ đình chỉ trước nếu muốn nhập bài.", val.Sbd, val.FullName, "", 0, 0, 0, 0, 0);
        }

        if (string.Equals(val.Status, "Finished", StringComparison.Ordinal))
        {
            return new OfflineImportResult(false, "Thí sinh đã được chốt/nộp bài — không nhập lại (tránh chấm đè). Nếu cần chấm lại, dùng \"Xóa bài & làm lại\" trước.", val.Sbd, val.FullName, "", 0, 0, 0, 0, 0);
        }

        lock (State.FinalizeGate)
        {
            // The record is read again inside the gate because another path may have finished the
            // candidate between the checks above and taking the lock. If the entry is gone, the
            // earlier record is used.
            CandidateRecord current = _catalog.CandidatesById.GetValueOrDefault(val.Id) ?? val;
            string status = current.Status;
            bool x;
            if (!string.Equals(status, "Finished", StringComparison.Ordinal))
            {
                x = string.Equals(status, "Suspension", StringComparison.Ordinal);
            }
            else
            {
                x = true;
            }

            if (x)
            {
                return new OfflineImportResult(false, "Thí sinh vừa được chốt bởi đường khác (tự nộp / đã nhập file này) — không chấm đè.", current.Sbd, current.FullName, "", 0, 0, 0, 0, 0);
            }

            // Grading runs while the gate is held, so no other holder of FinalizeGate can finish
            // this candidate between the status check and the apply.
            return ApplyOfflineLocked(current, subjectRecord, payload, attempt);
        }
    }

    /// <summary>Apply a teacher Suspension, push it, grade current RAM work, and notify.</summary>
    public async Task SuspendCandidateAsync(long candidateId, string reason)
    {
        // For an unknown candidate, or with no exam open, the client still receives the Suspended
        // command, but no record or persistence changes.
        if (_catalog == null || !_catalog.CandidatesById.TryGetValue(candidateId, out var row))
        {
            await SendCandidateCommandAsync(candidateId, "Suspended", reason);
            return;
        }

        // A suspension always costs 100% of the score. The reason is replaced only when it is
        // non-blank, so an earlier reason survives an empty one.
        row.Penalty = 100;
        if (!string.IsNullOrWhiteSpace(reason))
        {
            row.PenaltyReason = reason.Trim();
        }

        row.Status = "Suspension";
        SubjectRecord s2 = _catalog.SubjectFor(row);
        if (s2 != null)
        {
            (double raw, double maxRaw) = GradeCurrent(row);
            row.RawScore = raw;
            row.RawMax = maxRaw;
            row.Percent = ScoreFormula.Percent(raw, maxRaw);
            row.Score = ScoreFormula.Converted(raw, maxRaw, s2);
            // An existing finish time is kept, and only an unfinished candidate gets the current
            // UTC time.
            if (!row.FinishedUtc.HasValue)
            {
                row.FinishedUtc = DateTime.UtcNow;
            }

            _queue?.TryEnqueue(new Persistence.CandidatePenaltyUpdated(candidateId, 100, row.PenaltyReason, "Suspension", true, row.Score, raw, maxRaw, row.Percent, row.FinishedUtc));
        }
        else
        {
            // If no subject resolves, only the penalty and status are persisted, and the score
            // fields are null.
            _queue?.TryEnqueue(new Persistence.CandidatePenaltyUpdated(candidateId, 100, row.PenaltyReason, "Suspension", false, null, null, null, null, null));
        }

        // The command is sent only after the record and queue are updated.
        await SendCandidateCommandAsync(candidateId, "Suspended", reason);
        await NotifyMySubjectsChangedAsync(candidateId);
        State.Log("Đình chỉ thi " + row.Sbd + " — trừ 100% điểm. " + reason);
    }
}

/// <summary>One subject's test library for the assignment tree.</summary>
public sealed record SubjectTestSummary(int TestId, string Name, int Count, double MaxScore, int VariantCount,
    IReadOnlyList<string> Briefs);

/// <summary>
/// Describes one variant of a test; IsRoot marks the base test among its variants.
/// </summary>
public sealed record TestVariantInfo(int TestId, string Name, int Count, bool IsRoot);

/// <summary>
/// Score defaults to 0 when a preview answer carries no score.
/// </summary>
public sealed record PreviewAnswer(string Html, bool IsCorrect, double Score = 0);
