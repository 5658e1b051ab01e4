/*
 * Imports an .epk package into a new exam database. It opens the package with a password into a
 * temporary work folder beside exam.db and builds a write plan and report from its contents. It
 * then refuses a database that already has subjects, copies the package's media into the exam's
 * asset folder, and writes the plan. The work folder is removed afterwards, whether the import
 * succeeds or fails. The remaining classes are settable property bags mirroring the package's
 * manifest and exam tables, with some fields kept as raw strings or JSON elements.
 */
using System.IO.Compression;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.Core.FormatImport;

/// <summary>Kết quả nạp gói .epk — để hiển thị cho cán bộ.</summary>
public sealed record EpkImportResult(
    string ExamName, string Source,
    int Subjects, int Rooms, int Slots, int Schedules,
    int RootTests, int VariantTests, int Questions, int Students, int Candidates, int MediaFiles,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Nạp gói .epk vào một kỳ thi MỚI (exam.db rỗng).
/// </summary>
public static class EpkImporter
{
    /// <summary>
    /// Media files are written to disk before the database write, so if WriteEpkAsync fails, the
    /// copied files stay in the asset folder.
    /// </summary>
    public static async Task<EpkImportResult> ImportAsync(string epkPath, string password, string targetDbPath, CancellationToken ct = default)
    {
        // GetDirectoryName returns null for a root path such as "C:\", which is turned into an
        // ArgumentException here.
        var examDir = Path.GetDirectoryName(Path.GetFullPath(targetDbPath))
            ?? throw new ArgumentException("Đường dẫn exam.db không hợp lệ.", nameof(targetDbPath));
        Directory.CreateDirectory(examDir);
        // A fixed name under the exam folder lets the finally block find and delete the folder
        // even when EpkReader.Open throws partway through.
        var workDir = Path.Combine(examDir, "epk_tmp");

        try
        {
            // Because this is a using declaration inside try, content is disposed when the try
            // block ends, before finally deletes workDir.
            using var content = EpkReader.Open(epkPath, password, workDir);
            // The plan is built before the database is opened, so a malformed package fails
            // without creating or touching exam.db.
            var built = EpkPlanBuilder.Build(content);

            using var repo = new ExamRepository(targetDbPath);
            await repo.InitializeAsync(ct);
            // InitializeAsync runs first so the count works on a fresh file; any subject at all
            // blocks the import.
            if (await repo.CountSubjectsAsync(ct) > 0)
                throw new InvalidOperationException(
                    "Kỳ thi đã có môn — gói .epk chỉ nạp vào một kỳ thi mới.");

            // Ảnh: copy TRƯỚC khi ghi dữ liệu; đường dẫn ra ngoài thư mục ảnh bị bỏ qua.
            var assetsRoot = Path.GetFullPath(TestAssetScope.AssetRoot(examDir));
            // If an entry is missing, an InvalidDataException aborts the loop, and files already
            // copied are left in place.
            foreach (var copy in built.Media)
            {
                var dest = Path.GetFullPath(Path.Combine(assetsRoot, copy.AssetPath));
                // The trailing separator stops sibling folders from passing the check. For
                // example, with root "D:\exam\assets", the path "..\assets2\a.png" resolves to
                // "D:\exam\assets2\a.png", which lacks the "assets\" prefix, so it is skipped
                // silently.
                if (!dest.StartsWith(assetsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                var entry = content.Zip.GetEntry(copy.EntryName)
                            ?? throw new InvalidDataException("Gói thiếu mục " + copy.EntryName + ".");
                using var src = entry.Open();
                // File.Create overwrites any file already at dest.
                using var fs = File.Create(dest);
                await src.CopyToAsync(fs, ct);
            }

            // Only reached after every media entry that passed the path check has been copied.
            await repo.WriteEpkAsync(built.Plan, ct);
            return built.Result;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the exception from a failed
            // import.
            try { if (Directory.Exists(workDir)) Directory.Delete(workDir, recursive: true); }
            catch { /* không che lỗi nạp */ }
        }
    }
}

/// <summary>
/// Package header values, bound by property name; no field is checked in this file.
/// </summary>
public sealed class EpkManifest
{
    public string Format { get; set; }
    public int Version { get; set; }
    public string Source { get; set; }
    public string ExportedAt { get; set; }
    public string AppVersion { get; set; }
    public List<long> SubjectIds { get; set; }
}

/// <summary>
/// One exam's worth of tables from the package, each a list of rows identified by the exporting
/// system's long ids.
/// </summary>
public sealed class EpkExam
{
    public long Id { get; set; }
    public string Name { get; set; }
    public List<EpkExamSubject> ExamSubjects { get; set; }
    public List<EpkSubject> Subjects { get; set; }
    public List<EpkRoom> Rooms { get; set; }
    public List<EpkSlot> Slots { get; set; }
    public List<EpkSchedule> ExamSchedules { get; set; }
    public List<EpkTestGenerator> TestGenerators { get; set; }
    public List<EpkTest> Tests { get; set; }
    public List<EpkTestQuestion> TestQuestions { get; set; }
    public List<EpkTestUsage> TestUsages { get; set; }
    public List<EpkQuestion> Questions { get; set; }
    public List<EpkAnswer> Answers { get; set; }
    public List<EpkStudent> Students { get; set; }
    public List<EpkUser> Users { get; set; }
    public List<EpkCandidate> Candidates { get; set; }
}

/// <summary>
/// The nullable fields can be left unset in the package; how defaults are chosen is outside this
/// class.
/// </summary>
public sealed class EpkExamSubject
{
    public long Id { get; set; }
    public long SubjectId { get; set; }
    public long ExamId { get; set; }
    public string Title { get; set; }
    public double? MaxScore { get; set; }
    public double? PassScore { get; set; }
    public int? RoundRule { get; set; }
    public int? RoundDigit { get; set; }
    public int? TimeMode { get; set; }
    public string? StartTime { get; set; }
    public string? FinishTime { get; set; }
    public int? LateTime { get; set; }
    public int? ViewScore { get; set; }
}

public sealed class EpkSubject
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string? Code { get; set; }
}

public sealed class EpkRoom
{
    public long Id { get; set; }
    public string RoomName { get; set; }
    public string? RoomCode { get; set; }
    public int? Capacity { get; set; }
}

public sealed class EpkSlot
{
    public long Id { get; set; }
    public string SlotName { get; set; }
    public string? SlotDate { get; set; }
    public int? SlotTime { get; set; }
}

public sealed class EpkSchedule
{
    public long Id { get; set; }
    public long ExamSubjectId { get; set; }
    public long RoomId { get; set; }
    public long? SlotId { get; set; }
    public string? Password { get; set; }
}

public sealed class EpkTestGenerator
{
    public long Id { get; set; }
    public string Name { get; set; }
    public double? Duration { get; set; }
    public int? TimeType { get; set; }
    /// <summary>
    /// Kept as a string here; this file does not parse it.
    /// </summary>
    public string? TestParts { get; set; }
    public bool? IsPartScore { get; set; }
}

/// <summary>
/// Score and Details stay as JsonElement, so their shape is not fixed by this type.
/// </summary>
public sealed class EpkTestPart
{
    public long Id { get; set; }
    public int? DisplayIndex { get; set; }
    public double? Weight { get; set; }
    public string? Name { get; set; }
    public int? QuestionType { get; set; }
    public double? Duration { get; set; }
    public bool? Fixed { get; set; }
    public int? LayoutCols { get; set; }
    public System.Text.Json.JsonElement? Score { get; set; }
    public System.Text.Json.JsonElement? Details { get; set; }
}

public sealed class EpkTest
{
    public long Id { get; set; }
    public string? Code { get; set; }
    public long? ParentId { get; set; }
    public long? TestGeneratorId { get; set; }
    public string? Questions { get; set; }
    /// <summary>
    /// Raw JSON whose structure this class does not define.
    /// </summary>
    public System.Text.Json.JsonElement? FixedContent { get; set; }
    public bool? Deleted { get; set; }
}

/// <summary>
/// Recursive: each item may hold child items through Childs, forming a tree of any depth.
/// </summary>
public sealed class EpkTestItem
{
    public long Id { get; set; }
    public long? PartId { get; set; }
    public double? Duration { get; set; }
    public List<long>? Answers { get; set; }
    public List<EpkTestItem>? Childs { get; set; }
}

public sealed class EpkTestQuestion
{
    public long TestId { get; set; }
    public long QuestionId { get; set; }
    public long? PartId { get; set; }
    public int? DisplayIndex { get; set; }
}

public sealed class EpkTestUsage
{
    public long ExamSubjectId { get; set; }
    public long TestGeneratorId { get; set; }
    /// <summary>
    /// Left as a raw JsonElement; this file does not bind it to EpkUseTest or any other type.
    /// </summary>
    public System.Text.Json.JsonElement? UseTests { get; set; }
}

public sealed class EpkUseTest
{
    public long Id { get; set; }
    public long? SlotId { get; set; }
}

public sealed class EpkQuestion
{
    public long Id { get; set; }
    public long? ParentId { get; set; }
    public int? QuestionType { get; set; }
    public string? HtmlContent { get; set; }
    public double? Score { get; set; }
    public int? ChildCount { get; set; }
    public bool? Mixable { get; set; }
    public string? Code { get; set; }
    public string? Note { get; set; }
    public int? DisplayIndex { get; set; }
    public int? DisplayType { get; set; }
    public int? ChildCols { get; set; }
    public int? AllowedChoices { get; set; }
    public bool? Deleted { get; set; }
}

public sealed class EpkAnswer
{
    public long Id { get; set; }
    public long QuestionId { get; set; }
    public string? HtmlContent { get; set; }
    public int? DisplayIndex { get; set; }
    public bool? IsCorrected { get; set; }
    public double? Score { get; set; }
    public bool? IsFixed { get; set; }
    public string? Note { get; set; }
    public System.Text.Json.JsonElement? FillOptions { get; set; }
    public bool? Deleted { get; set; }
}

public sealed class EpkStudent
{
    public long Id { get; set; }
    public string Code { get; set; }
    public string FullName { get; set; }
    public long? UserId { get; set; }
    public string? DateOfBirth { get; set; }
    public int? Gender { get; set; }
}

public sealed class EpkUser
{
    public long UserId { get; set; }
    public long? OwnerId { get; set; }
    public string UserName { get; set; }
    public int? RoleType { get; set; }
    public string Password { get; set; }
}

/// <summary>
/// RoomId, SlotId and TestId are optional, so a candidate row may have no room, slot or test.
/// </summary>
public sealed class EpkCandidate
{
    public long Id { get; set; }
    public long ExamSubjectId { get; set; }
    public long StudentId { get; set; }
    public long? RoomId { get; set; }
    public long? SlotId { get; set; }
    public long? TestId { get; set; }
    public int? RoomNumber { get; set; }
    public string? Password { get; set; }
    public int? ExtraTimePercent { get; set; }
}
