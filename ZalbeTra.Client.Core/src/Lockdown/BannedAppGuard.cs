using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ZalbeTra.Client.Core.Lockdown
{
    /// <summary>
    /// Finds and ends banned programs (<see cref="BannedApps" /> is the policy and kind
    /// vocabulary). Windows only; elsewhere a scan finds nothing.
    /// </summary>
    public sealed class BannedAppGuard
    {
        private readonly bool _dryRun;
        private readonly int _selfId;
        private readonly int _selfSession;
        private readonly Dictionary<string, BannedApp> _byName = new Dictionary<string, BannedApp>(StringComparer.OrdinalIgnoreCase);

        // pid → original-filename cache (only processes in our own session are read).
        private readonly Dictionary<int, string> _originalNames = new Dictionary<int, string>();

        public BannedAppGuard(IEnumerable<BannedApp> catalog, bool dryRun = false)
        {
            // Every match key is normalized once here, so entries written as "mstsc.exe" match the
            // process name "mstsc".
            foreach (var app in catalog)
                foreach (var name in app.Names) _byName[BannedApps.NormalizeName(name)] = app;
            _dryRun = dryRun;
            // Only the id and session are kept, so the process handle is released at once.
            using var self = Process.GetCurrentProcess();
            _selfId = self.Id;
            _selfSession = self.SessionId;
        }

        /// <summary>Scan once; end current offenders.</summary>
        public BannedAppScan Scan()
        {
            if (!OperatingSystem.IsWindows()) return BannedAppScan.Empty; // Windows-only: no-op elsewhere
            Process[] all;
            try { all = Process.GetProcesses(); }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception) { return BannedAppScan.Empty; }
            // The sets hold each label once however many instances were found, sorted by current
            // culture for display.
            var closed = new SortedSet<string>(StringComparer.CurrentCulture);
            var stuck = new SortedSet<string>(StringComparer.CurrentCulture);
            var alive = new HashSet<int>();
            foreach (var p in all)
            {
                using (p)
                {
                    try
                    {
                        // The id is recorded before the self check so the cache prune below sees
                        // every live process.
                        alive.Add(p.Id);
                        if (p.Id == _selfId) continue;
                        var app = FindBanned(p);
                        if (app is null || !AppliesHere(p, app)) continue;
                        // A dry run counts as closed so the listing shows where the guard
                        // would have acted; stuck = offender that could not be ended.
                        if (_dryRun || TryClose(p)) closed.Add(app.Label);
                        else stuck.Add(app.Label);
                    }
                    catch (InvalidOperationException) { } // process exited mid-read
                }
            }
            // Entries for exited processes are dropped so a reused pid never inherits another
            // program's original filename.
            foreach (var pid in _originalNames.Keys.Where(id => !alive.Contains(id)).ToList()) _originalNames.Remove(pid);
            closed.ExceptWith(stuck); // a label with any instance left running is stuck, not closed
            return new BannedAppScan(closed.ToList(), stuck.ToList());
        }

        // Rename-proof: take a process by its reported name, else by the version-info
        // ORIGINAL filename.
        private BannedApp? FindBanned(Process process) =>
            _byName.TryGetValue(process.ProcessName, out var app) ? app :
            _byName.TryGetValue(OriginalName(process), out app) ? app :
            null;

        // Kind decides the reach: remote tools in any session; system tools only in our
        // session and only with a main window; everything else only in our session.
        private bool AppliesHere(Process process, BannedApp app) => app.Kind switch
        {
            BannedAppKind.Remote => true,
            BannedAppKind.SystemTool => process.SessionId == _selfSession && process.MainWindowHandle != IntPtr.Zero,
            _ => process.SessionId == _selfSession,
        };

        private string OriginalName(Process process)
        {
            if (_originalNames.TryGetValue(process.Id, out var cached)) return cached;
            var original = "";
            try
            {
                // only our own session is read
                if (process.SessionId == _selfSession && process.MainModule?.FileName is { } path)
                    original = BannedApps.NormalizeName(FileVersionInfo.GetVersionInfo(path).OriginalFilename ?? "");
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException or IOException) { }
            _originalNames[process.Id] = original;
            return original;
        }

        private static bool TryClose(Process process)
        {
            // Kill ends only this process, not its children; still running after 2 s counts as
            // stuck.
            try { process.Kill(); return process.WaitForExit(2000); }
            catch (InvalidOperationException) { return true; } // already gone
            catch (Exception) { try { return process.HasExited; } catch (Exception) { return false; } } // denied/refused: stuck
        }
    }
}
