using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;

namespace AltoolsCleaner
{
    /// <summary>
    /// 자동 업데이트로 다시 켜졌는지(--updated)를 기억합니다.
    /// </summary>
    public partial class App : Application
    {
        public static bool JustUpdated;

        protected override void OnStartup(StartupEventArgs e)
        {
            JustUpdated = Array.IndexOf(e.Args, UpdateService.UpdatedArg) >= 0;
            // Subscribed before base.OnStartup so that exceptions raised while the main window is
            // built are caught as well.
            DispatcherUnhandledException += OnUnhandled;
            base.OnStartup(e);
        }

        private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("예상하지 못한 오류가 났습니다.\n\n"
                            + e.Exception.Message
                            + "\n\n화면을 찍어서 알려 주세요.",
                AppInfo.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking it handled keeps the app running after the message box instead of ending the
            // process.
            e.Handled = true;
        }
    }

    /// <summary>
    /// 앱 정보. 버전 번호는 어셈블리에서 읽습니다.
    /// </summary>
    public static class AppInfo
    {
        public const string Title = "알툴즈 완전 삭제";
        public const string CopyrightLine = "© 2026 torlenix. All rights reserved.";
        public const string CopyrightNote = "무료로 사용할 수 있습니다. 저작권자의 허락 없이 수정 · 재배포 · 판매할 수 없습니다.";
        public const string Homepage = "torlenix.pages.dev";
        public const string HomepageUrl = "https://torlenix.pages.dev";
        public const bool LeftoversTestOnly = false;

        public static void OpenHomepage()
        {
            OpenUrl(HomepageUrl);
        }

        /// <summary>
        /// 기본 브라우저로 주소를 엽니다. explorer.exe 로 열고, 안 되면 Process.Start 로 엽니다.
        /// </summary>
        public static void OpenUrl(string url)
        {
            // An explorer.exe failure falls through to a shell Process.Start; any second failure
            // is swallowed, so a bad URL shows nothing.
            try { Process.Start("explorer.exe", url); return; } catch { }
            try { Process.Start(url); } catch { }
        }

        public static string Version
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        /// <summary>
        /// 긴 문구의 한글이 글자마다 끊어져 다음 줄 첫 칸에 낱글자로 남는 현상을 막습니다.
        /// 단어 사이에 WORD JOINER를 넣어, 줄은 단어 단위로만 바뀌게 합니다.
        /// 짧은 문구에는 쓰지 마세요 — 좁은 자리에서는 단어가 통째로 넘어가 오히려 낱글자로 보입니다.
        /// </summary>
        public static string KeepWords(string s)
        {
            // Null and empty come back unchanged, not as an empty string.
            if (string.IsNullOrEmpty(s)) return s;
            // The capacity is sized for the worst case, where a joiner follows almost every
            // character.
            var sb = new StringBuilder(s.Length * 2);
            for (int i = 0; i < s.Length; i++)
            {
                sb.Append(s[i]);
                if (i < s.Length - 1 && !char.IsWhiteSpace(s[i]) && !char.IsWhiteSpace(s[i + 1]))
                    sb.Append('\u2060');
            }
            return sb.ToString();
        }
    }

    public class StepResult
    {
        public string Name;
        public bool Ok;
        public string Outcome;
        public string Command;
        public TimeSpan Elapsed;
        public bool Dry;

        public override string ToString()
        {
            // Dry wins over Ok, so a dry-run step always reads as a test whatever Ok holds.
            return (Dry ? "시험" : Ok ? "성공" : "실패") + "  ·  " + Name + "\n" + Outcome;
        }
    }

    /// <summary>
    /// 무엇을 지웠는지 남기는 기록. 문제가 생기면 이 파일을 보내 주세요.
    /// </summary>
    public class RunLog
    {
        public string FilePath { get; private set; }
        private readonly StringBuilder _sb = new StringBuilder();

        /// <summary>
        /// 기록 파일은 실행 위치의 logs 폴더에 남깁니다. 30일이 지난 것은 실행할 때마다 덜어 냅니다.
        /// </summary>
        public static string LogDir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"); }
        }

        public RunLog(bool dryRun)
        {
            string dir = LogDir;
            try
            {
                Directory.CreateDirectory(dir);
                foreach (string f in Directory.GetFiles(dir, "삭제기록_*.txt"))
                {
                    try
                    {
                        // Only files matching this tool's own name pattern are pruned, and a file
                        // that cannot be read or deleted is skipped.
                        if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-30)) File.Delete(f);
                    }
                    catch { }
                }
                // The name carries the date and time down to the second; the dry-run suffix keeps
                // test logs apart from real ones.
                FilePath = Path.Combine(dir, "삭제기록_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")
                                          + (dryRun ? "_시험" : "") + ".txt");
            }
            catch
            {
                FilePath = null; // 남기지 못해도 지우기는 계속합니다.
            }

            Add(AppInfo.Title + " v" + AppInfo.Version + (dryRun ? "  [시험: 실제로 지우지 않음]" : ""));
            Add("PC: " + Environment.MachineName + "  사용자: " + Environment.UserName);
        }

        public void Add(string line)
        {
            _sb.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
            if (FilePath == null) return;
            // The whole buffer is rewritten on every call, so the file always matches memory even
            // if the process dies. The BOM lets Notepad show Korean correctly.
            try { File.WriteAllText(FilePath, _sb.ToString(), new UTF8Encoding(true)); }
            catch { }
        }
    }
}
