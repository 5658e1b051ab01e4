namespace ZalbeTra.Server.Core.Operate;

/// <summary>State of one subject in operate mode, as shown to the remote.</summary>
public sealed record OperateSubjectState(
    OperateSubjectDto Subject,
    bool CanControlSubject,
    bool CanStart,
    string StartBlockReason,
    bool IsKiosk,
    string ReleasePin,
    string PrefetchText,
    IReadOnlyList<OperateCandidateDto> Candidates,
    IReadOnlyList<OperateRequestDto> ExitRequests,
    IReadOnlyList<OperateRequestDto> SwitchRequests);

public static class OperateReportKinds
{
    public const string ScoreSheet = "score-sheet";
    public const string CandidateList = "candidate-list";
    public const string AnswerSheet = "answer-sheet";
    public const string Stats = "stats";

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Stats" is unknown, and a null kind returns
    /// false.
    /// </summary>
    public static bool IsKnown(string kind) => kind is ScoreSheet or CandidateList or AnswerSheet or Stats;
}

public sealed record OperateReportRequest(string Kind, int SubjectId, string RoomName, IReadOnlyList<long> CandidateIds);

public sealed record OperateReportResult(bool Ok, string Message, string Html = "");

/// <summary>Client-visible operate codes: uppercase letters and digits from an alphabet without
/// look-alike characters, entered without case sensitivity.</summary>
public static class OperateCodes
{
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    public const int Length = 8;

    /// <summary>Splits a full-length code into two groups of four for display.</summary>
    public static string Format(string code)
    {
        // Input of any other length is returned unchanged with no dash; "ABCD2345" becomes
        // "ABCD-2345".
        if (code.Length != Length) return code;
        return code.Substring(0, 4) + "-" + code.Substring(4);
    }

    /// <summary>Uppercase letters/digits only; ignores dashes/spaces the admin may freehand.</summary>
    public static string Normalize(string? input)
    {
        if (string.IsNullOrEmpty(input)) return "";
        var sb = new System.Text.StringBuilder(Length);
        foreach (var ch in input)
        {
            // Any Unicode letter or digit is kept, not only Alphabet characters, so the result
            // still has to be compared against a real code.
            if (!char.IsLetterOrDigit(ch)) continue;
            // Stops after 64 kept characters, which bounds the work on long input; the result can
            // still be longer than Length.
            if (sb.Length >= 64) break;
            sb.Append(char.ToUpperInvariant(ch));
        }
        return sb.ToString();
    }
}

/// <summary>
/// Sign-in brute-force guard for candidate credentials. The admission code is only 8 chars over
/// a 32-symbol alphabet (~40 bits), so unthrottled entry would let a persistent attacker walk the
/// keyspace. This counts FAILED attempts per source key and backs off: after
/// <see cref="MaxFailures"/> consecutive failures the source is blocked for a window that doubles
/// with each further lockout (capped); a successful sign-in clears the count.
///
/// Thread-safe; all state is in-memory (resets on server restart). The remaining block time is
/// reported back so the caller can return it to the device.
/// </summary>
public sealed class SignInThrottle
{
    /// <summary>Failed attempts tolerated before the source is locked out.</summary>
    public const int MaxFailures = 5;

    /// <summary>Lockout window after the first lockout; doubles per subsequent lockout up to <see cref="MaxBlockMs"/>.</summary>
    public const long BaseBlockMs = 60_000;   // 1 min

    /// <summary>Cap so a stubborn source can't be locked out indefinitely by our own policy.</summary>
    public const long MaxBlockMs = 15L * 60_000;   // 15 min

    /// <summary>Prune idle/expired entries once the table grows past this, to bound memory.</summary>
    private const int PruneAbove = 2000;

    private readonly Func<long> _nowMs;
    private readonly Dictionary<string, Entry> _entries = new();

    /// <summary>
    /// The default is a monotonic millisecond count, so wall-clock changes do not shorten or extend
    /// a lockout.
    /// </summary>
    public SignInThrottle(Func<long>? nowMs = null) => _nowMs = nowMs ?? (() => Environment.TickCount64);

    /// <summary>True when <paramref name="key"/> is currently inside a lockout window. On block,
    /// <paramref name="waitSeconds"/> is the remaining wait to surface to the caller.</summary>
    public bool IsBlocked(string key, out int waitSeconds)
    {
        lock (_entries)
        {
            var now = _nowMs();
            if (_entries.TryGetValue(key, out var e) && e.BlockedUntil > now)
            {
                // Rounds up so a block with 1 ms left reports 1 second rather than 0; 1500 ms
                // reports 2.
                waitSeconds = (int)Math.Ceiling((e.BlockedUntil - now) / 1000.0);
                return true;
            }
        }
        waitSeconds = 0;
        return false;
    }

    /// <summary>Record a failed sign-in; crossing the threshold starts (or renews) a lockout.</summary>
    public void Fail(string key)
    {
        lock (_entries)
        {
            var now = _nowMs();
            if (!_entries.TryGetValue(key, out var e))
            {
                // Pruning runs only when a new key is added at the threshold and may remove
                // nothing, so the table can still grow past PruneAbove.
                if (_entries.Count >= PruneAbove) Prune(now);
                _entries[key] = e = new Entry();
            }
            e.LastSeen = now;
            // Pre-increment means the fifth consecutive failure starts the lockout.
            if (++e.Failures < MaxFailures) return;

            // Clearing the count means another MaxFailures failures are needed for the next
            // lockout.
            e.Failures = 0;
            // Doubling lockout, capped; lockout count resets on a success.
            e.BlockedUntil = now + Math.Min(MaxBlockMs, BaseBlockMs << Math.Min(e.Lockouts, 10));
            // This is incremented after the window is computed, so the windows run 60, 120, 240
            // and 480 seconds, and the fifth lockout's 960 seconds is capped to 900.
            e.Lockouts++;
        }
    }

    /// <summary>A successful sign-in clears everything for the source.</summary>
    public void Reset(string key)
    {
        // This also clears an active block and the lockout count, so the next lockout starts again
        // at BaseBlockMs.
        lock (_entries) _entries.Remove(key);
    }

    private void Prune(long now)
    {
        // Drop entries that are unblocked and have been idle for over an hour.
        foreach (var k in _entries.Where(kv => kv.Value.BlockedUntil <= now && now - kv.Value.LastSeen > 3_600_000).Select(kv => kv.Key).ToList())
            _entries.Remove(k);
    }

    private sealed class Entry
    {
        public int Failures;
        public int Lockouts;
        public long BlockedUntil;
        public long LastSeen;
    }
}
