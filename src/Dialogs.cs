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
        /// This stays false unless Go is pressed. A cancelled dialog never reports a dry run.
        /// </summary>
        public bool DryRun { get; private set; }

        public ConfirmDialog(ScanResult scan, List<UninstallEntry> programs)
        {
            InitializeComponent();
            CntKill.Text = scan.RunningProcesses.Count + "개";
            CntLeft.Text = "폴더 " + scan.Folders.Count + " · 레지스트리 " + scan.RegistryKeys.Count +
                            " · 바로가기 " + scan.Shortcuts.Count;
            CntRemove.Text = programs.Count + "개";

            // At most six names are listed. For example, 9 programs give six lines plus "외 3개".
            var names = programs.Take(6).Select(p => "· " + p.DisplayName).ToList();
            if (programs.Count > 6) names.Add("외 " + (programs.Count - 6) + "개");
            // An empty list shows "없음" instead of a blank area.
            if (programs.Count == 0) names.Add("없음");
            NameList.Text = string.Join("\n", names);

            DevNote.Text = AppInfo.KeepWords(
                "남은 흔적은 프로그램을 지운 뒤 다시 찾아서 지웁니다. 모든 사용자의 알툴즈 설정도 함께 지워집니다." +
                (scan.Excluded.Count + scan.Kept.Count > 0 ? " 알약은 건드리지 않습니다." : ""));
            WarnText.Text = AppInfo.KeepWords(
                "※ 지운 프로그램은 되돌릴 수 없습니다. 프로그램마다 최대 10분 걸릴 수 있고, 그동안 창을 닫지 마세요.");

            // DragMove throws if the left button is no longer pressed, for example after a fast
            // click. That is swallowed so clicking the borderless window cannot crash it.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        void OnDryRunChanged(object sender, RoutedEventArgs e)
        {
            var dry = ChkDryRun.IsChecked == true;
            BtnGo.Content = dry ? "시험 시작" : "지우기 시작";
            BtnGo.Style = (Style)FindResource(dry ? "PrimaryButton" : "DangerButton");
        }

        void OnGo(object sender, RoutedEventArgs e)
        {
            // The checkbox is read only here, so the value reported is the state at the moment Go
            // was pressed.
            DryRun = ChkDryRun.IsChecked == true;
            DialogResult = true;
        }

        void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }

    /// <summary>
    /// 결과나 목록을 그냥 보여 주기만 하는 작은 창. 버튼은 [닫기]뿐이다.
    /// </summary>
    public partial class ListDialog : Window
    {
        public ListDialog(string title, List<string> items, string emptyMessage)
            : this(title, items, emptyMessage, null)
        {
        }

        /// <summary>
        /// When items is empty, the list is hidden and emptyMessage is shown. A null or empty
        /// footer stays collapsed.
        /// </summary>
        public ListDialog(string title, List<string> items, string emptyMessage, string footer)
        {
            InitializeComponent();
            TitleText.Text = title;
            CountText.Text = items.Count + "개";
            Items.ItemsSource = items;

            if (items.Count == 0)
            {
                Items.Visibility = Visibility.Collapsed;
                EmptyText.Text = emptyMessage;
                EmptyText.Visibility = Visibility.Visible;
            }
            if (!string.IsNullOrEmpty(footer))
            {
                FooterText.Text = footer;
                FooterText.Visibility = Visibility.Visible;
            }
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
