using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalbeTra.Server.Core;

/// <summary>
/// Mã máy của server (lưu riêng, để không đụng file state/ của client). Thư mục dùng chung mọi phiên bản.
/// </summary>
public static class MachineIdentity
{
    private static string? _cached;
    private static string Dir => LicensePaths.Dir;

    private static string FilePath => Path.Combine(Dir, "machine.id");

    /// <summary>
    /// Computed once per process, so later edits to machine.id are not seen until restart.
    /// </summary>
    public static string Current => _cached ??= GetOrCreate();

    private static string GetOrCreate()
    {
        // If the directory cannot be read or written, this falls back to a hash of the machine
        // name alone, which is stable across runs but never stored.
        try
        {
            // A non-empty stored id always wins. An empty file is replaced by a fresh id.
            if (File.Exists(FilePath)) { var t = File.ReadAllText(FilePath).Trim(); if (t.Length > 0) return t; }
            Directory.CreateDirectory(Dir);
            // The random GUID makes the id unique per install rather than derivable from the
            // machine name. The result is 64 lowercase hex characters.
            var fresh = Sha256Hex(Guid.NewGuid().ToString("N") + "|" + Environment.MachineName);
            File.WriteAllText(FilePath, fresh);
            return fresh;
        }
        catch { return Sha256Hex(Environment.MachineName); }
    }

    private static string Sha256Hex(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
}

/// <summary>
/// Đồng hồ một chiều: lưu mốc giờ lớn nhất đã thấy, để việc lùi giờ máy không kéo dài được hạn bản quyền.
/// </summary>
public static class TimeRatchet
{
    private static string Dir => LicensePaths.Dir;
    private static string AnchorPath => Path.Combine(Dir, "time.anchor");

    /// <summary>Giờ hiện tại, nhưng không bao giờ lùi về trước mốc đã lưu.</summary>
    public static DateTime EffectiveNow()
    {
        var now = DateTime.Now;
        var anchor = Read();
        // Every later reading moves the anchor forward, so a clock set back gets the stored time
        // instead.
        if (now > anchor) { Write(now); return now; }
        return anchor;
    }

    /// <summary>Đẩy mốc lên theo giờ nhận được từ nơi khác (nếu mới hơn).</summary>
    public static void Seed(DateTime serverNow)
    {
        if (serverNow > Read()) Write(serverNow);
    }

    private static DateTime Read()
    {
        try
        {
            // A missing or unparsable anchor reads as DateTime.MinValue, so the current time wins
            // and is stored.
            return File.Exists(AnchorPath) && DateTime.TryParse(File.ReadAllText(AnchorPath).Trim(), out var t)
                ? t : DateTime.MinValue;
        }
        catch { return DateTime.MinValue; }
    }

    private static void Write(DateTime t)
    {
        // Write failures are ignored: the live clock is still returned, only not remembered.
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(AnchorPath, t.ToString("O"));
        }
        catch { }
    }
}

/// <summary>
/// Bản quyền — bản server.
///
/// Server này là bên DÙNG token: nó giải mã và hiển thị, nhưng KHÔNG có khóa ký. Do đó:
///  • Không có hàm sinh token — một bản server bị lộ không thể tự cấp quyền.
///  • Chỉ giữ khóa PUBLIC, dùng để kiểm tra chữ ký do website phát sinh.
///
/// Server chỉ đọc/ghi file token, ngoài ra không đụng vào gì.
/// </summary>
public sealed class LicenseService
{
    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA291Sy35Hqk1WLEsxvOjQ\nfjxwOmmttMTtfpe9HV4+IER7Ii3xMzdXi6Vb8T1DITHo3S4S9M528WyPUBC5QLfZ\n+J6i0MXGGbAIDfRIVsVo0UpBlfK8QgW7pWfl2nGnpMLZZ7+yuz9jASdEiOD8q23I\n6uJVbNYq2gnpt2qQIz/7g+S+DJfMrxzd9n3EHNKC2W4mMAZvK/Fz5FeNcXyu3ljk\nhtUfvK6nAJQQm8P+PpN3DUjMU6/WtOh2xXRCSEsvkLV0ghiVLwFFogGl/4BBavkN\now3nXEPrVlFR07nXwYePSXJOUUshULqChTUyN6f+S2sSVZY72tjCsrUO0CsXwUH4\nTwIDAQAB\n-----END PUBLIC KEY-----";

