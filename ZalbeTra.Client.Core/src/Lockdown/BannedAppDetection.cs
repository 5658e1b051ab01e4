/*
 * Defines what the lockdown treats as forbidden: a catalog of banned programs, each with a label,
 * a kind and one or more Windows process names, plus a filter for the key presses a kiosk
 * swallows. BannedAppGuard builds its lookup from this catalog by passing every name through
 * NormalizeName into a case-insensitive dictionary, then uses the kind to decide how far the ban
 * reaches. KioskKeys stands apart: a caller supplies a virtual-key code and the current Alt and
 * Ctrl state, and gets back whether to block that press.
 */
using System;
using System.Collections.Generic;

namespace ZalbeTra.Client.Core.Lockdown
{

    /// <summary>
    /// One banned program — its display label, its kind and its Windows match keys (process
    /// names without extension).
    /// </summary>
    public sealed record BannedApp(string Label, BannedAppKind Kind, params string[] Names);

    /// <summary>
    /// The built-in banned list.
    /// </summary>
    public static class BannedApps
    {
        /// <summary>
        /// The kind sets the reach in BannedAppGuard: Remote entries are ended in any session,
        /// SystemTool entries only in the guard's own session and only when they have a main
        /// window, and App entries only in the guard's own session. Names are matched
        /// case-insensitively after NormalizeName, so spaces and dots inside a name, as in "ollama
        /// app" or "whatsapp.root", are kept and must match exactly. If the same name were listed
        /// under two entries, the guard's dictionary would keep the later one.
        /// </summary>
        public static readonly IReadOnlyList<BannedApp> All = new BannedApp[]
        {
            new BannedApp("Chrome", BannedAppKind.App, "chrome"),
            new BannedApp("Edge", BannedAppKind.App, "msedge"),
            new BannedApp("Firefox", BannedAppKind.App, "firefox"),
            new BannedApp("Cốc Cốc", BannedAppKind.App, "browser"),
            new BannedApp("Brave", BannedAppKind.App, "brave"),
            new BannedApp("Opera", BannedAppKind.App, "opera"),
            new BannedApp("Vivaldi", BannedAppKind.App, "vivaldi"),
            new BannedApp("Chromium", BannedAppKind.App, "chromium"),
            new BannedApp("Internet Explorer", BannedAppKind.App, "iexplore"),
            new BannedApp("Arc", BannedAppKind.App, "arc"),
            new BannedApp("Zalo", BannedAppKind.App, "zalo", "zalocap", "zalocall"),
            new BannedApp("Messenger", BannedAppKind.App, "messenger"),
            new BannedApp("Telegram", BannedAppKind.App, "telegram"),
            new BannedApp("Discord", BannedAppKind.App, "discord"),
            new BannedApp("Microsoft Teams", BannedAppKind.App, "teams", "ms-teams"),
            new BannedApp("Zoom", BannedAppKind.App, "zoom"),
            new BannedApp("Skype", BannedAppKind.App, "skype", "skypeapp"),
            new BannedApp("Slack", BannedAppKind.App, "slack"),
            new BannedApp("Viber", BannedAppKind.App, "viber"),
            new BannedApp("WhatsApp", BannedAppKind.App, "whatsapp", "whatsapp.root"),
            new BannedApp("LINE", BannedAppKind.App, "line"),
            new BannedApp("KakaoTalk", BannedAppKind.App, "kakaotalk"),
            new BannedApp("Signal", BannedAppKind.App, "signal"),
            new BannedApp("WeChat", BannedAppKind.App, "wechat", "weixin"),
            new BannedApp("QQ", BannedAppKind.App, "qq"),
            new BannedApp("Lark", BannedAppKind.App, "lark", "feishu"),
            new BannedApp("Webex", BannedAppKind.App, "webex", "webexhost"),
            new BannedApp("Remote Desktop", BannedAppKind.Remote, "mstsc"),
            new BannedApp("UltraViewer", BannedAppKind.Remote, "ultraviewer", "ultraviewerservice", "ultraviewer_service", "ultraviewer_desktop"),
            new BannedApp("TeamViewer", BannedAppKind.Remote, "teamviewer", "teamviewer_service", "teamviewer_desktop", "tv_w32", "tv_x64"),
            new BannedApp("AnyDesk", BannedAppKind.Remote, "anydesk", "anydeskmsi", "anydesk_agent"),
            new BannedApp("RustDesk", BannedAppKind.Remote, "rustdesk"),
            new BannedApp("VNC", BannedAppKind.Remote, "vncviewer", "vncserver", "winvnc", "winvnc4", "tvnserver", "tvnviewer", "ultravnc", "realvnc", "tightvnc"),
            new BannedApp("Radmin", BannedAppKind.Remote, "radmin", "rserver3"),
            new BannedApp("Chrome Remote Desktop", BannedAppKind.Remote, "remoting_host"),
            new BannedApp("Splashtop", BannedAppKind.Remote, "srservice", "srmanager", "srserver", "strwinclt"),
            new BannedApp("Parsec", BannedAppKind.Remote, "parsec", "parsecd"),
            new BannedApp("DWService", BannedAppKind.Remote, "dwagent", "dwagsvc"),
            new BannedApp("ToDesk", BannedAppKind.Remote, "todesk", "todesk_service"),
            new BannedApp("Sunlogin", BannedAppKind.Remote, "sunloginclient"),
            new BannedApp("Quick Assist", BannedAppKind.Remote, "quickassist"),
            new BannedApp("LogMeIn", BannedAppKind.Remote, "logmein", "lmiguardiansvc"),
            new BannedApp("Ammyy Admin", BannedAppKind.Remote, "aa_v3"),
            new BannedApp("Supremo", BannedAppKind.Remote, "supremo", "supremoservice"),
            new BannedApp("ChatGPT", BannedAppKind.App, "chatgpt"),
            new BannedApp("Claude", BannedAppKind.App, "claude"),
            new BannedApp("Copilot", BannedAppKind.App, "copilot", "m365copilot"),
            new BannedApp("Perplexity", BannedAppKind.App, "perplexity"),
            new BannedApp("Ollama", BannedAppKind.App, "ollama", "ollama app"),
            new BannedApp("LM Studio", BannedAppKind.App, "lmstudio", "lm studio"),
            new BannedApp("Snipping Tool", BannedAppKind.App, "snippingtool", "screensketch", "screenclippinghost"),
            new BannedApp("OBS", BannedAppKind.App, "obs", "obs32", "obs64"),
            new BannedApp("Bandicam", BannedAppKind.App, "bandicam", "bdcam"),
            new BannedApp("Camtasia", BannedAppKind.App, "camtasia", "camtasiastudio", "camrecorder"),
            new BannedApp("ScreenRec", BannedAppKind.App, "screenrec"),
            new BannedApp("ShareX", BannedAppKind.App, "sharex"),
            new BannedApp("Greenshot", BannedAppKind.App, "greenshot"),
            new BannedApp("Lightshot", BannedAppKind.App, "lightshot"),
            new BannedApp("Snagit", BannedAppKind.App, "snagit32", "snagiteditor"),
            new BannedApp("ScreenToGif", BannedAppKind.App, "screentogif"),
            new BannedApp("Gyazo", BannedAppKind.App, "gyazo"),
            new BannedApp("Loom", BannedAppKind.App, "loom"),
            new BannedApp("Task Manager", BannedAppKind.SystemTool, "taskmgr"),
            new BannedApp("Process Hacker", BannedAppKind.SystemTool, "processhacker"),
            new BannedApp("Command Prompt", BannedAppKind.SystemTool, "cmd"),
            new BannedApp("PowerShell", BannedAppKind.SystemTool, "powershell", "pwsh"),
            new BannedApp("Windows Terminal", BannedAppKind.SystemTool, "wt", "windowsterminal"),
            new BannedApp("Registry Editor", BannedAppKind.SystemTool, "regedit"),
            new BannedApp("Settings", BannedAppKind.SystemTool, "systemsettings"),
            new BannedApp("Sticky Keys", BannedAppKind.SystemTool, "sethc"),
            new BannedApp("Display Switch", BannedAppKind.SystemTool, "displayswitch"),
            new BannedApp("Cheat Engine", BannedAppKind.SystemTool, "cheatengine"),
            new BannedApp("Debugger", BannedAppKind.SystemTool, "ollydbg", "x64dbg", "x32dbg"),
            new BannedApp("Máy ảo", BannedAppKind.SystemTool, "vmware", "vmplayer", "virtualbox", "virtualboxvm"),
        };

