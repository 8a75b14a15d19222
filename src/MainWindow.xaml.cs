/*
 * Main window controller that scans for target programs, shows what was found, removes it and
 * scans again. Scans and removals run on background STA threads, which hand results back to the UI
 * thread through Dispatcher.BeginInvoke. _busy blocks overlapping work, _running marks a real
 * removal, and _scan holds the latest result used by the buttons and list dialogs. On load, a scan
 * starts and an update check runs alongside it. A removal kills processes, runs each uninstaller,
 * rescans, cleans leftover folders, registry keys and shortcuts, shows the results, and, unless it
 * was a test run, scans again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AltoolsCleaner
{
    /// <summary>
    /// 화면 하나짜리 컨트롤러. 찾기 → 살필 목록 → 지우기 → 다시 찾기로 직선으로 흐른다.
    /// 무겁고 걸릴 만한 일(파일·레지스트리·지우기 실행)은 전부 스레드에서 돌리고 화면은 멈추지 않게 한다.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor; each worker thread captures it into a local before
        /// starting.
        /// </summary>
        Settings _cfg;
        /// <summary>
        /// Latest successful scan, replaced only on the UI thread; while it is null, deleting and
        /// opening row lists do nothing.
        /// </summary>
        ScanResult _scan;
        /// <summary>
        /// True during a scan or a removal; StartScan, OnDelete and OnAlyac return early while it
        /// is set.
        /// </summary>
        bool _busy;
        bool _running;                 // 실제 지우기가 도는 중
        DispatcherTimer _timer;        // 지우는 동안 초 단위 경과 표시
        /// <summary>
        /// Start of the current step; the status line shows time per step, because every SetStep
        /// resets it.
        /// </summary>
        DateTime _stepStart;
        string _stepText = "";

        public MainWindow()
        {
            InitializeComponent();

            Title = AppInfo.Title + " v" + AppInfo.Version;
            ChipVersion.Text = "v" + AppInfo.Version;
            ChipOs.Text = Environment.Is64BitOperatingSystem ? "Windows 64비트" : "Windows 32비트";

            var admin = IsAdmin();
            ChipAdmin.Text = admin ? "관리자 권한" : "관리자 권한 없음";
            AdminDot.Fill = (Brush)FindResource(admin ? "StOk" : "StErr");

            WarnText.Text = AppInfo.KeepWords(
                "※ 지운 프로그램과 폴더는 되돌릴 수 없습니다. 알집 등에서 작업 중인 파일은 먼저 저장해 주세요.");

            string cfgMsg;
            // A non-null message from Load is shown as a warning, but startup continues with the
            // settings returned.
            _cfg = Settings.Load(out cfgMsg);
            if (cfgMsg != null)
                MessageBox.Show(cfgMsg, AppInfo.Title, MessageBoxButton.OK, MessageBoxImage.Warning);

            Loaded += OnLoaded;
        }

        /// <summary>
        /// StartScan only starts a thread and returns, so the update check runs while the scan is
        /// still going; the lambda lets the update service read _running at the time it checks.
        /// </summary>
        async void OnLoaded(object sender, RoutedEventArgs e)
        {
            StartScan();

            if (App.JustUpdated)
            {
                UpdateService.AfterUpdate(this);
            }
            else
            {
                // 찾기와 동시에 돌린다
                await UpdateService.AutoCheckAsync(this, () => _running);
            }
        }

        async void OnVersionChip(object sender, MouseButtonEventArgs e)
        {
            await UpdateService.ManualCheckAsync(this, () => _running);
        }

        /// <summary>
        /// Any failure counts as not administrator; here the result only drives the status chip.
        /// </summary>
        static bool IsAdmin()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        // ---------- 찾기 ----------

        void OnRescan(object sender, RoutedEventArgs e) => StartScan();

        /// <summary>
        /// The _busy guard stops a second scan from starting. Exceptions are caught on the thread
        /// and passed to OnScanDone, instead of escaping on a background thread.
        /// </summary>
        void StartScan()
        {
            if (_busy) return;
            SetBusy(true, "이 PC에서 알툴즈를 찾는 중입니다…");

            var cfg = _cfg;
            var t = new Thread(() =>
            {
                ScanResult r = null;
                Exception error = null;
                try { r = Scanner.Scan(cfg); }
                catch (Exception ex) { error = ex; }
                Dispatcher.BeginInvoke(new Action(() => OnScanDone(r, error)));
            });
            t.SetApartmentState(ApartmentState.STA);
            // As a background thread, it does not keep the process alive after the window closes.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs on the UI thread. After an error it returns early, so the previous _scan and counts
        /// stay on screen.
        /// </summary>
        void OnScanDone(ScanResult r, Exception error)
        {
            SetBusy(false, null);
            if (error != null)
            {
                SetStatus("찾는 중 오류가 났습니다: " + error.Message, "StErr");
                return;
            }

            _scan = r;
            ProgramList.ItemsSource = r.Programs;
            EmptyText.Visibility = r.Programs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            CntProc.Text = r.RunningProcesses.Count + "개";
            CntFolder.Text = r.Folders.Count + "개";
            CntReg.Text = r.RegistryKeys.Count + "개";
            CntLnk.Text = r.Shortcuts.Count + "개";
            UpdateProgramCount();
            // Called again here because SetBusy above evaluated the button against the previous
            // _scan.
            UpdateDeleteButton();
            ShowAlyac(r);

            // Running processes are not part of this sum. For example, 2 programs, 3 folders, 0
            // keys and 1 shortcut give 6, so the "found" message is shown.
            var leftover = r.Programs.Count + r.Folders.Count + r.RegistryKeys.Count + r.Shortcuts.Count;
            if (leftover == 0)
            {
                SetStatus("지울 것이 없습니다. 알툴즈가 이미 깨끗하게 지워진 상태입니다.", "StOk");
            }
            else
            {
                SetStatus("프로그램 " + r.Programs.Count + "개, 폴더 " + r.Folders.Count + "개, 바로가기 "
                          + r.Shortcuts.Count + "개를 찾았습니다."
                          + (r.Warnings.Count > 0 ? "  (읽지 못한 항목 " + r.Warnings.Count + "개)" : ""),
                    r.Warnings.Count > 0 ? "StWarn" : "StIdle");
            }
        }

        /// <summary>
        /// Enabled only when idle, a scan exists and at least one of the five lists is non-empty;
        /// kept and excluded items do not count.
        /// </summary>
        void UpdateDeleteButton()
        {
            BtnDelete.IsEnabled = !_busy && _scan != null && (
                _scan.Programs.Count > 0 || _scan.RunningProcesses.Count > 0 ||
                _scan.Folders.Count > 0 || _scan.RegistryKeys.Count > 0 || _scan.Shortcuts.Count > 0);
        }

        // ---------- 지우기 ----------

        void OnDelete(object sender, RoutedEventArgs e)
        {
            if (_busy || _scan == null) return;

            // Copies the program list so the worker walks a fixed set even if _scan is replaced
            // later.
            var targets = _scan.Programs.ToList();
            var dlg = new ConfirmDialog(_scan, targets) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            var dry = dlg.DryRun;
            // Set before the thread starts so that OnClosing and the update checks see a removal
            // in progress.
            _running = true;
            SetBusy(true, null);
            ProgramList.IsEnabled = false;
            StartTimer();

            var cfg = _cfg;
            var t = new Thread(() =>
            {
                var results = new List<StepResult>();
                Cleaner cleaner = null;
                Exception error = null;
                try
                {
                    // Created inside the try, so a constructor failure becomes the reported error
                    // and leaves cleaner null, with no log path.
                    cleaner = new Cleaner(cfg, dry);
                    // Leftover cleaning takes its test flag from AppInfo, separately from the
                    // dialog's test-run choice.
                    cleaner.LeftoversDryRun = AppInfo.LeftoversTestOnly;

                    SetStep("실행 중인 프로그램을 끄는 중");
                    results.Add(cleaner.KillProcesses());

                    // 제거하는 동안과 끝난 뒤 5초 동안 마무리 창을 지켜본다 (시험일 때는 하지 않는다)
                    var watch = dry ? null : new PopupWatcher(line => cleaner.Log.Add(line));
                    try
                    {
                        // For example, the second of three programs shows "(2/3) name 지우는 중".
                        for (int i = 0; i < targets.Count; i++)
                        {
                            SetStep("(" + (i + 1) + "/" + targets.Count + ") "
                                     + targets[i].DisplayName + (dry ? " 확인 중" : " 지우는 중"));
                            results.Add(cleaner.Uninstall(targets[i]));
                        }
                        if (watch != null)
                        {
                            SetStep("마무리 창 확인 중");
                            Thread.Sleep(5000);
                        }
                    }
                    finally
                    {
                        // Disposed in finally, so the watcher stops even when an uninstall throws.
                        if (watch != null) watch.Dispose();
                    }

                    SetStep("남은 흔적을 찾는 중");
                    // Scanned again after the uninstallers ran, so only what they left behind is
                    // cleaned; registry keys come from a further scan, taken after the folders
                    // were cleaned.
                    var leftovers = Scanner.Scan(cfg);
                    SetStep("남은 폴더 정리 중");
                    results.Add(cleaner.CleanFolders(leftovers.Folders));
                    SetStep("남은 레지스트리 정리 중");
                    results.Add(cleaner.CleanRegistry(Scanner.Scan(cfg).RegistryKeys));
                    SetStep("바로가기 정리 중");
                    results.Add(cleaner.CleanShortcuts(leftovers.Shortcuts));
                }
                catch (Exception ex) { error = ex; }

                // Read after the try so that a log path is still reported when a later step
                // failed.
                var logPath = cleaner != null ? cleaner.Log.FilePath : null;
                Dispatcher.BeginInvoke(new Action(() => OnDeleteDone(results, error, dry, logPath)));
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }

        // 배경 스레드에서 부르므로 Dispatcher로 넘긴다
        void SetStep(string text)
        {
            // Each call restarts the per-step elapsed time shown by the timer.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _stepText = text;
                _stepStart = DateTime.Now;
                UpdateStepStatus();
            }));
        }

        /// <summary>
        /// The timer is created once and reused on later runs; its Tick runs on the UI thread.
        /// </summary>
        void StartTimer()
        {
            _stepText = "준비 중";
            _stepStart = DateTime.Now;
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _timer.Tick += (s, e) => UpdateStepStatus();
            }
            _timer.Start();
            UpdateStepStatus();
        }

        void UpdateStepStatus()
        {
            SetStatus(_stepText + "…  " + Cleaner.FormatTime(DateTime.Now - _stepStart), "StWarn");
        }

        void OnDeleteDone(List<StepResult> results, Exception error, bool dry, string logPath)
        {
            // The timer stops and _running is cleared before the results dialog, so the window can
            // close freely while it is open.
            if (_timer != null) _timer.Stop();
            _running = false;
            ProgramList.IsEnabled = true;
            SetBusy(false, null);

            if (error != null)
            {
                SetStatus("작업 중 오류가 났습니다: " + error.Message, "StErr");
                MessageBox.Show("작업 중 오류가 났습니다.\n\n" + error.Message, AppInfo.Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Counts the failed steps; zero selects the success status below.
            var fail = results.Count(r => !r.Ok);
            new ListDialog(dry ? "시험 결과" : "지우기 결과", results.Select(r => r.ToString()).ToList(),
                "결과가 없습니다.",
                logPath != null
                    ? "기록 파일: " + logPath
                    : "기록 파일을 남기지 못했습니다 (프로그램이 있는 곳에 쓸 수 없음).") { Owner = this }.ShowDialog();

            // After an error, the status set above is kept instead of being replaced by a summary.
            if (error == null)
            {
                SetStatus(dry ? "시험을 마쳤습니다. 실제로 지운 것은 없습니다."
                    : fail == 0 ? "모두 지웠습니다. 목록을 다시 찾습니다."
                    : "실패 " + fail + "개가 있습니다. 결과를 확인해 주세요.",
                    fail == 0 ? "StOk" : "StErr");
            }

            if (!dry) StartScan();   // 남은 흔적을 드러내려고 다시 찾는다
        }

        // 닫으면 삭제가 중간에 멈춘다
        void OnClosing(object sender, CancelEventArgs e)
        {
            // Asks only during a real removal, with No as the default, and cancels the close
            // unless Yes is chosen.
            if (!_running) return;
            if (MessageBox.Show(
                "지우는 중입니다.\n" +
                "지금 닫으면 진행 중인 삭제가 중간에 멈춰서 알툴즈가 반쯤 지워진 상태로 남을 수 있습니다.\n\n" +
                "그래도 닫을까요?", AppInfo.Title,
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                e.Cancel = true;
        }

        // ---------- 보이기 ----------

        void UpdateProgramCount()
        {
            ProgramCount.Text = _scan == null ? "" : _scan.Programs.Count + "개";
        }

        /// <summary>
        /// When the excluded program is installed, the card lists the kept items and shows its
        /// uninstall button; otherwise it lists the leftovers that will be deleted. The card is
        /// hidden when the program is not installed and nothing was left over. If it is installed
        /// with 0 kept items, the card and button show but the row is hidden.
        /// </summary>
        void ShowAlyac(ScanResult r)
        {
            var keeping = r.AlyacInstalled;
            var items = keeping ? r.Kept : r.AlyacLeftovers;
            AlyacCard.Visibility = keeping || items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            CntKept.Text = items.Count + "개";
            KeptLabel.Text = keeping ? "남겨 둘 알약 것" : "함께 지울 알약 찌꺼기";
            RowKept.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            BtnAlyac.Visibility = keeping ? Visibility.Visible : Visibility.Collapsed;
            AlyacText.Text = keeping
                ? AppInfo.KeepWords("알약은 지우지 않고 남겨 둡니다. 알약도 지우려면 [알약 제거 창 열기]로 먼저 지운 뒤 [다시 찾기]를 누르세요.")
                : AppInfo.KeepWords("알약은 깔려 있지 않습니다. 남은 알약 폴더·레지스트리도 찌꺼기라서 함께 지웁니다.");
        }

        void OnAlyac(object sender, RoutedEventArgs e)
        {
            // Only the first excluded entry is used, and at least one is required.
            if (_scan == null || _scan.Excluded.Count == 0 || _busy) return;
            var entry = _scan.Excluded[0];
            if (MessageBox.Show(
                "알약 자체 제거 창을 엽니다.\n\n" + entry.DisplayName +
                "\n\n제거는 열린 창에서 직접 진행해 주세요. 다 지운 뒤 [다시 찾기]를 누르면 목록이 바뀝니다.",
                AppInfo.Title, MessageBoxButton.OKCancel, MessageBoxImage.Information,
                MessageBoxResult.OK) != MessageBoxResult.OK) return;

            // Returns null on success or an error message to show.
            var error = Cleaner.OpenOwnUninstaller(entry);
            if (error != null)
                MessageBox.Show("알약 제거 창을 열지 못했습니다.\n" + error, AppInfo.Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        void OnHome(object sender, RoutedEventArgs e) => AppInfo.OpenHomepage();

        void OnManual(object sender, RoutedEventArgs e)
            => new ManualDialog { Owner = this }.ShowDialog();

        void OnRowClick(object sender, RoutedEventArgs e)
        {
            if (_scan == null) return;
            // Any tag other than the four named ones falls to the default case and opens the
            // shortcut list.
            var tag = (string)((Button)sender).Tag;
            string title; List<string> items; string empty;
            switch (tag)
            {
                case "proc":   title = "실행 중인 프로그램"; items = _scan.RunningProcesses; empty = "지금 실행 중인 알툴즈 관련 프로그램이 없습니다."; break;
                case "folder": title = "남은 폴더·파일"; items = _scan.Folders; empty = "남은 폴더가 없습니다."; break;
                case "reg":    title = "남은 레지스트리"; items = _scan.RegistryKeys; empty = "남은 레지스트리가 없습니다."; break;
                case "kept":
                    title = _scan.AlyacInstalled ? "남겨 둘 알약 폴더·레지스트리" : "함께 지울 알약 찌꺼기";
                    items = _scan.AlyacInstalled ? _scan.Kept : _scan.AlyacLeftovers;
                    empty = "없습니다."; break;
                default:       title = "바로가기"; items = _scan.Shortcuts; empty = "지울 바로가기가 없습니다."; break;
            }
            new ListDialog(title, items, empty) { Owner = this }.ShowDialog();
        }

        // ---------- 화면 공통 ----------

        void SetBusy(bool busy, string msg)
        {
            // The delete button is always disabled first and is re-evaluated only when going idle.
            // A null msg leaves the status text unchanged, and the wait cursor applies to the
            // whole app.
            _busy = busy;
            BtnRescan.IsEnabled = !busy;
            BtnDelete.IsEnabled = false;   // 끝나면 아래에서 다시 판단한다
            if (!busy) UpdateDeleteButton();
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
            if (msg != null) SetStatus(msg, "StWarn");
        }

        void SetStatus(string msg, string colorKey)
        {
            StatusText.Text = msg;
            // colorKey must name a brush resource, such as "StOk", "StWarn", "StErr" or "StIdle".
            StatusDot.Fill = (Brush)FindResource(colorKey);
        }
    }
}
