using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using ZalbeTra.Telemetry;

namespace ZalbeTra.Server.Core.Persistence
{
    // Các thao tác GHI hàng loạt lên candidate/subject, và đọc lại đáp án đã nộp.
    // Các hàm ghi public đều giữ khóa ghi và dùng chung _writeConn.
    public sealed partial class ExamRepository
    {
        /// <summary>
        /// Ghi kết quả chấm hàng loạt xuống DB: đặt status='Finished' cùng total/raw/raw_max/percent
        /// và mốc finished_utc cho từng thí sinh trong batch.
        /// </summary>
        private Task UpdateCandidateResultsCoreAsync(SqliteTransaction tx, IReadOnlyList<CandidateFinished> batch)
        {
            // The "o" format stores the time as ISO-8601 round-trip text, which is the form
            // finished_utc is kept in.
            var rows = batch.Select(f => new { f.CandidateId, f.TotalScore, f.RawScore, f.RawMax, f.Percent, FinishedUtc = f.FinishedUtc.ToString("o") });
            return _writeConn!.ExecuteAsync(
                "UPDATE candidate SET status='Finished', total_score=@TotalScore,\r\n" +
                "       raw_score=@RawScore, raw_max=@RawMax, percent=@Percent, finished_utc=@FinishedUtc\r\n" +
                "WHERE id=@CandidateId;", rows, tx);
        }

        /// <summary>
        /// Ghi tín phạt/huỷ bài. Phần tử không có <see cref="CandidatePenaltyUpdated.WriteScore"/> chỉ ghi
        /// penalty/lý do/status; phần tử có <see cref="CandidatePenaltyUpdated.WriteScore"/> ghi thêm
        /// total/raw/raw_max/percent và finished_utc.
        /// </summary>
        private async Task UpdateCandidatePenaltiesCoreAsync(SqliteTransaction tx, IReadOnlyList<CandidatePenaltyUpdated> batch)
        {
            // Không ghi điểm: chỉ cập nhật tín phạt + status
            var scored = batch.Where(p => !p.WriteScore).ToList();
            // Rows without WriteScore change only penalty, reason and status, so any score and
            // finished_utc already stored stay as they are.
            if (scored.Count > 0)
            {
                await _writeConn!.ExecuteAsync(
                    "UPDATE candidate SET penalty=@Penalty, penalty_reason=@Reason, status=@Status WHERE id=@CandidateId;",
                    scored.Select(p => new { p.CandidateId, p.Penalty, Reason = p.Reason, Status = p.Status }), tx);
            }
            // A null FinishedUtc here writes NULL to finished_utc. It does not keep the old value.
            var writes = batch.Where(p => p.WriteScore).ToList();
            if (writes.Count > 0)
            {
                await _writeConn!.ExecuteAsync(
                    "UPDATE candidate SET penalty=@Penalty, penalty_reason=@Reason, status=@Status,\r\n" +
                    "       total_score=@Score, raw_score=@RawScore, raw_max=@RawMax, percent=@Percent, finished_utc=@FinishedUtc\r\n" +
                    "WHERE id=@CandidateId;",
                    // Chỉ map sang schema DB (finished_utc dạng TEXT ISO-8601).
                    writes.Select(p => new { p.CandidateId, p.Penalty, Reason = p.Reason, Status = p.Status,
                        Score = p.Score, RawScore = p.RawScore, RawMax = p.RawMax, Percent = p.Percent,
                        FinishedUtc = p.FinishedUtc?.ToString("o") }),
                    tx);
            }
        }

        /// <summary>
        /// Ghi mốc bắt đầu (Testing) của thí sinh. WHERE start_utc IS NULL: idempotent — đã
        /// có mốc thì bỏ qua, không đè mốc đầu.
        /// </summary>
        public async Task UpdateCandidateStartsAsync(IReadOnlyList<CandidateStarted> batch, CancellationToken ct = default)
        {
            // The initialization check runs before the empty-batch check, so an uninitialized
            // repository throws even for an empty batch.
            if (_writeConn is null) throw new InvalidOperationException("Chưa InitializeAsync.");
            // An empty batch returns before taking the write lock or opening a transaction.
            if (batch.Count == 0) return;
            using (await WriteLockAsync(ct))
            await using (var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct))
            {
                // The write and the commit share one transaction. If the write throws, the commit
                // is skipped, and disposing the transaction leaves nothing from the batch applied.
                await UpdateCandidateStartsCoreAsync(tx, batch); await tx.CommitAsync(ct);
            }
        }
        // Phần DB thuần, tách khỏi lớp khóa/transaction.
        private Task UpdateCandidateStartsCoreAsync(SqliteTransaction tx, IReadOnlyList<CandidateStarted> batch)
        {
            // The filter on start_utc IS NULL makes a replayed batch harmless. A candidate who
            // already has a start time keeps both the first time and the current status.
            var rows = batch.Select(s => new { s.CandidateId, StartUtc = s.StartUtc.ToString("o") });
            return _writeConn!.ExecuteAsync(
                "UPDATE candidate SET start_utc=@StartUtc, status='Testing'\r\n" +
                "WHERE id=@CandidateId AND start_utc IS NULL;", rows, tx);
        }