        // Windows process names carry no file extension; admins type the file name (mstsc.exe).
        public static string NormalizeName(string name)
        {
            // Trimming comes first, so an input such as "  mstsc.exe " still loses its extension
            // and becomes "mstsc".
            name = name.Trim();
            // At most one extension is removed, and the check ignores case: "MSTSC.EXE" becomes
            // "MSTSC", and "a.exe.dll" becomes "a.exe". The remaining text keeps its case, which
            // works because the guard compares names case-insensitively.
            foreach (var ext in new[] { ".exe", ".dll" })
                if (name.EndsWith(ext, System.StringComparison.OrdinalIgnoreCase))
                    return name[..^ext.Length];
            // A name without either extension comes back only trimmed. Empty or all-whitespace
            // input comes back as an empty string.
            return name;
        }
    }

    /// <summary>
    /// Key combinations the kiosk swallows: the Windows keys, Print Screen, Alt+Tab, Alt+Esc,
    /// Alt+F4, Alt+Space and Ctrl+Esc.
    /// </summary>
    public static class KioskKeys
    {
        /// <summary>
        /// These are Windows virtual-key codes in decimal. Tab is 0x09, Escape 0x1B, Space 0x20,
        /// Snapshot 0x2C, F4 0x73, and the left and right Windows keys are 0x5B and 0x5C.
        /// </summary>
        private const uint VkTab = 9u;
        private const uint VkEscape = 27u;
        private const uint VkSpace = 32u;
        private const uint VkSnapshot = 44u;
        private const uint VkF4 = 115u;
        private const uint VkLeftWin = 91u;
        private const uint VkRightWin = 92u;

        /// <summary>
        /// The result depends only on the key code and the two modifier flags. Shift and the key-up
        /// or key-down state play no part, so the caller must pass the Alt and Ctrl state it tracks
        /// for that press.
        /// </summary>
        public static bool ShouldBlock(uint vkCode, bool alt, bool ctrl)
        {
            // Print Screen and both Windows keys are blocked whatever modifiers are held.
            if (vkCode == VkSnapshot || vkCode is VkLeftWin or VkRightWin) return true;
            // The pattern `is A or B` binds tighter than &&, so this reads as alt && (vkCode is
            // Tab, Escape, Space or F4). For example, Alt+F4 gives vkCode 115 with alt true and is
            // blocked, while F4 alone falls through.
            if (alt && vkCode is VkTab or VkEscape or VkSpace or VkF4) return true;
            // Only Ctrl+Escape is blocked among Ctrl combinations. For example, vkCode 9 with ctrl
            // true and alt false reaches this line and returns false, so Ctrl+Tab passes through.
            return ctrl && vkCode == VkEscape;
        }

    }
}
