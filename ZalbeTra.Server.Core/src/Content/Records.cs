using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Time;
namespace ZalbeTra.Server.Core.Content;

/// <summary>Reference to a question can be embedded in <c>Question_Html</c>:
/// graphics inline as <c>&lt;img src="/uploads/..."&gt;</c> and static voice files in the audio field
/// (<c>Question_Audio</c>, hyperlink inserted with the <c>sound</c> control during editing).
/// The client reads these fields and automatically creates the corresponding player; Html must
/// not re-embed the audio file. To make student's answer an audio recording (speaking ..) the
/// teacher just marks a answer as the Essay type: then an recorder appear at the place of that answer.</summary>
/// <param name="Type">Type of the question.</param>
/// <param name="Score">The score for the question</param>
/// <param name="Html">The question text in html (DB: Question_Html ; creating by CKEditor)</param>
/// <param name="AllowedChoices">(DB: Question_Choices)<br/>The number of answers that student are allowed to choice.
/// This number equals to [Count of CORRECTED answer] - 1.
/// For example: The question has 4 answers (A, B, C, D). There is two corrected items and the other two not corrected.
/// The teacher set this value equals the number of non-mark correct answers (being consider that he want the student
/// to choice those answers! so he must to let answer options being show. He(the teacher) want to she how smart or intelligent the student is.
/// If the AllowedChoices is 1 -> this is a single choice question else it will be multiple choice question.
/// </param>
/// <param name="ParentId">(DB: Question_Parent) Used for Group question types, specifies the IDs of all child questions.</param>
/// <param name="Answers">(DB: Question_Answers) An array of answers describing if the question's
/// type equals 2 (Answer[] Answers) or 3 (AnswerOfMatch[] Answers).
/// For MultipleChoice questions, each answer may include <see cref="AnswerRecord.FillOptions"/>;
/// positive values mark corrected options, zero marks options not to show, and negative values mark
/// incorrect options (Question_Answers JSON also uses marks: no mark = 1, 0 = hide, negative = incorrect).
/// </param>
/// <param name="Code">(DB: Question_Code) Internal code or name describing the question's content (math37,php data etc...)</param>
/// <param name="DisplayType">(DB: Question_DisplayType) Determines how the question is displayed (inline,below,in 2 cols, etc...)</param>
/// <param name="ChildCols">(DB: Question_ChildCols) Used for Group question types, determines how child questions are displayed (inline, below, in 2 columns, etc...</param>
/// <param name="Group">(DB: Question_Group) Another grouping mechanism; the type is not the same as the Parent field.</param>
/// <param name="Note">(DB: Question_Note) An internal note for questions (How to choice or answer for this question).</param>
/// <param name="SourceQuestionId">An opaque identity of the source question record for synchronization.</param>
/// <param name="MixChildren">Copies this Group's children in their stored order regardless of the
/// owning test's Mix. Other questions follow the answer Mix policy.</param>
/// <param name="Mixable">For ordinary questions, whether the answer Mix policy may move it between
/// exam paths. Group questions always use <see cref="MixChildren"/> for internal ordering.</param>
public sealed record QuestionRecord(
    int Id,
    QuestionType Type,
    string Html,
    double Score,
    int AllowedChoices,
    int? ParentId,
    IReadOnlyList<AnswerRecord> Answers,
    string? Code = null,
    int DisplayType = 0,
    int ChildCols = 0,
    string? Group = null,
    string? Note = null,
    int? SourceQuestionId = null,
    bool MixChildren = false,
    bool Mixable = true)
{
    /// <summary>A practical question: an essay answered with files or audio (<see cref="QDisplay.IsPracticalFile"/>).</summary>
    public bool IsPracticalQuestion => QDisplay.IsPracticalFile(Type, DisplayType);
}
/// <summary>Content model for an answer (used by multiple choice, fill-in-the-blank, and matching questions).</summary>
/// <param name="Id">ID of the answer</param>
/// <param name="Html">An HTML fragment describing the answer's content</param>
/// <param name="DisplayIndex">A numeric value used to sort the answer when it is displayed (usually the answer's index in the collection)</param>
/// <param name="IsCorrected">For single/multiple choice questions: true if the answer is correct.
/// For matching questions: valid only if this is a column 2 answer, indicating whether the column 1 answer
/// actually matches with the column 2 answer (true - matched, false - not matched).</param>
/// <param name="IsFixed">For single/multiple choice questions: allows the teacher to type
/// answers that look different from the original ones. If a student type (string) exactly like this answer then
/// is count as an correct answer. For matching questions: If true, this is a decoy pair — a wrong entry
/// the teacher adds to make choosing correctly harder; it must share the its Answer.DisplayIndex and never matches.
/// </param>
/// <param name="Score">Proportional score of each answer [0..1] If the score is set to 0.1 then this answer worth 10% of Full score (Score 5.__ out of total 5.0)</param>
/// <param name="Note">Aditional infomation for this answer (such as introduce hint)</param>
/// <param name="SourceAnswerId">Optional answer identity copied as-is by the data feeders.</param>
/// <param name="KeyIndex">Optional correct-order position for matching questions. <see cref="DisplayIndex"/>
/// stays the shared column-1 row index so each column-2 answer can reference its column-1 row.</param>
/// <param name="FillOptions">Multiple-choice only: '|'-separated per-option marks, where a positive
/// value is a corrected option, zero is an option not to show, and a negative value is an incorrect
/// option. For example, "2|0|1|-1": the first two are corrected, the third is hidden, and the last is an
/// incorrect option. If missing, every option is treated as a positive mark.</param>
public sealed record AnswerRecord(
    int Id,
    string Html,
    int DisplayIndex,
    bool IsCorrected,
    bool IsFixed,
    double Score = 0.0,
    string? Note = null,
    int? SourceAnswerId = null,
    int? KeyIndex = null,
    string? FillOptions = null)
{
    /// <summary>Position of this answer within the question's correct sequence. Sequence questions use
    /// <see cref="KeyIndex"/>; matching column-2 answers reference their column-1 row through
    /// <see cref="DisplayIndex"/>; otherwise the display position is the correct position.</summary>
    public int OrderInKey => KeyIndex ?? DisplayIndex;
}
/// <summary>
/// Settings for one subject. Id and Title are init-only and must be set when the object is created,
/// so they stay fixed; every other setting can be changed afterwards, and the optional ones fall
/// back to the defaults shown.
/// </summary>
public sealed class SubjectRecord
{
    /// <summary>
    /// Required and init-only, so the compiler rejects a subject built without an Id, and the Id
    /// cannot be reassigned once it is set.
    /// </summary>
    public required int Id { get; init; }
    public required string Title { get; init; }

