/*
 * Runs the removal side of the cleaner: it stops listed processes, runs each app's registered
 * uninstall command silently, and removes leftover registry keys, folders and shortcuts, writing
 * every action to a RunLog. Uninstall turns a registered command into a silent one through
 * BuildCommand and SplitCommand, runs it hidden with a time limit through RunHidden, then waits
 * for the app's registry key to disappear and deletes it if it stays. CleanFolders tries each
 * folder up to three times: a direct delete, a retry after ExplorerRestarter restarts Explorer,
 * and finally a delete scheduled for the next reboot with MoveFileEx. Two flags decide what is
 * only simulated: DryRun covers every step, and LeftoversDryRun adds the three leftover-cleaning
 * steps alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace AltoolsCleaner
{
    /// <summary>
    /// 앱마다 준비된 자동 삭제 명령으로 지우고, 끝난 뒤 남은 찌꺼기를 지웁니다.
    /// 삭제 창의 버튼을 누르는 대신 실제 제거 명령을 직접 실행합니다.
    /// </summary>
    public class Cleaner
    {
        /// <summary>
        /// Supplies the process list for KillProcesses and the time limit for Uninstall.
        /// </summary>
        private readonly Settings _cfg;
        public bool DryRun { get; private set; }

        /// <summary>
        /// 정리 탭만의 시험. 켜면 정리 탭의 지우기만 시험으로 돌립니다.
        /// </summary>
        public bool LeftoversDryRun { get; set; }
        /// <summary>
        /// Only the registry, folder and shortcut steps read this; KillProcesses and Uninstall look
        /// at DryRun alone, so the leftovers flag never stops a real uninstall.
        /// </summary>
        private bool LeftDry { get { return DryRun || LeftoversDryRun; } }
        public RunLog Log { get; private set; }

        public Cleaner(Settings cfg, bool dryRun)
        {
            _cfg = cfg;
            DryRun = dryRun;
            // Each Cleaner opens its own log file, and that file's name and header mark it as a
            // trial when dryRun is set.
            Log = new RunLog(dryRun);
        }

        /// <summary>켜져 있는 프로그램을 끕니다.</summary>
        /// <remarks>
        /// /f : 강제 종료  /t : 함께 켜진 하위 프로그램까지
        /// </remarks>
        public StepResult KillProcesses()
        {
            var killed = new List<string>();
            var sw = Stopwatch.StartNew();

            // Entries are executable file names; the extension is dropped because
            // GetProcessesByName matches on the name without ".exe".
            foreach (string exe in _cfg.Processes)
            {
                string name = Path.GetFileNameWithoutExtension(exe);
                Process[] running;
                try { running = Process.GetProcessesByName(name); }
                catch { continue; }

                // Only the count is needed, so the Process objects are disposed at once.
                int count = running.Length;
                foreach (var p in running) p.Dispose();
                if (count == 0) continue;

                // This string is only for the log; the real call below passes the arguments
                // separately.
                string cmd = "taskkill /f /t /im \"" + exe + "\"";
                if (DryRun)
                {
                    Log.Add("[시험] 끌 예정: " + cmd);
                }
                else
                {
                    try
                    {
                        // The exit code of taskkill is not checked, so only an exception is logged
                        // as a failure.
                        RunHidden("taskkill.exe", "/f /t /im \"" + exe + "\"", 30);
                        Log.Add("끔: " + cmd);
                    }
                    catch (Exception ex) { Log.Add("끄기 실패: " + exe + " — " + ex.Message); }
                }
                // Added in trial mode too, so the result lists what would be stopped, for example
                // "x.exe (2개)".
                killed.Add(exe + " (" + count + "개)");
            }

            // Stopped processes get a second to exit before later steps touch their files, and
            // this wait happens only when something was really stopped.
            if (!DryRun && killed.Count > 0) Thread.Sleep(1000);

            // The step always reports success; failures to stop a process show up only in the log.
            return new StepResult
            {
                Name = "실행 중인 프로그램 끄기",
                Ok = true,
                Dry = DryRun,
                Outcome = killed.Count == 0 ? "켜져 있는 프로그램이 없었습니다."
                        : (DryRun ? "끌 예정: " : "껐습니다: ") + string.Join(", ", killed),
                Elapsed = sw.Elapsed,
            };
        }

        /// <summary>한 프로그램을 자동으로 삭제합니다.</summary>
        public StepResult Uninstall(UninstallEntry e)
        {
            var r = new StepResult { Name = e.DisplayName, Dry = DryRun };
            var sw = Stopwatch.StartNew();

            string exe, args;
            // No usable command means the entry is skipped and counted as a failure, never run.
            if (!BuildCommand(e, out exe, out args))
            {
                r.Ok = false;
                r.Outcome = "삭제 명령이 등록되어 있지 않아 건너뛰었습니다.";
                Log.Add("건너뜀: " + e.DisplayName + " — 삭제 명령 없음");
                return r;
            }

            // The quoted form is kept for display and logging, while the unquoted exe and args go
            // to RunHidden.
            r.Command = "\"" + exe + "\" " + args;

            if (DryRun)
            {
                r.Ok = true;
                r.Outcome = "실행할 명령: " + r.Command;
                Log.Add("[시험] " + e.DisplayName + "  →  " + r.Command);
                return r;
            }

            Log.Add("시작: " + e.DisplayName + "  →  " + r.Command);

            try
            {
                // The limit is in seconds and the message uses integer minutes, so 300 shows "5분"
                // and 90 shows "1분".
                int limit = _cfg.UninstallTimeoutSeconds;
                int? code = RunHidden(exe, args, limit);
                r.Elapsed = sw.Elapsed;

                // Null means RunHidden hit the limit and killed the process.
                if (code == null)
                {
                    r.Ok = false;
                    r.Outcome = "시간 초과 (" + (limit / 60) + "분)로 중단했습니다.";
                }
                else if (Array.IndexOf(OkCodes, code.Value) >= 0)
                {
                    // 삭제 명령이 끝나도 등록 항목이 잠깐 남는 앱이 있어, 없어질 때까지 잠시 기다립니다.
                    WaitUntilGone(e.RegistryPath, 120);
                    // Elapsed is measured again so that the wait for the key to go away is counted
                    // in the reported time.
                    r.Elapsed = sw.Elapsed;
                    r.Ok = true;
                    r.Outcome = CodeText(code.Value) + " · " + FormatTime(r.Elapsed);

                    // 그래도 등록 항목이 남아 있으면 지웁니다(Windows 설정 → 앱 목록에서 되살아나는 것을 막음).
                    string regErr;
                    // A return of 1 means the key was still there and has been deleted, 0 means it
                    // was already gone and adds nothing, and a negative value is logged only,
                    // leaving the step successful.
                    int regResult = DeleteRegistryKey(e.RegistryPath, out regErr);
                    if (regResult == 1) { r.Outcome += " · 남은 등록 정보도 지움"; Log.Add("등록 정보 지움: " + e.RegistryPath); }
                    else if (regResult < 0) Log.Add("등록 정보 지우기 실패: " + e.RegistryPath + " — " + regErr);
                }
                else
                {
                    r.Ok = false;
                    r.Outcome = CodeText(code.Value);
                }
            }
            catch (Exception ex)
            {
                // Failures to start the process, such as a missing uninstaller file, end up here.
                r.Ok = false;
                r.Outcome = "실행하지 못했습니다: " + ex.Message;
            }

            Log.Add((r.Ok ? "성공: " : "실패: ") + e.DisplayName + " — " + r.Outcome);
            return r;
        }

        /// <summary>남아 있는 레지스트리 항목을 지웁니다(정리 탭).</summary>
        public StepResult CleanRegistry(List<string> keys)
        {
            var r = new StepResult { Name = "남은 레지스트리 지우기", Dry = LeftDry };
            // An empty list succeeds without logging anything.
            if (keys.Count == 0) { r.Ok = true; r.Outcome = "남은 레지스트리가 없었습니다."; return r; }

            if (LeftDry)
            {
                foreach (string k in keys) Log.Add("[시험] 지울 레지스트리: " + k);
                r.Ok = true;
                r.Outcome = "지울 예정 " + keys.Count + "개:\n" + string.Join("\n", keys);
                return r;
            }

            var failed = new List<string>();
            int ok = 0;
            foreach (string k in keys)
            {
                string err;
                // A result of 0 (key already missing) counts as deleted, so only a negative result
                // is a failure.
                if (DeleteRegistryKey(k, out err) >= 0) { ok++; Log.Add("레지스트리 지움: " + k); }
                else { failed.Add(k); Log.Add("레지스트리 지우기 실패: " + k + " — " + err); }
            }
            r.Ok = failed.Count == 0;
            r.Outcome = ok + "개 지움"
                      + (failed.Count > 0 ? ", " + failed.Count + "개 실패:\n" + string.Join("\n", failed) : "");
            return r;
        }

        /// <summary>
        /// Any error while opening counts as "does not exist", so a key that cannot be read ends
        /// the wait in WaitUntilGone early.
        /// </summary>
        private static bool KeyExists(string fullPath)
        {
            try
            {
                string sub;
                using (var baseKey = Scanner.OpenBase(fullPath, out sub))
                {
                    if (baseKey == null) return false;
                    using (var k = baseKey.OpenSubKey(sub)) return k != null;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks once a second until the key is gone or the deadline passes, so 120 seconds means
        /// at most about 120 checks; it never throws and only logs if the key remains.
        /// </summary>
        private void WaitUntilGone(string regPath, int seconds)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (KeyExists(regPath) && DateTime.Now < deadline) Thread.Sleep(1000);
            if (KeyExists(regPath)) Log.Add("등록 정보가 아직 남아 있음 (계속 진행): " + regPath);
        }

        /// <summary>
        /// Returns 1 when the key was deleted, 0 when it was already missing, and -1 with a message
        /// when the path is not recognised or deletion throws.
        /// </summary>
        public static int DeleteRegistryKey(string fullPath, out string error)
        {
            error = null;
            try
            {
                string sub;
                using (var baseKey = Scanner.OpenBase(fullPath, out sub))
                {
                    if (baseKey == null) { error = "알 수 없는 경로"; return -1; }
                    using (var k = baseKey.OpenSubKey(sub)) { if (k == null) return 0; } // 이미 없음
                    // The key was just found, so the flag only stops a throw if it disappears in
                    // between.
                    baseKey.DeleteSubKeyTree(sub, false);
                    return 1;
                }
            }
            catch (Exception e) { error = e.Message; return -1; }
        }

        /// <summary>
        /// 수동 삭제: 등록된 제거 명령(UninstallString)으로 앱의 삭제기를 엽니다.
        /// 열었으면 null, 못 열었으면 안내 문구를 돌려줍니다.
        /// </summary>
        /// <remarks>
        /// UninstallString 에는 제거기 경로 + 명령 + 인수가 들어 있어 그대로 실행합니다.
        /// 등록 정보에서 지우지는 않습니다.
        /// </remarks>
        public static string OpenOwnUninstaller(UninstallEntry e)
        {
            // 등록된 명령을 경로·인수로 나눠 실행합니다(삭제기 화면이 뜸).
            string exe, args;
            // A null command becomes an empty string, which SplitCommand rejects, so the guidance
            // message is returned instead.
            if (!SplitCommand(e.UninstallString ?? "", out exe, out args))
                return "제거 명령이 등록되어 있지 않습니다. Windows 설정 > 앱에서 지워 주세요.";
            try
            {
                // Shell execution lets the uninstaller show its own window, unlike the hidden
                // RunHidden path.
                Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // ── 남은 폴더 ──
        // ① 숨김·읽기 전용: 지우기 전에 폴더 안의 속성을 풉니다(ClearAttributes).
        // ② 탐색기가 파일을 잡음: 잠긴 파일을 쥔 탐색기를 다시 시작한 뒤 한 번 더 지웁니다.
        // ③ 그래도 남은 사용 중 파일: MoveFileEx(..., MOVEFILE_DELAY_UNTIL_REBOOT) 로 재부팅 때 지웁니다.
        //    관리자 권한이 필요합니다.
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string existing, string newName, int flags);
        /// <summary>
        /// A null new name together with this flag asks Windows to delete the path at the next
        /// restart.
        /// </summary>
        private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        public StepResult CleanFolders(List<string> folders)
        {
            // Result lines are built so that scheduled and partially deleted folders are listed
            // apart from the success count.
            var r = new StepResult { Name = "남은 폴더 지우기", Dry = LeftDry };
            if (folders.Count == 0) { r.Ok = true; r.Outcome = "남은 폴더가 없었습니다."; return r; }

            if (LeftDry)
            {
                foreach (string f in folders) Log.Add("[시험] 지울 폴더: " + f);
                r.Ok = true;
                r.Outcome = "지울 예정 " + folders.Count + "개:\n" + string.Join("\n", folders);
                return r;
            }

            var partial = new List<string>();
            var pending = new List<string>();                  // 재부팅 때 지우도록 예약한 것
            // Keyed by folder with case ignored; each failed folder keeps the files that could not
            // be deleted on its last attempt.
            var lockedFiles = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            int ok = 0;

            // 1차: 바로 지웁니다.
            var failed = new List<KeyValuePair<string, string>>();
            foreach (string f in folders)
            {
                List<string> locked;
                string err = DeleteFolder(f, out locked);
                if (err == null) { ok++; Log.Add("폴더 지움: " + f); continue; }
                failed.Add(new KeyValuePair<string, string>(f, err));
                // Every failure stores an entry here, which the reboot step depends on.
                lockedFiles[f] = locked;
            }

            // 2차: 잠긴 파일을 쥔 탐색기를 다시 시작하고 남은 폴더를 한 번 더 지웁니다.
            var allLocked = lockedFiles.Values.SelectMany(x => x).ToList();
            // Explorer is restarted only when some folder reported specific locked files; failures
            // with no locked file skip straight to the final step.
            if (allLocked.Count > 0)
            {
                string lockers;
                // The text describing what held the files is logged whatever the outcome, and the
                // second pass runs only when the restart succeeded.
                bool restarted = ExplorerRestarter.TryRestartFor(allLocked, out lockers);
                Log.Add("탐색기 다시 시작: " + lockers);
                if (restarted)
                {
                    try
                    {
                        var still = new List<KeyValuePair<string, string>>();
                        foreach (var f in failed)
                        {
                            List<string> locked;
                            string err = DeleteFolder(f.Key, out locked);
                            if (err == null) { ok++; Log.Add("폴더 지움 (탐색기 다시 시작 뒤): " + f.Key); continue; }
                            still.Add(new KeyValuePair<string, string>(f.Key, err));
                            lockedFiles[f.Key] = locked;
                        }
                        // From here on, only folders that failed both passes remain, each with its
                        // most recent locked-file list.
                        failed = still;
                    }
                    finally
                    {
                        // 두 번째 시도가 어떻게 끝나든 탐색기를 다시 켭니다.
                        string reopen = ExplorerRestarter.Restart();
                        // Restart returns null on success, otherwise a message that is logged as
                        // is.
                        Log.Add(reopen == null ? "탐색기를 다시 켰습니다" : reopen);
                    }
                }
            }

            // 그래도 남은 것만 예약합니다.
            foreach (var f in failed)
            {
                // A lookup that cannot fail, because every entry in failed was given a locked
                // list.
                var locked = lockedFiles[f.Key];
                foreach (string x in locked) Log.Add("사용 중이라 못 지운 파일: " + x);

                // Scheduling needs at least one known locked file; a scheduled folder counts as
                // deleted in ok.
                if (locked.Count > 0 && ScheduleRebootDelete(f.Key, locked))
                {
                    ok++;
                    pending.Add(f.Key + "\n   (" + string.Join(", ", locked.Select(Path.GetFileName)) + ")");
                    Log.Add("재부팅 때 지우도록 예약: " + f.Key);
                    continue;
                }
                // Folders that failed with no locked file, or whose scheduling failed, end up
                // here.
                partial.Add(f.Key + (locked.Count > 0 ? "  (못 지운 파일 " + locked.Count + "개)" : ""));
                Log.Add("폴더 지우기 실패: " + f.Key + " — " + f.Value);
            }

            // Scheduled folders do not make the step fail; only partial ones do, for example "3개
            // 지움" followed by one pending folder and one partial folder.
            r.Ok = partial.Count == 0;
            r.Outcome = ok + "개 지움";
            if (pending.Count > 0)
                r.Outcome += "\n그중 " + pending.Count + "개는 사용 중인 파일이 있어 재부팅하면 마저 지워집니다:\n"
                           + string.Join("\n", pending);
            if (partial.Count > 0)
                r.Outcome += "\n" + partial.Count + "개는 일부만 지움 (재부팅 뒤 다시 해 보세요):\n" + string.Join("\n", partial);
            return r;
        }

        /// <summary>
        /// 폴더 하나를 지웁니다. 사용 중이면 파일을 하나씩 지운 뒤 다시 지우며,
        /// 그래도 안 되면 잠긴 파일 목록을 함께 돌려줍니다(재부팅 뒤 삭제 예약에 씁니다).
        /// </summary>
        private static string DeleteFolder(string path, out List<string> locked)
        {
            // Returns null on success, or when the path is already gone, and otherwise the error
            // text; locked is always non-null.
            locked = new List<string>();

            // A leftover path may be a single file, so that case is deleted directly and reported
            // as locked if it fails.
            if (File.Exists(path))
            {
                try
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    return null;
                }
                catch (Exception e) { locked.Add(path); return e.Message; }
            }

            // A folder that vanished in the meantime counts as success.
            if (!Directory.Exists(path)) return null; // 그사이 사라짐

            try
            {
                // Read-only files would make the recursive delete fail, so attributes are cleared
                // first.
                ClearAttributes(path);
                Directory.Delete(path, true);
                return null;
            }
            catch (Exception first)
            {
                // 파일을 하나씩 지워 보고, 못 지운 파일을 모읍니다.
                foreach (string f in Scanner.SafeFiles(path, "*").ToList())
                {
                    try { File.Delete(f); }
                    catch { locked.Add(f); }
                }
                try { Directory.Delete(path, true); return null; }
                catch { } // 아직 사용 중 — 원래 오류로 돌아간다
                // The first error is returned even when per-file deletes made progress, so the
                // caller sees why the folder still exists.
                return first.Message;
            }
        }

        /// <summary>
        /// 못 지운 폴더를 재부팅 때 지우도록 예약합니다.
        /// 잠긴 파일을 먼저, 하위 폴더는 깊은 것부터 예약하고 폴더 자체는 마지막에 예약해
        /// 시스템이 자녀부터 지우게 합니다.
        /// </summary>
        private static bool ScheduleRebootDelete(string root, List<string> locked)
        {
            // Returns false if any locked file or the root could not be scheduled; failures to
            // schedule subfolders are ignored.
            bool ok = true;
            foreach (string p in locked)
                if (!MoveFileEx(p, null, MOVEFILE_DELAY_UNTIL_REBOOT)) ok = false;

            if (Directory.Exists(root))
            {
                var dirs = new List<string>();
                try { dirs.AddRange(Directory.GetDirectories(root, "*", SearchOption.AllDirectories)); }
                catch { }
                // Longer paths go first, so a nested folder such as root\a\b is queued before
                // root\a and each folder is empty by the time it is deleted.
                foreach (string d in dirs.OrderByDescending(d => d.Length))
                    MoveFileEx(d, null, MOVEFILE_DELAY_UNTIL_REBOOT);
                if (!MoveFileEx(root, null, MOVEFILE_DELAY_UNTIL_REBOOT)) ok = false;
            }
            return ok;
        }

        /// <summary>
        /// 폴더 안의 숨김·읽기 전용 속성을 풉니다. 다시 파서(reparse) 지점(연결)은 따라가지 않아 원본에 영향이 없습니다.
        /// </summary>
        private static void ClearAttributes(string dir)
        {
            // Walks the tree with an explicit stack, so deep folders cannot overflow the call
            // stack.
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                string d = stack.Pop();
                // Setting only the Directory attribute removes hidden, read-only and system from
                // the folder itself.
                try { File.SetAttributes(d, FileAttributes.Directory); } catch { }
                string[] files = new string[0], subs = new string[0];
                try { files = Directory.GetFiles(d); } catch { }
                try { subs = Directory.GetDirectories(d); } catch { }

                foreach (string f in files)
                {
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                }
                foreach (string s in subs)
                {
                    // Linked folders, and folders whose attributes cannot be read, are not walked,
                    // so files outside the tree keep their attributes.
                    try { if ((File.GetAttributes(s) & FileAttributes.ReparsePoint) != 0) continue; }
                    catch { continue; }
                    stack.Push(s);
                }
            }
        }

        /// <summary>남은 바로가기(.lnk)를 지웁니다(정리 탭).</summary>
        public StepResult CleanShortcuts(List<string> shortcuts)
        {
            var r = new StepResult { Name = "바로가기 지우기", Dry = LeftDry };
            if (shortcuts.Count == 0) { r.Ok = true; r.Outcome = "지울 바로가기가 없었습니다."; return r; }

            if (LeftDry)
            {
                foreach (string f in shortcuts) Log.Add("[시험] 지울 바로가기: " + f);
                r.Ok = true;
                r.Outcome = "지울 예정 " + shortcuts.Count + "개:\n" + string.Join("\n", shortcuts);
                return r;
            }

            var failed = new List<string>();
            foreach (string f in shortcuts)
            {
                try
                {
                    // The attribute is cleared first because a read-only .lnk would make
                    // File.Delete fail.
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f);
                    Log.Add("바로가기 지움: " + f);
                }
                catch (Exception e) { failed.Add(f); Log.Add("바로가기 지우기 실패: " + f + " — " + e.Message); }
            }

            r.Ok = failed.Count == 0;
            // The count is the number of inputs minus the failures, with the failed paths listed
            // after it.
            r.Outcome = (shortcuts.Count - failed.Count) + "개 지움"
                      + (failed.Count > 0 ? ", " + failed.Count + "개 실패:\n" + string.Join("\n", failed) : "");
            return r;
        }

        /// <summary>
        /// 등록된 삭제 명령을 자동 삭제 명령으로 바꿉니다.
        ///
        /// Inno Setup 설치 프로그램(unins…exe):
        ///   /VERYSILENT                  화면도 없이 실행
        ///   /SUPPRESSMSGBOXES            확인창도 자동으로 답하기 (기본값에 맡김)
        ///   /NORESTART                   재부팅하지 않기
        ///
        /// 조용한 삭제 명령(QuietUninstallString)이 등록되어 있으면 그것을 씁니다.
        ///
        /// MSI 설치:
        ///   msiexec /x {코드} /qn /norestart   {코드} 는 등록된 명령에서 찾습니다.
        ///
        /// 그 밖의 삭제기: /S 를 붙입니다.
        /// </summary>
        /// <returns>false: 실행할 삭제 명령이 없음.</returns>
        public static bool BuildCommand(UninstallEntry e, out string exe, out string args)
        {
            // The cases are checked in order: an Inno uninstaller wins even over
            // QuietUninstallString, then the quiet command, then msiexec, then the generic /S
            // rule.
            exe = null;
            args = null;

            if (IsInno(e.UninstallString))
            {
                string path;
                // The arguments registered with an Inno uninstaller are dropped and replaced with
                // the three silent switches.
                if (!SplitCommand(e.UninstallString, out exe, out path)) return false;
                args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
                return true;
            }

            if (!string.IsNullOrWhiteSpace(e.QuietUninstallString))
                return SplitCommand(e.QuietUninstallString, out exe, out args);

            string cmd = e.UninstallString;
            if (string.IsNullOrWhiteSpace(cmd)) return false;

            if (cmd.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // 등록된 제품 코드를 씁니다 — 하드코딩하지 않아 버전이 달라도 맞습니다.
                var m = Regex.Match(cmd, @"\{[0-9A-Fa-f\-]{36}\}");
                exe = "msiexec.exe";
                if (m.Success)
                    args = "/x " + m.Value + " /qn /norestart";
                else
                {
                    string path;
                    SplitCommand(cmd, out path, out args);
                    // Without a product code, an install switch /i or /I at the start or after a
                    // space becomes /x; "msiexec /i app.msi" gives "/x app.msi /qn /norestart".
                    args = Regex.Replace(args ?? "", @"(?i)(^|\s)/i", "$1/x") + " /qn /norestart";
                }
                return true;
            }

            if (!SplitCommand(cmd, out exe, out args)) return false;

            // 그 밖의 삭제기는 /S 를 붙여 조용히 실행합니다(이미 있으면 그대로 둡니다).
            if (!Regex.IsMatch(args, @"(^|\s)/S(\s|$)"))
                args = (args + " /S").Trim();
            return true;
        }

        /// <summary>
        /// Matches uninstaller files such as "unins000.exe" by the start and end of the file name.
        /// </summary>
        public static bool IsInno(string cmd)
        {
            string exe, args;
            if (string.IsNullOrWhiteSpace(cmd) || !SplitCommand(cmd, out exe, out args)) return false;
            string file = Path.GetFileName(exe ?? "");
            return file.StartsWith("unins", StringComparison.OrdinalIgnoreCase)
                   && file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>"C:\a b\x.exe" /s /t 형태를 실행 파일과 나머지 인수로 나눕니다.</summary>
        public static bool SplitCommand(string cmd, out string exe, out string args)
        {
            exe = null;
            args = "";
            // Variables such as %ProgramFiles% are expanded before splitting, so the executable
            // path can be checked and started.
            cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
            if (cmd.Length == 0) return false;

            if (cmd[0] == '"')
            {
                int close = cmd.IndexOf('"', 1);
                // An unmatched opening quote makes the whole string, without quotes, the
                // executable, with no arguments.
                if (close < 0) { exe = cmd.Trim('"'); return true; }
                exe = cmd.Substring(1, close - 1);
                args = cmd.Substring(close + 1).Trim();
                // A pair of empty quotes gives an empty executable and is rejected.
                return exe.Length > 0;
            }

            // 따옴표 없는 경로는 .exe 까지가 실행 파일입니다.
            int end = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (end >= 0)
            {
                exe = cmd.Substring(0, end + 4);
                args = cmd.Substring(end + 4).Trim();
                return true;
            }

            // With no ".exe", the command splits at its first space, or the whole string is the
            // executable.
            int space = cmd.IndexOf(' ');
            if (space < 0) { exe = cmd; return true; }
            exe = cmd.Substring(0, space);
            args = cmd.Substring(space + 1).Trim();
            return true;
        }

        /// <returns>종료 코드. 시간 초과는 null.</returns>
        private static int? RunHidden(string exe, string args, int timeoutSeconds)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // 제거기가 있는 폴더에서 돌립니다.
            try
            {
                // Path errors in an odd executable string are ignored, leaving the default working
                // directory.
                string dir = Path.GetDirectoryName(exe);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) psi.WorkingDirectory = dir;
            }
            catch { }

            using (Process p = Process.Start(psi))
            {
                // -1 is not an accepted code, so Uninstall reports it as a failure with exit code
                // -1.
                if (p == null) return -1;
                if (p.WaitForExit(timeoutSeconds * 1000)) return p.ExitCode;

                // Kill ends only this process; a failed kill is ignored and the step is still
                // reported as a timeout.
                try { p.Kill(); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Exit codes treated as success; CodeText gives their wording, including success with a
        /// reboot needed and already removed.
        /// </summary>
        private static readonly int[] OkCodes = { 0, 3010, 1641, 1605 };

        /// <summary>
        /// Any code not listed falls to the generic message with the number shown.
        /// </summary>
        private static string CodeText(int code)
        {
            switch (code)
            {
                case 0: return "지웠습니다";
                case 3010:
                case 1641: return "지웠습니다 (재부팅 필요)";
                case 1605: return "이미 지워져 있었습니다";
                case 1618: return "다른 설치가 진행 중이라 실패했습니다 (코드 1618). 잠시 뒤 다시 해 주세요.";
                case 1603: return "설치 프로그램 오류로 실패했습니다 (코드 1603)";
                default: return "실패했습니다 (종료 코드 " + code + ")";
            }
        }

        /// <summary>
        /// Whole minutes and the leftover seconds, so 125 seconds shows "2분 5초", 45 seconds shows
        /// "45초", and 75 minutes stays "75분" with no hours.
        /// </summary>
        public static string FormatTime(TimeSpan t)
        {
            return t.TotalMinutes >= 1
                ? ((int)t.TotalMinutes) + "분 " + t.Seconds + "초"
                : t.Seconds + "초";
        }
    }
}
