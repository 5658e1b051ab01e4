namespace ZalbeTra.Server.Core.Practical;

public static class PracticalDefaults {
  // Mẫu bỏ qua mặc định.
  public static readonly string[] IgnorePatterns =
    { "*.exe", "*.dll", "*.bin", "*.msi", "*.bat", "*.cmd", "*.com", "*.scr", "*.ps1",
      "*.tmp", "*.temp", "*.log", "*.obj", "*.pdb", "*.lock", "~$*", ".git/*", "node_modules/*",
      "bin/*", "obj/*", ".vs/*", ".vscode/*", "Thumbs.db", "desktop.ini" };

  // Trình duyệt.
  public static readonly string[] BrowserProcesses =
    { "chrome", "msedge", "firefox", "brave", "opera", "iexplore", "vivaldi", "chromium", "browser" };

  // Blacklist = trình duyệt, ứng dụng liên lạc, điều khiển từ xa, AI và quay/chụp màn hình.
  public static readonly string[] ProcessBlacklist = BrowserProcesses.Concat(new[] {
    "zalo", "telegram", "discord", "teams", "zoom", "slack", "skype", "messenger", "viber",
    "whatsapp", "line", "mstsc", "teamviewer", "anydesk", "rustdesk", "ultraviewer",
    "vncviewer", "chatgpt", "ollama", "lmstudio", "copilot", "obs64", "obs", "bandicam",
    "camtasia", "snippingtool", "screenrec" }).ToArray();

  // Danh sách hiệu lực = mặc định − ứng dụng được phép (cấu hình).
  public static string[] EffectiveBlacklist(string allowedCsv) {
    // The set is case-insensitive, so "Zalo" in the config removes "zalo" from the list.
    var allowed = SplitApps(allowedCsv).ToHashSet(StringComparer.OrdinalIgnoreCase);
    // With nothing allowed, the shared default array itself is returned; callers must not modify
    // it.
    return allowed.Count == 0
      ? ProcessBlacklist
      : ProcessBlacklist.Where(p => !allowed.Contains(p)).ToArray();
  }

  // Tên thường không kèm ".exe": "zalo" và "zalo.exe" là cùng một ứng dụng.
  public static IEnumerable<string> SplitApps(string csv) =>
    (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
      .Select(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        ? a[..^4]
        : a)
      .Where(a => a.Length > 0);

  // Danh sách bỏ qua của kỳ (dấu phẩy, glob). Rỗng → IgnorePatterns.
  public static string[] ParseIgnore(string csv) =>
    string.IsNullOrWhiteSpace(csv)
      ? IgnorePatterns
      : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

  // Bỏ qua file rác. Glob không phân biệt hoa thường (phải gồm cả "~$x.docx").
  // "a/*" là "tất cả trong a" — cũng bỏ tệp nằm ở thư mục con, ở bất kỳ cấp nào.
  public static bool IsIgnored(string relPath, IReadOnlyList<string> patterns) {
    // Backslashes become slashes so Windows paths match the same patterns as forward-slash ones.
    var p = relPath.Replace('\\', '/');
    var name = Path.GetFileName(p);
    foreach (var raw in patterns) {
      var pat = raw.Trim();
      if (pat.Length == 0) continue;
      if (pat.EndsWith("/*")) {
        var dir = pat[..^2];
        if (p.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase)
            || p.Contains("/" + dir + "/", StringComparison.OrdinalIgnoreCase)) return true;
        continue;
      }
      // Matching the bare file name lets "*.log" catch "sub/a.log"; matching the whole path lets a
      // pattern containing '/' apply.
      if (Glob(name, pat) || Glob(p, pat)) return true;
    }
    return false;
  }

  // Glob: ? = một ký tự, * = mọi chuỗi ký tự; không phân biệt hoa thường.
  private static bool Glob(string text, string pattern) {
    int ti = 0, pi = 0, star = -1, match = 0;
    while (ti < text.Length) {
      // '?' is checked before '*', so a literal '*' in the text is never matched as a plain
      // character.
      if (pi < pattern.Length && (pattern[pi] == '?' || char.ToLowerInvariant(pattern[pi]) == char.ToLowerInvariant(text[ti]))) { ti++; pi++; continue; }
      if (pi < pattern.Length && pattern[pi] == '*') { star = pi++; match = ti; continue; }
      // Backtracking: retry after the last '*', letting it absorb one more character of text.
      if (star != -1) { pi = star + 1; ti = ++match; continue; }
      return false;
    }
    while (pi < pattern.Length && pattern[pi] == '*') pi++;
    return pi == pattern.Length;
  }
}
