using System;
using System.IO;

namespace ZalbeTra.Client.Core.Lockdown;

/// <summary>Log phía client khi thi khóa máy, trong LocalApplicationData của người dùng (tự tạo thư mục nếu thiếu).</summary>
public static class LockdownLog
{
    /// <summary>
    /// Write never throws for IO or permission failures, so a log that can't be written can't stop
    /// an exam check.
    /// </summary>
    public static void Write(string examLabel, string message)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeTraExam");
            // CreateDirectory does nothing if the folder is already there, so calling it on every
            // write costs little.
            Directory.CreateDirectory(dir);
            // Timestamps use local time to the second, one line per call.
            File.AppendAllText(Path.Combine(dir, "lockdown.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {examLabel}: {message}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