    /// <summary>Timing policy for this subject, copied from SubjectProperties.Time.
    /// <c>Time.Scope</c>: 0 none | 1 whole test | 2 per part (Part_Dulation.PartTimes) | 3 per question (Question_SetTime).
    /// <c>Time.PartTimes</c>: ';'-separated minutes per part, in NthIndex order, e.g. "1.1;10;".
    /// <c>Time.QuestionDuration</c>: default seconds per question for scope 3; Test_Duration overrides per test.</summary>
    public required SubjectTimeInfo Time { get; set; }

    /// <summary>1 = active, 0 = inactive.</summary>
    public required string Status { get; set; }
    /// <summary>
    /// The maximum time of the existing user-doing-tests in this subject is going to finished (timeout).
    /// Used to block everyone from joining the subject: when the adviser close the subject for some apparant reason.
    /// System scheduled this time as the deadline of all doing-work-candidates. So we just wait until all of them finish their testing
    /// is done; then it is safe to do the next subject.
    /// </summary>
    public DateTime? LatestJoinUtc { get; set; }
    /// <summary>Pass score threshold. If 0 the engine omits the pass/fail band.</summary>
    public double PassScore { get; set; }
    /// <summary>Maximum attainable score for this subject.</summary>
    public double MaxScore { get; set; }
    /// <summary>Rounding rule for the displayed score: 0 = none, 1 = round to nearest integer, 2 = fixed decimal digits.</summary>
    public int RoundRule { get; set; }
    /// <summary>
    /// Rounding digit: if the rule is scale the score into integer digits such as: 1.00 1.11 then this field determines how many integer digit the number has to
    /// scalling; if rule equals the noneRule then this field are not used (score are .. displayed as seen). <br />
    /// The number also decides the number of digits after the dot.
    /// Can be any one of the numbers { -2xx| ..-1 | 0 | +1..+xx } such as: <br/>
    /// -3 102 -> 100, <br/>
    /// -1 1.2  -> 1, <br/>
    ///  0 1.2 -> 1.2 <br/>
    /// +1 1.21 -> 1.2 <br/>
    /// +2 1.234 -> 1.23 <br/>
    /// +3 1234 -> 1200 <br/>
    /// etc....
    ///  </summary>
    public int RoundDigit { get; set; } = 2;
    /// <summary>Seconds between server-side time saves of the running test (EditorAutoSave Second). </summary>
    public int AutosaveSec { get; set; } = 60;
    /// <summary>Maximum file size in megabytes allowed for candidate file uploads (CandidateMaxFileSize MBytes).</summary>
    public int MaxFileMb { get; set; } = 50;
    /// <summary>Controls how test questions and scores are shown on the code screen after submit.
    /// 0 = hide everything, 1 = show score only, 2 = show scored questions, 3 = show all questions.</summary>
    public int ViewScore { get; set; } = 1;
    /// <summary>0 = normal sequence; 1 = students only; 2 = mix among students;
    /// 9 = present subject — all students share the same slot shuffle. Mode 2 must use 9.</summary>
    public int DisplayLayout { get; set; }
    /// <summary>Enables the visual display configuration for a subject in practical (PBL) mode.</summary>
    public bool PracticalMode { get; set; }
    /// <summary>Semicolon-separated glob patterns for suspicious dialog states that must be ignored
    /// (for example "VMware Tools*;Xhuong*"). Wildcards '*' and '?' are supported.</summary>
    public string? IgnorePatterns { get; set; }
    /// <summary>Semicolon-separated executable names allowed by kiosk whitelist mode.</summary>
    public string? AllowedApps { get; set; }
    /// <summary>true starts print-with-answer after save (bit 0); false starts print-by-code after save (bit 1).
    /// These values match PrintType.PrintWithAnswer and PrintType.PrintByCode.</summary>
    public bool? AutoPrint { get; set; }
    /// <summary>
    /// Defaults to true, so a subject built without setting this flag runs in kiosk mode.
    /// </summary>
    public bool KioskMode { get; set; } = true;
    /// <summary>Wrong-answer penalty for single-choice questions: every N wrong answers cancel one correct answer (0 = off).</summary>
    public int WrongPenaltyEvery { get; set; }
    /// <summary>true = only whole groups of N wrong answers are deducted; false = pro rata.</summary>
    public bool WrongPenaltyGrouped { get; set; }
    /// <summary>Lockdown checks the client runs during this subject.</summary>
    public LockdownChecks LockdownChecks { get; set; } = LockdownChecks.All;
}

