/*
 * Builds a ScanResult that lists what a cleanup may remove. It looks at uninstall registry entries
 * whose publisher matches the configured keywords, running processes from the configured list,
 * configured folders and registry keys, and Start Menu or desktop shortcuts. Scan runs five passes
 * in a fixed order, and all of them write into one shared result. Each pass records failures as
 * warnings instead of throwing. Items that match Settings.IsExcluded are never listed for removal,
 * and when r.AlyacInstalled is set, a folder or key that holds such items is broken into its
 * children so that only the other children are listed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AltoolsCleaner
{
    public static class Scanner
    {
        /// <summary>
        /// Both the native path and the WOW6432Node path are read because ScanUninstallRoot opens
        /// the 64-bit view, where 32-bit installers register under WOW6432Node.
        /// </summary>
        private static readonly string[] UninstallPaths = {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>전체 스캔.</summary>
        public static ScanResult Scan(Settings cfg)
        {
            var r = new ScanResult();
            // Order matters: programs are read first, and ScanFolders must run before
            // ScanShortcuts, because the shortcut pass drops any shortcut that lies inside a
            // folder already in r.Folders.
            ScanPrograms(cfg, r);
            ScanProcesses(cfg, r);
            ScanFolders(cfg, r);
            ScanRegistry(cfg, r);
            ScanShortcuts(cfg, r);
            return r;
        }

        // ---------------------------------------------------------------
        // 설치된 프로그램 (제어판 → 프로그램 제거의 데이터)
        // ---------------------------------------------------------------
        private static void ScanPrograms(Settings cfg, ScanResult r)
        {
            // HKLM is read in both views and HKCU only at the native path; duplicates across the
            // three roots are filtered inside ScanUninstallRoot.
            ScanUninstallRoot(cfg, r, RegistryHive.LocalMachine, "HKLM", UninstallPaths[0]);
            ScanUninstallRoot(cfg, r, RegistryHive.LocalMachine, "HKLM", UninstallPaths[1]);
            ScanUninstallRoot(cfg, r, RegistryHive.CurrentUser,  "HKCU", UninstallPaths[0]);

            // Sorting happens once, after all three roots are read, so entries are ordered by
            // display name whichever hive they came from.
            r.Programs = r.Programs.OrderBy(p => p.DisplayName).ToList();
        }

        private static void ScanUninstallRoot(Settings cfg, ScanResult r, RegistryHive hive, string hiveName, string uninstallPath)
        {
            // Asking for the 64-bit view explicitly makes the paths mean the same thing whether
            // the process runs as 32-bit or 64-bit.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            {
                RegistryKey root = null;
                // If the open fails, a warning is added and root stays null, so the return below
                // covers both a missing key and an unreadable one.
                try { root = baseKey.OpenSubKey(uninstallPath); }
                catch (Exception ex) { r.Warnings.Add(hiveName + "\\" + uninstallPath + " 읽기 실패: " + ex.Message); }
                if (root == null) return;

                using (root)
                {
                    foreach (string name in root.GetSubKeyNames())
                    {
                        // Each subkey has its own try, so one unreadable entry adds a warning
                        // without stopping the rest of the listing.
                        try
                        {
                            using (RegistryKey sub = root.OpenSubKey(name))
                            {
                                if (sub == null) continue;
                                string displayName = sub.GetValue("DisplayName") as string;
                                if (string.IsNullOrEmpty(displayName)) continue;        // 표시 이름 없는 항목은 프로그램이 아님
                                string pub = sub.GetValue("Publisher") as string ?? "";
                                // An entry goes on if its display name is excluded or its
                                // Publisher contains any keyword, case-insensitively; an excluded
                                // entry whose publisher matches no keyword still reaches
                                // r.Excluded.
                                bool excluded = cfg.IsExcluded(displayName);

                                // 제외 대상도 아니고 정리 대상 게시자도 아니면 건너뛴다
                                if (!excluded && !cfg.PublisherKeywords.Any(w => pub.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                                    continue;

                                var e = new UninstallEntry();
                                e.DisplayName     = displayName;
                                e.Version         = sub.GetValue("DisplayVersion") as string;
                                // Publisher is stored as read and can be null here, even though
                                // the filter above used an empty-string fallback.
                                e.Publisher       = sub.GetValue("Publisher") as string;
                                e.RegistryPath    = hiveName + "\\" + uninstallPath + "\\" + name;
                                e.UninstallString = sub.GetValue("UninstallString") as string ?? "";
                                e.QuietUninstallString = sub.GetValue("QuietUninstallString") as string ?? "";
                                e.PerUser         = hive == RegistryHive.CurrentUser;
                                // GetKind reads both uninstall strings, so it must run after they
                                // are assigned.
                                e.Kind            = GetKind(e);

                                // 알약 방어 필터 — 표시 이름 또는 제거 문자열이 제외 대상이면 후보에서 뺀다.
                                if (excluded || cfg.IsExcluded(e.UninstallString))
                                {
                                    // Excluded entries are deduplicated by display name alone, but
                                    // candidates are deduplicated by name and uninstall string
                                    // together, so two entries with the same name and different
                                    // commands both stay in r.Programs.
                                    if (!r.Excluded.Any(x => x.DisplayName == e.DisplayName))
                                        r.Excluded.Add(e);
                                }
                                else if (!r.Programs.Any(x => x.DisplayName == e.DisplayName && x.UninstallString == e.UninstallString))
                                    r.Programs.Add(e);
                            }
                        }
                        catch (Exception ex) { r.Warnings.Add(name + " 읽기 실패: " + ex.Message); }
                    }
                }
            }
        }

        /// <summary>
        /// The msiexec test covers both strings and wins over the Inno test, which checks only
        /// UninstallString. s always contains the joining space, so an entry whose two strings are
        /// both empty is caught by IsNullOrWhiteSpace and not by an emptiness test.
        /// </summary>
        private static string GetKind(UninstallEntry e)
        {
            string s = (e.UninstallString + " " + e.QuietUninstallString);
            if (s.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0) return "MSI";
            if (Cleaner.IsInno(e.UninstallString)) return "Inno";
            if (string.IsNullOrWhiteSpace(s)) return "삭제 명령 없음";   // 드라이버 등 — 수동 처리
            return "기타";
        }

        // ---------------------------------------------------------------
        // 프로세스
        // ---------------------------------------------------------------
        private static void ScanProcesses(Settings cfg, ScanResult r)
        {
            foreach (string proc in cfg.Processes)
            {
                // GetProcessesByName takes a name without an extension, so an entry such as
                // foo.exe is looked up as foo; the original entry is recorded with the count in
                // parentheses.
                string name = Path.GetFileNameWithoutExtension(proc);
                try
                {
                    Process[] list = Process.GetProcessesByName(name);
                    if (list.Length > 0) r.RunningProcesses.Add(proc + "  (" + list.Length + "개)");
                    // Only the count is needed, so each returned Process is disposed to free its
                    // handle.
                    foreach (Process p in list) p.Dispose();
                }
                catch { /* 조회 실패는 무시 */ }
            }
        }

        // ---------------------------------------------------------------
        // 폴더 — 하위 폴더·파일을 각각 본 뒤 "안전한 것만, 바닥부터" 목록화
        // ---------------------------------------------------------------
        public static List<string> UserProfileDirs()
        {
            // The parent of the current profile is treated as the users root, with a fixed path as
            // fallback. Every subdirectory under it is returned, whatever it holds. If anything
            // fails, the list is returned empty.
            var list = new List<string>();
            try
            {
                string usersRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                if (string.IsNullOrEmpty(usersRoot) || !Directory.Exists(usersRoot)) usersRoot = @"C:\Users";
                list.AddRange(Directory.GetDirectories(usersRoot));
            }
            catch { }
            return list;
        }

        private static void ScanFolders(Settings cfg, ScanResult r)
        {
            var candidates = new List<string>();

            // Configured folders may contain environment variables, while each UserFolders entry
            // is joined onto every profile directory.
            foreach (string f in cfg.Folders)
                candidates.Add(Environment.ExpandEnvironmentVariables(f));

            foreach (string profile in UserProfileDirs())
                foreach (string rel in cfg.UserFolders)
                    candidates.Add(Path.Combine(profile, rel));

            // Case-insensitive Distinct makes a path reached from both lists get checked once.
            foreach (string path in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (!Directory.Exists(path)) continue;

                    string[] subDirs = Directory.GetDirectories(path);
                    string[] subFiles = Directory.GetFiles(path);

                    // Only direct children are matched, by their file or folder name.
                    var leftovers = subDirs.Concat(subFiles)
                                           .Where(x => cfg.IsExcluded(Path.GetFileName(x)))
                                           .ToList();

                    // Three cases. With no excluded child, the whole folder is listed. With
                    // excluded children and r.AlyacInstalled false, the folder is still listed and
                    // those children go to AlyacLeftovers. Otherwise, for children A (excluded)
                    // and B, A goes to Kept and B goes to Folders.
                    if (leftovers.Count == 0)
                    {
                        r.Folders.Add(path);                                    // 알약과 무관 → 폴더째
                        continue;
                    }
                    if (!r.AlyacInstalled)
                    {
                        r.Folders.Add(path);                                    // 알약 설치 흔적도 없으면 정리
                        r.AlyacLeftovers.AddRange(leftovers);
                        continue;
                    }

                    // 알약 흔적이 있으면 → 하위 항목을 바닥부터 목록화
                    foreach (string child in subDirs.Concat(subFiles))
                    {
                        // Contains compares full paths ordinally, which works because leftovers
                        // was built from these same arrays.
                        if (leftovers.Contains(child)) r.Kept.Add(child);       // 알약 — 건드리지 않음
                        else                           r.Folders.Add(child);    // 그 외 — 제거 대상
                    }
                }
                catch (Exception ex) { r.Warnings.Add(path + " 읽기 실패: " + ex.Message); }
            }
        }

        // ---------------------------------------------------------------
        // 레지스트리 — 루트 키 자체는 두고, 하위 항목만 정리
        // ---------------------------------------------------------------
        public static RegistryKey OpenBase(string fullPath, out string subPath)
        {
            // The path is split at the first backslash, and the head is matched case-insensitively
            // against the short and long names of the two supported hives; for example,
            // hkcu\Software\X gives CurrentUser with subPath Software\X. With no backslash,
            // subPath stays null; an unknown hive still sets subPath but returns null. The caller
            // must dispose the key.
            subPath = null;
            int i = fullPath.IndexOf('\\');
            if (i < 0) return null;
            string head = fullPath.Substring(0, i).ToUpperInvariant();
            subPath = fullPath.Substring(i + 1);
            if (head == "HKLM" || head == "HKEY_LOCAL_MACHINE")
                return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            if (head == "HKCU" || head == "HKEY_CURRENT_USER")
                return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            return null;
        }

        private static void ScanRegistry(Settings cfg, ScanResult r)
        {
            foreach (string key in cfg.RegistryKeys)
            {
                try
                {
                    string sub;
                    using (RegistryKey baseKey = OpenBase(key, out sub))
                    {
                        // An unknown hive is reported as a warning, while a missing key below is
                        // skipped silently because there is nothing to clean.
                        if (baseKey == null) { r.Warnings.Add("알 수 없는 레지스트리 경로: " + key); continue; }
                        using (RegistryKey root = baseKey.OpenSubKey(sub))
                        {
                            if (root == null) continue;                                 // 없으면 정리할 것도 없음
                            string[] children = root.GetSubKeyNames();
                            // Subkey names follow the same three cases as folders: the whole key
                            // if no child is excluded, the whole key plus leftovers when
                            // r.AlyacInstalled is false, and otherwise each child sorted into Kept
                            // or RegistryKeys.
                            if (!children.Any(x => cfg.IsExcluded(x))) { r.RegistryKeys.Add(key); continue; } // 알약과 무관 → 통째
                            if (!r.AlyacInstalled)                    { r.RegistryKeys.Add(key); r.AlyacLeftovers.AddRange(children.Where(x => cfg.IsExcluded(x)).Select(x => key + "\\" + x)); continue; }

                            foreach (string child in children)                          // 알약 흔적 → 하위 항목만
                            {
                                if (cfg.IsExcluded(child)) r.Kept.Add(key + "\\" + child);
                                else                       r.RegistryKeys.Add(key + "\\" + child);
                            }
                        }
                    }
                }
                catch (Exception ex) { r.Warnings.Add(key + " 읽기 실패: " + ex.Message); }
            }
        }

        // ---------------------------------------------------------------
        // 바로가기
        // ---------------------------------------------------------------
        public static List<string> ShortcutRoots()
        {
            // GetFolderPath gives an empty string for an unavailable folder, and such entries are
            // dropped at the end together with duplicates.
            var roots = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            };
            foreach (string profile in UserProfileDirs())
            {
                roots.Add(Path.Combine(profile, @"AppData\Roaming\Microsoft\Windows\Start Menu"));
                roots.Add(Path.Combine(profile, "Desktop"));
            }
            return roots.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>재분석 지점(정션·링크)은 따라가지 않는 재귀 파일 열거.</summary>
        public static IEnumerable<string> SafeFiles(string root, string pattern)
        {
            // Because this is an iterator, nothing runs until enumeration starts, including the
            // existence check. It walks directories depth-first with an explicit stack. A
            // directory that cannot be listed yields nothing and does not stop the walk. A
            // subfolder that is a reparse point, or whose attributes cannot be read, is not
            // followed, which prevents junction loops.
            var stack = new Stack<string>();
            if (!Directory.Exists(root)) yield break;
            stack.Push(root);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                string[] files = new string[0], dirs = new string[0];
                try { files = Directory.GetFiles(dir, pattern); } catch { }
                try { dirs = Directory.GetDirectories(dir); } catch { }
                foreach (string f in files) yield return f;
                foreach (string d in dirs)
                {
                    try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
                    stack.Push(d);
                }
            }
        }

        private static void ScanShortcuts(Settings cfg, ScanResult r)
        {
            // COM 객체: 바로가기가 가리키는 실제 파일을 확인하기 위함
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            // GetTypeFromProgID returns null when the ProgID is not registered, so shell may be
            // null and target checks are then skipped.
            dynamic shell = t != null ? Activator.CreateInstance(t) : null;
            if (shell == null) r.Warnings.Add("바로가기 연결 대상 확인 도구(WScript.Shell)를 쓸 수 없어 이름으로만 찾습니다.");

            var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string root in ShortcutRoots())
                {
                    foreach (string file in SafeFiles(root, "*.*"))
                    {
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        if (ext != ".lnk" && ext != ".url") continue;
                        string nameWithoutExt = Path.GetFileNameWithoutExtension(file); // 표시 이름은 확장자를 떼고 비교
                        // A shortcut with an excluded name is skipped only when r.AlyacInstalled
                        // is set; otherwise its name alone makes it a hit.
                        if (cfg.IsExcluded(nameWithoutExt) && r.AlyacInstalled) continue;   // alyac 항목은 건드리지 않음

                        bool hit = cfg.IsExcluded(nameWithoutExt)
                                   || cfg.ShortcutNames.Any(w => nameWithoutExt.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);

                        // .lnk의 연결 대상이 정리 대상 경로면, 파일명이 달라도 잡는다
                        if (!hit && ext == ".lnk" && shell != null)
                        {
                            try
                            {
                                // The link is checked by its target path: when r.AlyacInstalled is
                                // set, an excluded target blocks the hit even if it also matches a
                                // ShortcutTargets word.
                                dynamic link = shell.CreateShortcut(file);
                                string target = link.TargetPath as string ?? "";
                                hit = (!r.AlyacInstalled || !cfg.IsExcluded(target))
                                      && cfg.ShortcutTargets.Any(w => target.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                            }
                            catch { /* 확인 실패는 이름 매칭으로 이미 판단 */ }
                        }

                        // The set compares case-insensitively, so a file reached through two
                        // overlapping roots is added once.
                        if (hit) candidates.Add(file);
                    }
                }
            }
            finally
            {
                // The release sits in finally so that the COM object is freed even when
                // enumeration throws.
                if (shell != null) try { Marshal.FinalReleaseComObject(shell); } catch { }
            }
            // Shortcuts under a folder already in r.Folders are dropped, since that folder's
            // removal covers them; the added backslash keeps C:\A from matching C:\AB\x.lnk.
            r.Shortcuts = candidates.Where(f => !r.Folders.Any(d => f.StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase)))
                                    .OrderBy(f => f).ToList();
        }
    }
}
