namespace ZalbeTra.Shared.Time;

/// <summary>A subject's clock: the mode, its length, the scheduled ends and the time added to it.</summary>
public sealed record SubjectTimeInfo(
    TimeMode Mode, int DurationSec, DateTime? ScheduledStartUtc, DateTime? ScheduledEndUtc, int ExtraSeconds);

/// <summary>The deadline rule that the server and the client countdown share.</summary>
public static class SubjectClock
{
    /// <summary>
    /// The end of a candidate's time, or null when nothing bounds it (not started, no length).
    /// Fixed and FixedEnd close at the scheduled end; FixedStart counts from the scheduled start,
    /// Flexible from the candidate's own start. Added seconds move the end in every mode.
    /// </summary>
    public static DateTime? DeadlineUtc(SubjectTimeInfo time, DateTime? candidateStartUtc)
    {
        if (time.Mode is TimeMode.Fixed or TimeMode.FixedEnd && time.ScheduledEndUtc is { } end)
            return end.AddSeconds(time.ExtraSeconds);
        var start = time.Mode == TimeMode.FixedStart ? time.ScheduledStartUtc ?? candidateStartUtc : candidateStartUtc;
        if (start is null || time.DurationSec <= 0) return null;
        return start.Value.AddSeconds(time.DurationSec + time.ExtraSeconds);
    }

    public static bool IsExpired(SubjectTimeInfo time, DateTime? candidateStartUtc, DateTime nowUtc)
        => DeadlineUtc(time, candidateStartUtc) is { } deadline && nowUtc >= deadline;
}