/// <summary>Timing policy within a Test.</summary>
/// <param name="Scope">0 none | 1 whole test | 2 per part (resolved from division dulation) | 3 per question; matches SubjectRecord.Scope
/// — inherit value (0 for none) when the test's auto detect: W - all questions in the test equal W; W*P - each part equal W.
/// If the property delivered from the admin side is Test_Duration 0, that means: leave it to the server / the system to auto detect for our sake!.</param>
/// <param name="PartTimes">';'-separated minutes per part alined by NthIndex, e.g. "1.1;10;" or <c>null</c> if the system must automatics detect.
/// If the detect is not avaiable (test carry different from the subject) the the Mode will fall back to manual time management: Scope 0</param>
/// <param name="QuestionSec">per question (scope 3): sum of the test's attribution times in NthIndex order, 0 if no difference (then it's using SubjectRecord.QuestionDuration</param>
public sealed record TestTimingInfo(int Scope, string? PartTimes, int QuestionSec)
{
    /// <summary>
    /// Shared "no timing" value: scope 0, no part times and no per-question seconds. Positional
    /// records are immutable, so one instance can be shared; derive variants with "with" instead of
    /// changing it. Record equality compares values, so any timing of (0, null, 0) equals None.
    /// </summary>
    public static readonly TestTimingInfo None = new(0, null, 0);
}

