namespace ZalbeTra.Client.Core.Prefetch;

/// <summary>Tiến độ tải trước — tệp xong + byte xong / tổng byte.</summary>
public sealed record PrefetchProgress(int Done, int Total, long BytesDone, long BytesTotal)
{
    /// <summary>
    /// An empty total counts as complete, so a subject with no bytes reports 100 rather than
    /// dividing by zero.
    /// </summary>
    public double Percent => BytesTotal > 0 ? BytesDone * 100.0 / BytesTotal : 100;
}