        /// <summary>
        /// Writes status, extra time and latest join time for each subject in one transaction under
        /// the write lock.
        /// </summary>
        public async Task UpdateSubjectsAsync(IReadOnlyList<SubjectUpdated> batch, CancellationToken ct = default)
        {
            if (_writeConn is null) throw new InvalidOperationException("Chưa InitializeAsync.");
            if (batch.Count == 0) return;
            using (await WriteLockAsync(ct))
            await using (var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct))
            {
                await UpdateSubjectsCoreAsync(tx, batch); await tx.CommitAsync(ct);
            }
        }
        private Task UpdateSubjectsCoreAsync(SqliteTransaction tx, IReadOnlyList<SubjectUpdated> batch)
        {
            // A null LatestJoinUtc clears latest_join_utc to NULL.
            var rows = batch.Select(s => new { SubjectId = s.SubjectId, Status = s.Status, ExtraSeconds = s.ExtraSeconds, LatestJoinUtc = s.LatestJoinUtc?.ToString("o") });
            return _writeConn!.ExecuteAsync(
                "UPDATE subject SET status=@Status, extra_seconds=@ExtraSeconds, latest_join_utc=@LatestJoinUtc WHERE id=@SubjectId;", rows, tx);
        }

        /// <summary>
        /// Ghi thời gian cộng thêm của thí sinh (<c>candidate.extra_seconds</c>).
        /// </summary>
        public async Task UpdateCandidateExtraAsync(IReadOnlyList<CandidateExtraUpdated> batch, CancellationToken ct = default)
        {
            if (_writeConn is null) throw new InvalidOperationException("Chưa InitializeAsync.");
            if (batch.Count == 0) return;
            using (await WriteLockAsync(ct))
            await using (var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct))
            {
                await UpdateCandidateExtraCoreAsync(tx, batch); await tx.CommitAsync(ct);
            }
        }
        private Task UpdateCandidateExtraCoreAsync(SqliteTransaction tx, IReadOnlyList<CandidateExtraUpdated> batch)
        {
            // ExtraSeconds is written as given, replacing the stored value rather than adding to
            // it.
            var rows = batch.Select(c => new { c.CandidateId, c.ExtraSeconds });
            return _writeConn!.ExecuteAsync(
                "UPDATE candidate SET extra_seconds=@ExtraSeconds WHERE id=@CandidateId;", rows, tx);
        }
        /// <summary>Nạp toàn bộ đáp án đã nộp của các thí sinh đang thi (status Testing); join candidate chỉ để lọc Testing.</summary>
        public async Task<IReadOnlyList<AnswerUpserted>> LoadAnswersAsync(CancellationToken ct = default)
        {
            // Reads use their own connection instead of _writeConn and never take the write lock.
            await using var read = new SqliteConnection(_connectionString);
            await read.OpenAsync(ct);
            var rows = await read.QueryAsync<dynamic>(
                "SELECT ca.candidate_id, ca.question_id, ca.answers_text, ca.client_seq, ca.answered_utc\r\n" +
                "FROM candidate_answer ca\r\nJOIN candidate c ON c.id = ca.candidate_id\r\nWHERE c.status = 'Testing';");
            var list = new List<AnswerUpserted>();
            // SQLite integers come back as long, so question_id is narrowed to int. When ParseUtc
            // yields null, the answer time becomes the current UTC time.
            foreach (var r in rows)
                list.Add(new AnswerUpserted((long)r.candidate_id, (int)(long)r.question_id, (string)r.answers_text,
                    (long)r.client_seq, ParseUtc((string?)r.answered_utc) ?? DateTime.UtcNow));
            return list;
        }
        /// <summary>Đọc các dòng đáp án đã lưu của một thí sinh.</summary>
        public IReadOnlyList<AnswerUpserted> GetAnswerRowsForCandidate(long candidateId)
        {
            using var read = new SqliteConnection(_connectionString);
            read.Open();
            // This runs synchronously and returns every stored row for the candidate, whatever
            // their status.
            var rows = read.Query<dynamic>(
                "SELECT question_id, answers_text, client_seq, answered_utc FROM candidate_answer WHERE candidate_id = @id;",
                new { id = candidateId });
            var list = new List<AnswerUpserted>();
            foreach (var r in rows)
                list.Add(new AnswerUpserted(candidateId, (int)(long)r.question_id, (string)r.answers_text, (long)r.client_seq,
                    ParseUtc((string?)r.answered_utc) ?? DateTime.UtcNow));
            return list;
        }
    }
}