/// <summary>
/// One candidate's sitting of a subject. SubjectId is init-only but TestId has a setter, so a
/// candidate can be moved to another test but never to another subject.
/// </summary>
public sealed class CandidateRecord
{
    /// <summary>
    /// A long, unlike the int ids of the other records here.
    /// </summary>
    public required long Id { get; init; }
    public required string Sbd { get; init; }
    public required string FullName { get; init; }
    /// <summary>
    /// Init-only, so this is fixed for the life of the record.
    /// </summary>
    public required int SubjectId { get; init; }
    /// <summary>
    /// Required at creation but still settable, unlike SubjectId.
    /// </summary>
    public required int TestId { get; set; }
    /// <summary>
    /// Null until a value is assigned; nothing in this record orders StartUtc before FinishedUtc.
    /// </summary>
    public DateTime? StartUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    /// <summary>
    /// Nullable, so a candidate with no score yet stays distinct from one who scored 0.
    /// </summary>
    public double? Score { get; set; }
    /// <summary>
    /// RawScore, RawMax and Percent are set independently. Nothing here keeps them consistent, so
    /// code that writes one of them must update the others.
    /// </summary>
    public double? RawScore { get; set; }
    public double? RawMax { get; set; }
    public double? Percent { get; set; }
    /// <summary>
    /// Free text with the default "NotLogin". The == operator on strings is ordinal and
    /// case-sensitive, so any check must match this exact text.
    /// </summary>
    public string Status { get; set; } = "NotLogin";
    /// <summary>
    /// Defaults to 0. PenaltyReason is a separate nullable field, so a penalty can be recorded
    /// without a reason.
    /// </summary>
    public int Penalty { get; set; }
    public string? PenaltyReason { get; set; }
    /// <summary>
    /// Defaults to 0, which means no extra time.
    /// </summary>
    public int ExtraSeconds { get; set; }
    /// <summary>
    /// RoomId, SeatNo, StudentId and SlotId are all optional, so a candidate can exist before any
    /// room, seat, student or slot is linked.
    /// </summary>
    public int? RoomId { get; set; }
    public string? SeatNo { get; set; }
    public int? StudentId { get; set; }
    public int? SlotId { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null, so reading it never needs a null check.
    /// </summary>
    public string StudentCode { get; set; } = "";
}
/// <summary>
/// Exam room. Id and Name are fixed at creation; Capacity, Rows and Cols default to 0 when they are
/// not set.
/// </summary>
public sealed class RoomRecord
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    public int Capacity { get; set; }
    public string? Password { get; set; }
    public int Rows { get; set; }
    public int Cols { get; set; }
    public string? Layout { get; set; }
}
/// <summary>
/// Time slot. Date and time are kept as two separate nullable strings, not as a DateTime.
/// </summary>
public sealed class SlotRecord
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    public string? SlotDate { get; set; } // because SQLite don't hava Date type
    public string? SlotTime { get; set; }
}
/// <summary>
/// Links a subject to a room, and optionally to a slot. Every link is init-only, so it cannot
/// change after creation; only Password can be changed later.
/// </summary>
public sealed class ScheduleRecord
{
    public required int Id { get; init; }
    public required int SubjectId { get; init; }
    public required int RoomId { get; init; }
    /// <summary>
    /// Not required, so a schedule built without a slot has a null SlotId.
    /// </summary>
    public int? SlotId { get; init; }
    public string? Password { get; set; }
}
/// <summary>
/// Student account. Code is required and init-only; FullName defaults to an empty string, and the
/// other fields may be null.
/// </summary>
public sealed class StudentRecord
{
    public required int Id { get; init; }
    public required string Code { get; init; }
    public string FullName { get; set; } = "";
    public string? Password { get; set; }
    public string? Birthday { get; set; }
    public string? Gender { get; set; }
}
