/*
 * Defines the app's small modal windows, each of which can be dragged by pressing the left mouse
 * button anywhere on it. ConfirmDialog summarises a scan and the programs about to be removed, and
 * reports whether the user picked a test run. ListDialog shows a list of strings, with an
 * empty-state message and an optional footer. MessageDialog shows a notice or a question and is
 * created only through its static Show and Ask methods. ManualDialog shows help text and app
 * details and can write a default settings file. Choices reach the caller through DialogResult,
 * which ShowDialog returns, and through ConfirmDialog.DryRun.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace AltoolsCleaner
{
    /// <summary>
    /// 지우기 전에 무엇을 어떻게 할지 한 번 더 보여 준다. 확인 없이 지우는 일이 없도록.
    /// </summary>
    public partial class ConfirmDialog : Window
    {
        /// <summary>
        /// Set only in OnGo, so it stays false when the dialog is cancelled; callers read it only
        /// after ShowDialog returned true.
        /// </summary>
        public bool DryRun { get; private set; }

        public ConfirmDialog(ScanResult scan, List<UninstallEntry> programs)
        {
            InitializeComponent();
            CntKill.Text = scan.RunningProcesses.Count + "개";
            CntLeft.Text = "폴더 " + scan.Folders.Count + " · 레지스트리 " + scan.RegistryKeys.Count +
                            " · 바로가기 " + scan.Shortcuts.Count;
            CntRemove.Text = programs.Count + "개";

            // At most six names are listed. For example, 9 programs give six bullet lines plus a
            // "외 3개" line, and 0 programs give only the "없음" line.
            var names = programs.Take(6).Select(p => "· " + p.DisplayName).ToList();
            if (programs.Count > 6) names.Add("외 " + (programs.Count - 6) + "개");
            if (programs.Count == 0) names.Add("없음");
            NameList.Text = string.Join("\n", names);

            // The sentence about the excluded program is appended only when the scan found
            // excluded or kept items. For example, Excluded 1 and Kept 0 gives a sum of 1, so it
            // is added.
            DevNote.Text = AppInfo.KeepWords(
                "남은 흔적은 프로그램을 지운 뒤 다시 찾아서 지웁니다. 모든 사용자의 알툴즈 설정도 함께 지워집니다." +
                (scan.Excluded.Count + scan.Kept.Count > 0 ? " 알약은 건드리지 않습니다." : ""));
            WarnText.Text = AppInfo.KeepWords(
                "※ 지운 프로그램은 되돌릴 수 없습니다. 프로그램마다 최대 10분 걸릴 수 있고, 그동안 창을 닫지 마세요.");

            // DragMove throws when the left button is no longer down, so the exception is
            // swallowed rather than crashing the window on a quick click.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        /// <summary>
        /// Switches the start button's caption and its style between the "PrimaryButton" and
        /// "DangerButton" resources; FindResource throws if either key is missing.
        /// </summary>
        void OnDryRunChanged(object sender, RoutedEventArgs e)
        {
            var dry = ChkDryRun.IsChecked == true;
            BtnGo.Content = dry ? "시험 시작" : "지우기 시작";
            BtnGo.Style = (Style)FindResource(dry ? "PrimaryButton" : "DangerButton");
        }

        void OnGo(object sender, RoutedEventArgs e)
        {
            // The checkbox state is copied at the moment of confirmation, and setting DialogResult
            // closes the modal window so that ShowDialog returns true.
            DryRun = ChkDryRun.IsChecked == true;
            DialogResult = true;
        }

        /// <summary>
        /// Setting false closes the window with ShowDialog returning false, and the caller then
        /// starts nothing.
        /// </summary>
        void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }

    /// <summary>
    /// 결과나 목록을 그냥 보여 주기만 하는 작은 창. 버튼은 [닫기]뿐이다.
    /// </summary>
    public partial class ListDialog : Window
    {
        /// <summary>
        /// Overload without a footer; it passes null, so the footer stays hidden.
        /// </summary>
        public ListDialog(string title, List<string> items, string emptyMessage)
            : this(title, items, emptyMessage, null)
        {
        }

        public ListDialog(string title, List<string> items, string emptyMessage, string footer)
        {
            InitializeComponent();
            TitleText.Text = title;
            CountText.Text = items.Count + "개";
            // The list is bound even when it is empty; in that case it is collapsed, the empty
            // message is shown instead, and the count reads "0개".
            Items.ItemsSource = items;

            if (items.Count == 0)
            {
                Items.Visibility = Visibility.Collapsed;
                EmptyText.Text = emptyMessage;
                EmptyText.Visibility = Visibility.Visible;
            }
            // The footer appears only for a non-empty string.
            if (!string.IsNullOrEmpty(footer))
            {
                FooterText.Text = footer;
                FooterText.Visibility = Visibility.Visible;
            }
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        void OnClose(object sender, RoutedEventArgs e) => Close();
    }

    /// <summary>
    /// 알림이나 물음을 보여 주는 작은 창. Show는 [확인] 하나, Ask는 두 버튼이다.
    /// </summary>
    public partial class MessageDialog : Window
    {
        /// <summary>
        /// Private, so only Show and Ask create instances. A null no label leaves the second button
        /// hidden, giving a single-button notice.
        /// </summary>
        MessageDialog(Window owner, string title, string message, string yes, string no)
        {
            InitializeComponent();
            Owner = owner;
            TitleText.Text = title;
            MessageText.Text = AppInfo.KeepWords(message);
            BtnYes.Content = yes;
            // The no button is IsCancel, so it and Esc close the dialog with DialogResult false.
            if (no != null) { BtnNo.Content = no; BtnNo.Visibility = Visibility.Visible; }
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        /// <summary>
        /// Blocks until the window closes and discards the result.
        /// </summary>
        public static void Show(Window owner, string title, string message)
            => new MessageDialog(owner, title, message, "확인", null).ShowDialog();

        /// <summary>
        /// Returns true only when the yes button set DialogResult; the no button, Esc or closing
        /// the window give false or null, and both become false.
        /// </summary>
        public static bool Ask(Window owner, string title, string message, string yes, string no)
            => new MessageDialog(owner, title, message, yes, no).ShowDialog() == true;

        void OnYes(object sender, RoutedEventArgs e) => DialogResult = true;
    }

    /// <summary>
    /// 사용 설명서와 앱 정보. 기본 settings.json도 여기서 만든다.
    /// </summary>
    public partial class ManualDialog : Window
    {
        public ManualDialog()
        {
            InitializeComponent();
            // The help text embeds RunLog.LogDir, taken when the dialog is constructed.
            ManualText.Text = AppInfo.KeepWords(
                "찾기\n" +
                "켜면 이 PC에 깔린 프로그램, 실행 중인 프로그램, 남은 폴더·레지스트리·바로가기를 바로 찾습니다. " +
                "지운 뒤나 목록을 새로 보고 싶을 때는 [다시 찾기]를 누르세요.\n\n" +
                "살펴보기\n" +
                "왼쪽은 지울 프로그램입니다. 오른쪽 줄(실행 중인 프로그램, 남은 폴더·파일, 남은 레지스트리, 바로가기)을 " +
                "누르면 찾은 항목의 목록이 열립니다.\n\n" +
                "지우기\n" +
                "[지우기]를 누르면 무엇을 어떻게 지울지 확인 창이 먼저 뜹니다. [지우기 시작]을 누르면 실행 중인 프로그램을 끄고, " +
                "프로그램마다 자체 제거 프로그램을 조용히 돌린 뒤 남은 폴더·레지스트리·바로가기를 지웁니다. " +
                "확인 창에서 \"시험으로만 해 보기\"를 켜면 실제로 지우지 않고 무엇을 할지만 보여 줍니다.\n\n" +
                "백신\n" +
                "settings.json의 ExcludeKeywords에 적힌 백신은 지우지 않습니다. 깔려 있으면 그 폴더·레지스트리도 남겨 둡니다. " +
                "그것도 지우려면 [알약 제거 창 열기]로 자체 제거 창을 열어 지운 뒤 [다시 찾기]를 누르세요. " +
                "깔려 있지 않으면 남은 폴더·레지스트리는 찌꺼기라서 함께 지웁니다.\n\n" +
                "기록\n" +
                "지울 때마다 기록 파일을 남깁니다. 문제가 생기면 이 파일을 보내 주세요. 30일이 지난 기록은 지웁니다.\n" +
                RunLog.LogDir + "\n\n" +
                "설정\n" +
                "프로그램과 같은 폴더에 settings.json이 있으면 거기에 적힌 목록을 씁니다. " +
                "아래 [기본 settings.json 만들기]로 기본 설정 파일을 만들어 고칠 수 있습니다.\n\n" +
                "업데이트\n" +
                "켤 때마다 새 버전을 확인합니다. 위쪽의 버전 표시를 누르면 바로 확인합니다.");
            AboutTitle.Text = AppInfo.Title + " v" + AppInfo.Version;
            AboutCopyright.Text = AppInfo.CopyrightLine;
            AboutNote.Text = AppInfo.KeepWords(AppInfo.CopyrightNote);
            HomepageText.Text = AppInfo.Homepage;
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        void OnHomepage(object sender, RoutedEventArgs e) => AppInfo.OpenHomepage();

        /// <summary>
        /// WriteDefault returns null on success or an error message, and either outcome is reported
        /// in a MessageDialog owned by this window.
        /// </summary>
        void OnWriteSettings(object sender, RoutedEventArgs e)
        {
            // An existing file is never overwritten, so edited lists are not lost.
            if (Settings.FileExists)
            {
                MessageDialog.Show(this, "설정 파일", "settings.json이 이미 있어 그대로 둡니다.\n" + Settings.FilePath);
                return;
            }
            string err = Settings.WriteDefault();
            if (err != null) MessageDialog.Show(this, "설정 파일을 만들지 못했습니다", err);
            else MessageDialog.Show(this, "설정 파일", "기본 settings.json을 만들었습니다.\n" + Settings.FilePath);
        }

        void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
