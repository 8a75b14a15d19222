/*
 * Collects Windows helpers for a cleanup run. ExplorerRestarter uses the Restart Manager to stop
 * the processes that hold a set of files, but only when every one of them is Explorer. It keeps
 * that session open in a static field, and a later Restart call relaunches the processes and ends
 * the session. PopupWatcher records the top-level windows that exist when it is built, then checks
 * each new visible window from another process every 500 ms: it clicks a confirm button in
 * matching dialog windows or posts WM_CLOSE to windows with matching titles. UninstallEntry and
 * ScanResult hold scan findings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

#pragma warning disable CA1416 // 이 프로젝트는 Windows 전용

namespace AltoolsCleaner {
public static class ExplorerRestarter
{
    const int ERROR_MORE_DATA = 234;
    const uint RmForceShutdown = 0x00000001;
    /// <summary>
    /// Session handle left open after a successful shutdown, so Restart can relaunch through it;
    /// zero means nothing is pending.
    /// </summary>
    static uint _pending;

    enum RM_APP_TYPE
    {
        RmUnknownApp = 0, RmMainWindow = 1, RmOtherWindow = 2, RmService = 3,
        RmExplorer = 4, RmConsole = 5, RmCritical = 1000
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RM_UNIQUE_PROCESS { public int dwProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        /// <summary>
        /// The fixed lengths keep the managed layout equal to the native structure, so each element
        /// of the array passed to RmGetList lines up.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
        public RM_APP_TYPE ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        /// <summary>
        /// Marshaled as a 4-byte Win32 BOOL, not a 1-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);
    [DllImport("rstrtmgr.dll")]
    static extern int RmEndSession(uint pSessionHandle);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
        uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);
    [DllImport("rstrtmgr.dll")]
    static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
        [In, Out] RM_PROCESS_INFO[] rgAffectedApps, out uint lpdwRebootReasons);
    [DllImport("rstrtmgr.dll")]
    static extern int RmShutdown(uint dwSessionHandle, uint lActionFlags, IntPtr fnStatus);
    [DllImport("rstrtmgr.dll")]
    static extern int RmRestart(uint dwSessionHandle, int dwRestartFlags, IntPtr fnStatus);

    // 파일을 붙잡고 있는 프로세스들만 조용히 끈다 (주로 explorer)
    public static bool TryRestartFor(List<string> lockedFiles, out string message)
    {
        message = null;
        // A null or empty list returns before any session is opened, so there is nothing for the
        // finally block to close.
        if (lockedFiles == null || lockedFiles.Count == 0) { message = "사용 중인 파일 없음"; return false; }
        uint handle;
        string key = Guid.NewGuid().ToString("N");
        int res = RmStartSession(out handle, 0, key);
        if (res != 0) { message = "재시작 관리자를 시작하지 못함 (" + res + ")"; return false; }
        // From here the finally block ends the session on every return path unless handle has been
        // zeroed.
        try
        {
            // Paths that differ only in case, such as "C:\a.dll" and "c:\A.DLL", are registered
            // once.
            string[] files = lockedFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            res = RmRegisterResources(handle, (uint)files.Length, files, 0, null, 0, null);
            if (res != 0) { message = "파일 등록 실패 (" + res + ")"; return false; }

            uint needed = 0, reported = 0, reboot;
            // With a null array and a capacity of zero, this call only reports the count; when any
            // process holds a file it returns ERROR_MORE_DATA and sets needed.
            res = RmGetList(handle, out needed, ref reported, null, out reboot);
            if (res == ERROR_MORE_DATA)
            {
                var procs = new RM_PROCESS_INFO[needed];
                // On input, reported gives the array capacity; on return it holds how many entries
                // were filled, which may be fewer than needed.
                reported = needed;
                res = RmGetList(handle, out needed, ref reported, procs, out reboot);
                if (res != 0) { message = "붙잡은 프로그램 확인 실패 (" + res + ")"; return false; }
                var names = procs.Take((int)reported).Select(a => a.strAppName + " (" + a.ApplicationType + ")").ToList();
                // Goes ahead only if at least one process was reported and all of them are
                // Explorer; for example, Explorer plus a console app makes it refuse and list both
                // names.
                if (!(reported > 0 && procs.Take((int)reported).All(a => a.ApplicationType == RM_APP_TYPE.RmExplorer)))
                {
                    message = "탐색기 말고 다른 프로그램이 파일을 쓰는 중이라 다시 시작하지 않음: " + string.Join(", ", names);
                    return false;
                }
            }
            else if (res == 0 && needed == 0) { message = "파일을 붙잡은 프로그램을 찾지 못함"; return false; }
            else if (res != 0) { message = "붙잡은 프로그램 확인 실패 (" + res + ")"; return false; }

            // RmForceShutdown shuts the processes down even if they do not respond to the shutdown
            // request.
            res = RmShutdown(handle, RmForceShutdown, IntPtr.Zero);
            if (res != 0)
            {
                message = "탐색기를 끄지 못함 (" + res + ")";
                // Tries to bring back anything already stopped while the session is still open;
                // the finally block then ends it.
                RmRestart(handle, 0, IntPtr.Zero);
                return false;
            }

            // Pauses 1500 ms after the shutdown before reporting success.
            Thread.Sleep(1500);
            _pending = handle;
            // Zeroing the local handle keeps the finally block from closing the session, because
            // RmRestart needs it open.
            handle = 0; // RmEndSession 은 Restart 를 부른 뒤로 미룬다
            message = "탐색기를 잠깐 껐습니다";
            return true;
        }
        finally
        {
            if (handle != 0) RmEndSession(handle);
        }
    }

    // 세션을 닫기 전에 다시 켠다
    public static string Restart()
    {
        // Null means either nothing was pending or the restart succeeded; only a failure returns
        // text.
        if (_pending == 0) return null;
        uint handle = _pending;
        // Cleared before the restart, so a second call does nothing even if this restart fails.
        _pending = 0;
        try
        {
            int r = RmRestart(handle, 0, IntPtr.Zero);
            return r == 0 ? null : "탐색기를 다시 켜지 못함 (" + r + ") — 작업 표시줄이 안 보이면 Ctrl+Shift+Esc > 새 작업 실행 > explorer";
        }
        finally { RmEndSession(handle); }
    }
}

// 이스트소프트 화면에 떠 있는 광고창
//   zum닷컴 창은 닫고, ESTsoft 가 낸 창의 확인 칸(예·확인)은 누른다.
public sealed class PopupWatcher : IDisposable
{
    /// <summary>
    /// Each entry is matched as a case-insensitive substring anywhere in a window title.
    /// </summary>
    static readonly string[] CloseTitles = { "zum.com", "ZUM", "이스트소프트", "ESTsoft", "알툴즈", "설문" };
    /// <summary>
    /// The order sets priority: FindButton tries each label against all buttons before moving on,
    /// so a dialog showing both "OK" and "Yes" gets "Yes" clicked.
    /// </summary>
    static readonly string[] YesButtons = { "예(&Y)", "예", "&Yes", "Yes", "확인", "OK", "&OK" };

    delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hWnd, StringBuilder s, int max);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hWnd, StringBuilder s, int max);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr w, IntPtr l);
    const uint WM_CLOSE = 0x0010, BM_CLICK = 0x00F5;

    readonly Action<string> _log;
    /// <summary>
    /// Windows present at construction are never acted on.
    /// </summary>
    readonly HashSet<IntPtr> _before = new HashSet<IntPtr>();
    /// <summary>
    /// Windows already clicked or closed, so each one is acted on at most once.
    /// </summary>
    readonly HashSet<IntPtr> _handled = new HashSet<IntPtr>();
    /// <summary>
    /// Serializes timer callbacks, which can overlap on pool threads, with each other and with
    /// Dispose.
    /// </summary>
    readonly object _lock = new object();
    readonly Timer _timer;
    readonly uint _myPid = (uint)Process.GetCurrentProcess().Id;
    bool _disposed;

    public PopupWatcher(Action<string> log)
    {
        _log = log;
        // The snapshot is filled before the timer exists, so no tick can run against a partial
        // set.
        foreach (var h in TopWindows()) _before.Add(h);
        // The first tick comes after 500 ms, then one every 500 ms.
        _timer = new Timer(Tick, null, 500, 500);
    }

    void Tick(object state)
    {
        lock (_lock)
        {
            // A callback that was already queued when Dispose ran exits here.
            if (_disposed) return;
            try
            {
                foreach (var h in TopWindows())
                {
                    if (_before.Contains(h) || _handled.Contains(h) || !IsWindowVisible(h)) continue;
                    uint pid;
                    GetWindowThreadProcessId(h, out pid);
                    if (pid == _myPid) continue;
                    Handle(h);
                }
            }
            catch { }
        }
    }

    void Handle(IntPtr h)
    {
        string title = GetText(h), cls = GetClass(h);
        string path = ProcessPath(h);
        string proc = Path.GetFileName(path ?? "");
        // A null path makes this false. When MainModule could not be read, path is only the
        // process name plus ".exe", so all three tests run on that name.
        bool ours = path != null && (path.IndexOf("ESTsoft", StringComparison.OrdinalIgnoreCase) >= 0
            || proc.StartsWith("unins", StringComparison.OrdinalIgnoreCase)
            || proc.StartsWith("_iu", StringComparison.OrdinalIgnoreCase));

        // "#32770" is the standard Windows dialog class. The return skips the title check even
        // when no button is found, and such a window is not marked handled, so it is tried again
        // on the next tick.
        if (cls == "#32770" && ours)
        {
            IntPtr btn = FindButton(h);
            if (btn != IntPtr.Zero)
            {
                _handled.Add(h);
                // SendMessage waits until the button's thread has processed the click, so the log
                // line follows the click.
                SendMessage(btn, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                _log("팝업 [" + GetText(btn).Replace("&", "") + "] 누름: " + title);
            }
            return;
        }
        foreach (var t in CloseTitles)
            if (title.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _handled.Add(h);
                // PostMessage does not wait; because the window is already marked handled, it is
                // never closed twice even if it stays open.
                PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                _log("팝업 닫음: " + title + (proc.Length > 0 ? "  (" + proc + ")" : ""));
                return;
            }
    }

    // 창의 확인 칸을 찾는다
    static IntPtr FindButton(IntPtr dlg)
    {
        var buttons = new List<IntPtr>();
        // EnumChildWindows also visits nested children, so buttons inside group boxes count; the
        // class name must equal "Button" exactly.
        EnumChildWindows(dlg, (c, l) => { if (GetClass(c) == "Button") buttons.Add(c); return true; }, IntPtr.Zero);
        foreach (var want in YesButtons)
            foreach (var b in buttons)
                if (string.Equals(GetText(b).Trim(), want, StringComparison.OrdinalIgnoreCase))
                    return b;
        return IntPtr.Zero;
    }

    static List<IntPtr> TopWindows()
    {
        var list = new List<IntPtr>();
        EnumWindows((h, l) => { list.Add(h); return true; }, IntPtr.Zero);
        return list;
    }
    /// <summary>
    /// Titles longer than 511 characters come back cut off.
    /// </summary>
    static string GetText(IntPtr h) { var sb = new StringBuilder(512); GetWindowText(h, sb, sb.Capacity); return sb.ToString(); }
    static string GetClass(IntPtr h) { var sb = new StringBuilder(256); GetClassName(h, sb, sb.Capacity); return sb.ToString(); }

    static string ProcessPath(IntPtr h)
    {
        try
        {
            uint pid; GetWindowThreadProcessId(h, out pid);
            // If the process has exited, GetProcessById throws and the outer catch returns null;
            // if MainModule cannot be read, the inner catch falls back to the process name.
            using (var p = Process.GetProcessById((int)pid))
            {
                try { return p.MainModule.FileName; }
                catch { return p.ProcessName + ".exe"; }
            }
        }
        catch { return null; }
    }

    public void Dispose()
    {
        // Setting the flag under the lock means that once Dispose returns, no later tick does any
        // work; repeat calls do nothing.
        lock (_lock) { if (_disposed) return; _disposed = true; _timer.Dispose(); }
    }
}

// ============================================================
// 검사 결과
// ============================================================
public class UninstallEntry : INotifyPropertyChanged
{
    public string DisplayName { get; set; }
    public string Version { get; set; }
    public string Publisher { get; set; }
    public string RegistryPath { get; set; }
    public string UninstallString { get; set; }
    public string QuietUninstallString { get; set; }
    public string Kind { get; set; }
    public bool PerUser { get; set; }
    /// <summary>
    /// New entries start checked.
    /// </summary>
    bool _isChecked = true;
    public bool IsChecked { get { return _isChecked; } set { _isChecked = value; OnChanged("IsChecked"); } }
    /// <summary>
    /// Joins the version, the single Kind value "삭제 명령 없음", and a per-user marker with " · "; for
    /// example, Version "1.2" with PerUser true gives "버전 1.2 · 이 사용자만", and other Kind values are
    /// left out. Changes to these inputs raise no notification for Detail.
    /// </summary>
    public string Detail
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Version)) parts.Add("버전 " + Version);
            if (Kind == "삭제 명령 없음") parts.Add(Kind);
            if (PerUser) parts.Add("이 사용자만");
            return string.Join(" · ", parts);
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Copying the handler first avoids a null call if the last subscriber leaves between the check
    /// and the call.
    /// </summary>
    void OnChanged(string n) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
}

public class ScanResult
{
    /// <summary>
    /// Derived: true whenever Excluded has at least one entry.
    /// </summary>
    public bool AlyacInstalled { get { return Excluded.Count > 0; } }
    public List<UninstallEntry> Programs = new List<UninstallEntry>();
    public List<UninstallEntry> Excluded = new List<UninstallEntry>();
    public List<string> Kept = new List<string>();                // 하는 일이 다른 ESTsoft — 건드리지 않는다
    public List<string> AlyacLeftovers = new List<string>();      // 알약(alyac) 남은 항목
    public List<string> RunningProcesses = new List<string>();
    public List<string> Folders = new List<string>();
    public List<string> RegistryKeys = new List<string>();
    public List<string> Shortcuts = new List<string>();
    public List<string> Warnings = new List<string>();
}
}