    /// <summary>
    /// This is also the limit whenever no token is installed or the token is rejected.
    /// </summary>
    public const int FreeMaxConcurrent = 20;
    public bool IsLicensed { get; private set; }
    public DateTime? ExpiresAt { get; private set; }

    /// <summary>Mã bản quyền (trường "lic") — null khi đang chạy Free.</summary>
    public string? LicenseKey { get; private set; }

    /// <summary>Lý do token bị từ chối — null nếu không có token hoặc token hợp lệ.</summary>
    public string? RejectReason { get; private set; }
    /// <summary>Khác null khi license đã hết hạn — là ngày hết hạn.</summary>
    public DateTime? ExpiredOn { get; private set; }

    /// <summary>Mã máy của server này.</summary>
    public string MachineId => MachineIdentity.Current;
    public int MaxConcurrent { get; private set; } = FreeMaxConcurrent;
    public IReadOnlyCollection<string> Features { get; private set; } = Array.Empty<string>();
    public string PlanName { get; private set; } = "Miễn phí";

    public LicenseService() => Refresh();

    public bool Has(string feature) => Features.Contains(feature);

    /// <summary>Số ngày còn lại — null nếu không có hạn (vĩnh viễn).</summary>
    public int? DaysLeft => ExpiresAt is { } e ? (e.Date - DateTime.Now.Date).Days : null;

    /// <summary>Gọi trước khi hiển thị — nếu đã hết hạn thì tự rơi về Free.</summary>
    public void RefreshIfExpired()
    {
        // Uses the ratcheted clock, so setting the machine clock back does not keep an expired
        // licence active.
        if (ExpiresAt is { } e && TimeRatchet.EffectiveNow() > e) Refresh();
    }

    /// <summary>
    /// Cài token lên server này: ghi file rồi đọc lại.
    /// </summary>
    public void InstallToken(string token)
    {
        Directory.CreateDirectory(Dir);
        // The token is stored even if it fails. Refresh then leaves Free with RejectReason set.
        File.WriteAllText(TokenPath, token.Trim());
        Refresh();
    }

    /// <summary>Token đang lưu trên máy server — null nếu chưa có hoặc không đọc được.</summary>
    public string? RawToken
    {
        get
        {
            try { return File.Exists(TokenPath) ? File.ReadAllText(TokenPath).Trim() : null; }
            catch { return null; }
        }
    }

    /// <summary>
    /// Gỡ token, đưa về Free.
    /// </summary>
    public void RemoveToken()
    {
        try { if (File.Exists(TokenPath)) File.Delete(TokenPath); } catch { }
        try { if (File.Exists(InstallPath)) File.Delete(InstallPath); } catch { }
        Refresh();
    }

    /// <summary>
    /// Cài một FILE bản quyền — trả về null nếu cài được, hoặc lý do từ chối.
    /// File phải có chữ ký hợp lệ và trường "iid"; nếu sau khi cài vẫn không dùng được
    /// thì khôi phục lại token và file cài đặt cũ.
    /// </summary>
    public string? InstallFromFile(string token)
    {
        // All checks here run before anything is written, so a rejected file leaves the current
        // licence untouched.
        token = token.Trim();
        string? iid;
        try
        {
            var raw = VerifySignature(token);
            if (raw == null) return "File bản quyền không hợp lệ (chữ ký không khớp bản app này).";
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            iid = root.TryGetProperty("iid", out var iidEl) ? iidEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(iid)) return "Đây không phải file cài đặt bản quyền.";
            if (TryGetDate(root, "install_before", out var instBefore) && TimeRatchet.EffectiveNow() > instBefore)
                return $"File cài đặt đã quá hạn nhập ({instBefore:dd/MM/yyyy}). Tải file mới trên website ZalbeTra.";
            if (TryGetDate(root, "exp", out var exp) && TimeRatchet.EffectiveNow() > exp)
                return $"Bản quyền trong file đã hết hạn ngày {exp:dd/MM/yyyy}.";
        }
        catch { return "Không đọc được file bản quyền."; }

