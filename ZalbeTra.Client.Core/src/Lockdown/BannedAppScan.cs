using System.Collections.Generic;

namespace ZalbeTra.Client.Core.Lockdown
{
    /// <summary>
    /// What a scan found to end. <c>Closed</c> are the labels actually ended; <c>Stuck</c>
    /// are current offenders that could not be ended.
    /// </summary>
    public sealed record BannedAppScan(IReadOnlyList<string> Closed, IReadOnlyList<string> Stuck)
    {
        /// <summary>
        /// Shared result for non-Windows hosts and failed process listings: both lists are empty.
        /// </summary>
        public static readonly BannedAppScan Empty = new BannedAppScan(System.Array.Empty<string>(), System.Array.Empty<string>());
    }
}
