/*
 * Imports and grades offline answer files, and suspends candidates with a full penalty.
 * ImportStdFileAsync reads the file, parses its manifest, and checks candidate, subject, attempt
 * and status. It then unpacks the payload with a key derived from the manifest and hands off to
 * ApplyOfflineLocked while holding State.FinalizeGate. Every refusal comes back as an unsuccessful
 * OfflineImportResult instead of an exception, and it carries the candidate's Sbd and name once
 * they are known. SuspendCandidateAsync writes penalty, status and score onto the in-memory
 * candidate, queues a CandidatePenaltyUpdated record, then notifies the candidate and logs.
 */
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Scoring;
using ZalbeTra.Shared.Offline;

namespace ZalbeTra.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>
    /// Nhập và chấm một file bài làm offline (.std).
    /// </summary>
    /// <param name="expectedCandidateId">Nếu có: chỉ chấp file của đúng thí sinh này — dùng khi quản trị nhập theo từng thí sinh.</param>
    public async Task<OfflineImportResult> ImportStdFileAsync(string path, long? expectedCandidateId = null)
    {
        OfflineManifest secMeta = default;
        // Without a loaded catalog and export keys nothing can be matched or unpacked, so the
        // import is refused before the file is touched.
        if (_catalog is null || _exportKeys is null) return new OfflineImportResult(false, "Chưa mở kỳ thi.", "", "", "", 0, 0, 0, 0, 0);
        byte[] data;
        try { data = await File.ReadAllBytesAsync(path); } catch (Exception ex) { return new OfflineImportResult(false, "Không đọc được file: " + ex.Message, "", "", "", 0, 0, 0, 0, 0); }
        OfflineManifest mf;
        // Only the manifest is read at this point, because its candidate, subject and attempt are
        // needed to look up the candidate and derive the key.
        try { mf = OfflineSubmissionCodec.ReadManifest(data); } catch (Exception ex) { return new OfflineImportResult(false, "File nộp không hợp lệ: " + ex.Message, "", "", "", 0, 0, 0, 0, 0); }
        if (!_catalog.CandidatesById.TryGetValue(mf.CandidateId, out var cand))
            return new OfflineImportResult(false, $"Không tìm thấy thí sinh (mã nội bộ {mf.CandidateId}) trong kỳ thi này.", "", "", "", 0, 0, 0, 0, 0);
        // từ chối file của thí sinh KHÁC khi đang nhập cho một thí sinh cụ thể (chống gắn nhầm bài).
        if (expectedCandidateId is { } want && cand.Id != want)
            return new OfflineImportResult(false, $"File này là bài của thí sinh khác ({cand.Sbd} — {cand.FullName}), không phải của người đang quản lý.", cand.Sbd, cand.FullName, "", 0, 0, 0, 0, 0);
        // The manifest's subject must equal the candidate's own subject before any key is derived
        // for that pair.
        if (cand.SubjectId != mf.SubjectId) return new OfflineImportResult(false, "File nộp không khớp môn của thí sinh.", cand.Sbd, cand.FullName, "", 0, 0, 0, 0, 0);
        OfflinePayload payload;
        try
        {
            // The key depends on the manifest's candidate, subject and attempt; any exception from
            // deriving the key or from Unpack becomes a decryption-failure result.
            var key = _exportKeys.DeriveKey(mf.CandidateId, mf.SubjectId, mf.Attempt);
            payload = OfflineSubmissionCodec.Unpack(data, key, out secMeta);
        }
        catch (Exception ex) { return new OfflineImportResult(false, "Giải mã thất bại — file không thuộc máy chủ/kỳ thi này hoặc đã bị sửa (" + ex.Message + ").", cand.Sbd, cand.FullName, "", 0, 0, 0, 0, 0); }
        var subject = _catalog.SubjectFor(cand);
        if (subject is null) return new OfflineImportResult(false, "Không tìm thấy môn của thí sinh.", cand.Sbd, cand.FullName, "", 0, 0, 0, 0, 0);
        var currentAttempt = State.CurrentAttempt(cand.Id);
        // Only the current attempt is accepted: a file from attempt 1 while State reports attempt
        // 2 is refused.
        if (mf.Attempt != currentAttempt) return new OfflineImportResult(false, $"File thuộc lần làm bài thứ {mf.Attempt}, hiện thí sinh đang ở lần {currentAttempt} — không nhập.", cand.Sbd, cand.FullName, "", 0, 0, 0, 0, 0);
        // đình chỉ: từ chối luôn. Cần làm bài nốt → bỏ đình chỉ trước.
        if (cand.Status == "Suspension")
            return new OfflineImportResult(false, "Thí sinh đang bị đình chỉ — gỡ đình chỉ trước nếu muốn nhập bài.", cand.Sbd, cand.FullName, "", 0, 0, 0, 0, 0);
        // đã chốt rồi (tự nộp / đã nhập file khác) → từ chối: nếu không thì ghi đè bài đã chấm lần trước.
        if (cand.Status == "Finished")
            return new OfflineImportResult(false, "Thí sinh đã được chốt/nộp bài — không nhập lại (tránh chấm đè). Nếu cần chấm lại, dùng \"Xóa bài & làm lại\" trước.", cand.Sbd, cand.FullName, "", 0, 0, 0, 0, 0);
        // giữ FinalizeGate suốt lúc kiểm-Finished → Apply: một đoạn atomic so với auto-finalize.
        lock (State.FinalizeGate)
        {
            // Reload the candidate inside the lock to pick up status changes made while the file
            // was read; if the id is no longer present, the earlier copy is used.
            cand = _catalog.CandidatesById.GetValueOrDefault(cand.Id) ?? cand;
            // re-check SAU khi giữ khóa: auto-finalize/đình chỉ có thể đã chốt cùng lúc khi đang đọc-giải mã file
            // — không có guard này thì nhập file cũ sẽ CHẤM ĐÈ bài đã chốt.
            if (cand.Status is "Finished" or "Suspension")
                return new OfflineImportResult(false, "Thí sinh vừa được chốt bởi đường khác (tự nộp / đã nhập file này) — không chấm đè.", cand.Sbd, cand.FullName, "", 0, 0, 0, 0, 0);
            // Grading and recording run while FinalizeGate is still held, so the status check and
            // the apply form one step.
            return ApplyOfflineLocked(cand, subject, payload, currentAttempt);
        }
    }

    /// <summary>Đình chỉ thi một thí sinh: trừ toàn bộ điểm, chấm phần đã làm, báo xuống máy thi.</summary>
    public async Task SuspendCandidateAsync(long candidateId, string reason)
    {
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var cand))
        {
            // With no open catalog or an unknown id, the suspend command is still sent, but
            // nothing is scored, queued or logged.
            await SendCandidateCommandAsync(candidateId, "Suspended", reason);
            return;
        }
        lock (State.FinalizeGate)
        {
            // The penalty becomes MaxWrongPenaltyEvery, which the log line reports as a 100%
            // deduction; a blank reason keeps any earlier PenaltyReason.
            cand.Penalty = MaxWrongPenaltyEvery;
            if (!string.IsNullOrWhiteSpace(reason)) cand.PenaltyReason = reason.Trim();
            cand.Status = "Suspension";
            var subject = _catalog.SubjectFor(cand);
            if (subject is not null)
            {
                // The answers given so far are graded, so the stored raw, percent and converted scores
                // reflect completed work.
                var (raw, max) = GradeCurrent(cand);
                cand.RawScore = raw;
                cand.RawMax = max;
                cand.Percent = ScoreFormula.Percent(raw, max);
                cand.Score = ScoreFormula.Converted(raw, max, subject);
                // An earlier finish time is kept; only a missing one is set to now.
                cand.FinishedUtc ??= DateTime.UtcNow;
                // With _queue null the update stays in memory only.
                _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, MaxWrongPenaltyEvery, cand.PenaltyReason, "Suspension", true,
                    cand.Score, raw, max, cand.Percent, cand.FinishedUtc));
            }
            else
            {
                // Without a subject no score can be converted, so only penalty, reason and status are
                // queued, and the score fields are null.
                _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, MaxWrongPenaltyEvery, cand.PenaltyReason, "Suspension", false,
                    null, null, null, null, null));
            }
        }
        await SendCandidateCommandAsync(candidateId, "Suspended", reason);
        await NotifyMySubjectsChangedAsync(candidateId);
        State.Log("Đình chỉ thi " + cand.Sbd + " — trừ 100% điểm. " + reason);
    }
}