        Directory.CreateDirectory(Dir);
        // The old token and install file are kept so that a file which verifies but still fails
        // Refresh can be rolled back.
        var oldToken = RawToken;
        string? oldInstall = null;
        try { if (File.Exists(InstallPath)) oldInstall = File.ReadAllText(InstallPath); } catch { }
        // Line one holds the iid and line two the machine id, the layout IsFileInstalledHere
        // reads. It is written before Refresh because Refresh checks it.
        File.WriteAllText(InstallPath, iid + "\n" + MachineIdentity.Current);
        File.WriteAllText(TokenPath, token);
        Refresh();
        if (IsLicensed) return null;

        // Taken before restoring, because the Refresh after the restore overwrites RejectReason.
        var why = RejectReason ?? "File bản quyền không dùng được trên máy này.";
        // Khôi phục token và file cài đặt như trước khi nhập.
        if (oldToken == null) { try { File.Delete(TokenPath); } catch { } }
        else File.WriteAllText(TokenPath, oldToken);
        if (oldInstall == null) { try { File.Delete(InstallPath); } catch { } }
        else File.WriteAllText(InstallPath, oldInstall);
        Refresh();
        return why;
    }

    private static bool IsFileInstalledHere(string iid)
    {
        try
        {
            if (!File.Exists(InstallPath)) return false;
            // Carriage returns are stripped so a file with Windows line endings still matches. The
            // machine id is compared ignoring case.
            var lines = File.ReadAllText(InstallPath).Replace("\r", "").Split('\n');
            return lines.Length >= 2 && lines[0].Trim() == iid
                   && string.Equals(lines[1].Trim(), MachineIdentity.Current, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public void Refresh()
    {
        // Resetting to Free first means every early return below leaves Free values in place.
        SetFree();
        RejectReason = null;
        ExpiredOn = null;
        // Any read or parse failure ends in Free, with the exception message as the reason.
        try
        {
            if (!File.Exists(TokenPath)) return;
            var doc = VerifySignature(File.ReadAllText(TokenPath).Trim());
            if (doc == null) { RejectReason = "Chữ ký token không hợp lệ (khóa ký của máy chủ không khớp bản app này)."; return; }

            using var json = JsonDocument.Parse(doc);
            var root = json.RootElement;

            // Ràng máy: token PHẢI bind vào mã máy này.
            var mid = root.TryGetProperty("mid", out var midEl) ? midEl.GetString() : null;
            var iid = root.TryGetProperty("iid", out var iidEl) ? iidEl.GetString() : null;
            // A token without "mid" but with "iid" is a licence file and must match the local
            // install file. Any other token must carry a "mid" equal to this machine id, so one
            // with neither is rejected.
            if (string.IsNullOrEmpty(mid) && !string.IsNullOrEmpty(iid))
            {
                // File bản quyền: mỗi lần cài chỉ dùng được trên MỘT máy.
                if (!IsFileInstalledHere(iid)) { RejectReason = "File bản quyền này được nhập trên máy khác, không phải máy này."; return; }
            }
            else if (!string.Equals(mid, MachineIdentity.Current, StringComparison.OrdinalIgnoreCase))
            { RejectReason = "Token được cấp cho mã máy khác, không phải máy này."; return; }

            // Bắt buộc có cả "nbf" và "exp".
            var now = TimeRatchet.EffectiveNow();
            if (!TryGetDate(root, "nbf", out var nbf) || !TryGetDate(root, "exp", out var exp))
            { RejectReason = "Token thiếu hoặc sai định dạng ngày hiệu lực."; return; }
            // One day of slack: a token with nbf at 10:00 on the 2nd is accepted from 10:00 on the
            // 1st.
            if (now < nbf - NotBeforeTolerance)
            { RejectReason = $"Token có hiệu lực từ {nbf:dd/MM/yyyy HH:mm} nhưng giờ máy này đang là {now:dd/MM/yyyy HH:mm}. Kiểm tra lại ngày giờ của máy."; return; }
            if (now > exp)
            { RejectReason = $"Bản quyền đã hết hạn ngày {exp:dd/MM/yyyy}."; ExpiredOn = exp; return; }

            // A missing or non-numeric "max_concurrent" means no limit, not the Free limit. A
            // number outside int range throws, and the catch falls back to Free.
            MaxConcurrent = root.TryGetProperty("max_concurrent", out var mc) && mc.ValueKind == JsonValueKind.Number
                ? mc.GetInt32() : int.MaxValue;
            // Null entries are dropped. A non-string entry throws and leaves the service on Free.
            Features = root.TryGetProperty("features", out var f) && f.ValueKind == JsonValueKind.Array
                ? f.EnumerateArray().Select(x => x.GetString()).Where(x => x != null).Select(x => x!).ToArray() : Array.Empty<string>();
            // A missing or empty plan shows as "—".
            PlanName = root.TryGetProperty("plan", out var pl) && pl.GetString() is { Length: > 0 } plan ? plan : "—";
            LicenseKey = root.TryGetProperty("lic", out var lic) ? lic.GetString() : null;
            InstallId = string.IsNullOrEmpty(mid) ? iid : null;            ExpiresAt = exp;
            IsLicensed = true;
        }
        catch (Exception ex) { SetFree(); RejectReason = "Không đọc được token: " + ex.Message; }
    }

    /// <summary>
    /// Đọc một ngày từ trường chuỗi của payload — false nếu thiếu hoặc sai định dạng.
    /// </summary>
    private static bool TryGetDate(JsonElement root, string name, out DateTime value)
    {
        value = default;
        // Dates must be JSON strings in a form TryGetDateTime accepts. A numeric timestamp counts
        // as missing.
        return root.TryGetProperty(name, out var el)
               && el.ValueKind == JsonValueKind.String
               && el.TryGetDateTime(out value);
    }

    // Dung sai cho máy lệch giờ khi kiểm "nbf".
    private static readonly TimeSpan NotBeforeTolerance = TimeSpan.FromDays(1);

    private void SetFree()
    {
        MaxConcurrent = FreeMaxConcurrent;
        Features = Array.Empty<string>();
        IsLicensed = false;
        PlanName = "Miễn phí";
        ExpiresAt = null;
        LicenseKey = null;
        InstallId = null;
    }

    /// <summary>Trả phần payload (UTF-8 JSON) nếu chữ ký hợp lệ với khóa public — không cần khóa private.</summary>
    private static byte[]? VerifySignature(string token)
    {
        // The token layout is a base64url payload, a dot, then a base64url signature. Any other
        // number of dots is rejected.
        var parts = token.Split('.');
        if (parts.Length != 2) return null;
        var raw = FromB64Url(parts[0]);
        var sig = FromB64Url(parts[1]);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(PublicKeyPem);
        // The signature covers the decoded payload bytes, not the base64url text, using RSA PKCS#1
        // v1.5 with SHA-256.
        return rsa.VerifyData(raw, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? raw : null;
    }

    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores stripped padding: a 22-character segment gets "==" to reach 24. A length of 1
        // mod 4 is left alone and fails to decode, and both callers catch that failure.
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Created when the class is first initialized, reading the token files at that moment.
    /// </summary>
    public static LicenseService Shared { get; } = new();

    private static string Dir => LicensePaths.Dir;
    private static string TokenPath => Path.Combine(Dir, "license.token");
    private static string InstallPath => Path.Combine(Dir, "license.install");

    /// <summary>Mã file cài đặt (trường "iid") khi token là file bản quyền — null nếu không.</summary>
    public string? InstallId { get; private set; }

}
