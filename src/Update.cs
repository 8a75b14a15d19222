using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace AltoolsCleaner
{
    // -------------------------------------------------------------------
    // 알툴즈 완전 삭제을(를) 스스로 업데이트하는 부분.
    //   1) 시작할 때 업데이트 서버의 latest.json을 보고 새 버전이 있으면 "업데이트할까요?" 하고 물어봅니다.
    //   2) [버전 알약]을 누르면 새 버전을 수동으로 확인합니다(최신이면 "최신입니다" 표시).
    //   3) 업데이트하면: 새 파일을 .new.exe로 받아 크기·확인값(SHA-256) 확인 →
    //      지금 exe 이름을 .old.exe로 바꾸고 그 자리에 새 exe 넣기 → 새 exe를 켠 채 종료.
    //      새 exe는 --updated 인자를 받으면 뒷정리(.old.exe 지우기)를 하고 결과를 알려 줍니다.
    // 인터넷이 안 되거나 파일이 이상하면 아무 일도 바꾸지 않고 현재 버전을 그대로 씁니다.
    // -------------------------------------------------------------------

    [DataContract]
    internal sealed class LatestInfo
    {
        /// <summary>
        /// FetchLatestAsync discards any info whose version is empty.
        /// </summary>
        [DataMember(Name = "version")] public string Version { get; set; }
        /// <summary>
        /// Stays 0 when absent from the JSON, which turns the size check off.
        /// </summary>
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        [DataMember(Name = "date")] public string Date { get; set; }
    }

    internal static class UpdateService
    {
        // 최신 버전 안내 파일 / 새 파일 / 배포 페이지
        public const string LatestUrl   = "https://altoolscleaner.example/latest.json";
        public const string DownloadUrl = "https://altoolscleaner.example/AltoolsCleaner.exe";
        public const string PageUrl     = "https://homepage.example/altoolscleaner/";

        // 업데이트 직후 새 exe를 실행할 때 붙이는 인자 (예전 exe가 .old.exe로 남아 있을 수 있음)
        public const string UpdatedArg = "--updated";

        // 업데이트를 받는 중복 실행 방지
        static bool _running;

        // 시작할 때 조용히 한 번 확인. 새 버전이 있으면 물어보고, 실패하면 아무것도 안 함.
        public static async Task AutoCheckAsync(Window owner, Func<bool> isBusy)
        {
            // The 8-second limit covers the whole fetch. Null covers no network, timeout,
            // unreadable JSON and empty version alike.
            var info = await FetchLatestAsync(8000);
            if (info == null || !IsNewer(info.Version)) return;
            // Busy is checked after the fetch, because the fetch can take seconds and work may
            // have started meanwhile.
            if (isBusy()) return; // 정리를 돌리는 중엔 끼어들지 않음
            OfferUpdate(owner, info);
        }

        // [버전 알약] 버튼: 즉시 확인해서 최신이면 최신이라고 알려 줌
        public static async Task ManualCheckAsync(Window owner, Func<bool> isBusy)
        {
            // While an update download is running, a manual check does nothing.
            if (_running) return;
            Mouse.OverrideCursor = Cursors.Wait;
            LatestInfo info;
            try { info = await FetchLatestAsync(10000); }
            finally { Mouse.OverrideCursor = null; }

            if (info == null)
            {
                if (MessageDialog.Ask(owner, "새 버전을 확인하지 못했습니다",
                        "업데이트 서버(altoolscleaner.example)에 연결하지 못했습니다.\n" +
                        "인터넷 연결이나 기관 네트워크 차단 여부를 확인해 주세요.\n\n" +
                        "새 버전은 홈페이지에서 직접 받을 수도 있습니다.",
                        "홈페이지 열기", "닫기"))
                    AppInfo.OpenUrl(PageUrl);
                return;
            }

            // IsNewer is also false when either version can't be parsed, so that case is reported
            // as up to date.
            if (IsNewer(info.Version))
            {
                if (isBusy())
                {
                    MessageDialog.Show(owner, "새 버전이 있습니다",
                        "새 버전 " + info.Version + IGa(info.Version) + " 있습니다.\n" +
                        "지금은 작업이 진행 중이라 업데이트할 수 없습니다. 작업이 끝난 뒤 버전 알약을 다시 눌러 주세요.");
                    return;
                }
                OfferUpdate(owner, info);
            }
            else
            {
                MessageDialog.Show(owner, "최신 버전입니다",
                    "지금 버전 " + AppInfo.Version + IGa(AppInfo.Version) + " 최신입니다." +
                    (string.IsNullOrEmpty(info.Date) ? "" : "\n(최근 배포일 " + info.Date + ")") +
                    "\n\n프로그램을 켤 때마다 새 버전을 자동으로 확인합니다.");
            }
        }

        // 업데이트 직후 새 exe가 켠 채로 한 번 실행함: 남아 있을 수 있는 .old.exe를 지우고 확인 창
        public static void AfterUpdate(Window owner)
        {
            string old = Path.Combine(Path.GetDirectoryName(CurrentExePath()), OldExeName());
            bool deleted = false;
            // Up to 10 tries with 300 ms pauses (about 3 s). The old process may still be exiting
            // and holding its file. A successful delete ends the loop, because the file no longer
            // exists.
            for (int i = 0; i < 10 && File.Exists(old); i++)
            {
                try { File.Delete(old); deleted = true; } // 이전 버전이 끝날 때까지 잠깐 기다림
                catch { System.Threading.Thread.Sleep(300); }
            }
            MessageDialog.Show(owner, "업데이트했습니다",
                "알툴즈 완전 삭제을(를) " + AppInfo.Version + EuroRo(AppInfo.Version) + " 업데이트했습니다." +
                (!deleted && File.Exists(old) ? "\n\n예전 파일 " + OldExeName() + "을(를) 지우지 못했습니다. 필요 없으면 직접 지워 주세요." : ""));
        }

        // -------------------------------- 화면 ------------------------------

        private static void OfferUpdate(Window owner, LatestInfo latest)
        {
            if (MessageDialog.Ask(owner, "새 버전이 있습니다",
                    "지금 " + AppInfo.Version + "  →  새 버전 " + latest.Version +
                    (string.IsNullOrEmpty(latest.Date) ? "" : "  (" + latest.Date + ")") +
                    "\n\n[지금 업데이트]를 누르면 새 파일을 받아 바꾼 뒤 프로그램을 다시 시작합니다.",
                    "지금 업데이트", "나중에"))
            {
                RunUpdateAsync(owner, latest);
            }
        }

        private static async Task RunUpdateAsync(Window owner, LatestInfo latest)
        {
            // _running is reset in finally, so a failed attempt can be retried.
            if (_running) return;
            _running = true;

            string exe = CurrentExePath();
            string dir = Path.GetDirectoryName(exe);
            // For example, AltoolsCleaner.exe gives AltoolsCleaner.new.exe.
            string newFile = Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".new.exe");
            string oldFile = Path.Combine(dir, OldExeName());

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Clears a partial download left by an earlier attempt.
                TryDelete(newFile);

                // 1) 새 파일 내려받기 (주소 뒤에 ?v=버전 을 붙여 캐시를 비켜 감) — 2분 안에 못 받으면 취소
                using (var wc = new WebClient())
                {
                    var download = wc.DownloadFileTaskAsync(new Uri(DownloadUrl + "?v=" + Uri.EscapeDataString(latest.Version ?? "")), newFile);
                    // 120000 ms is two minutes.
                    var done = await Task.WhenAny(download, Task.Delay(120000));
                    if (done != download)
                    {
                        wc.CancelAsync();
                        throw new TimeoutException("2분 안에 내려받지 못했습니다.");
                    }
                    await download; // 실패했으면 여기서 예외가 나옴
                }

                // 2) 받은 파일이 온전한지 확인 (크기 → SHA-256)
                var fi = new FileInfo(newFile);
                // Each check is skipped when latest.json leaves its value out (size 0 or empty
                // hash). Then only a completed download is required.
                if (latest.Size > 0 && fi.Length != latest.Size)
                    throw new InvalidDataException("받은 파일 크기가 다릅니다. (받음 " + fi.Length + " / 정상 " + latest.Size + ")");
                if (!string.IsNullOrEmpty(latest.Sha256) &&
                    !string.Equals(Sha256Of(newFile), latest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("받은 파일의 확인값(SHA-256)이 맞지 않습니다. 파일이 깨졌을 수 있습니다.");

                // 3) 교체: 지금 exe(실행 중)는 이름만 바꿔 두고, 그 자리에 새 exe를 넣음 (실행 중 파일은 이름 변경 가능)
                TryDelete(oldFile);
                // If this first move throws, nothing has been swapped yet, and the outer catch
                // only removes the download.
                File.Move(exe, oldFile);
                try
                {
                    File.Move(newFile, exe);
                }
                catch
                {
                    // Puts the running exe back under its own name, so the next start still finds
                    // it.
                    try { File.Move(oldFile, exe); } catch { } // 되돌리기 시도
                    throw;
                }

                // 4) 새 exe를 켠 채 이 창을 종료 (이 프로세스가 사라진 다음에 새 exe가 뒷정리를 함)
                try
                {
                    // The new process starts before this one exits. That is why AfterUpdate
                    // retries deleting .old.exe.
                    Process.Start(new ProcessStartInfo(exe, UpdatedArg) { UseShellExecute = true, WorkingDirectory = dir });
                }
                catch
                {
                    // Reverses both moves. The new file goes back to .new.exe, where the outer
                    // catch deletes it.
                    try { File.Move(exe, newFile); File.Move(oldFile, exe); } catch { } // 새 exe를 켜지 못하면 되돌리기 시도
                    throw;
                }
                Mouse.OverrideCursor = null;
                // The finally block still runs and clears _running.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                // A failed or unverified download is never left next to the exe.
                TryDelete(newFile);
                if (MessageDialog.Ask(owner, "업데이트하지 못했습니다",
                        "원인: " + ex.Message + "\n\n지금 쓰던 버전은 그대로입니다.\n" +
                        "홈페이지에서 직접 받을 수도 있습니다.",
                        "홈페이지 열기", "닫기"))
                    AppInfo.OpenUrl(PageUrl);
            }
            finally
            {
                _running = false;
            }
        }

        // -------------------------------- 도구 ------------------------------

        // 최신 버전 안내 파일을 timeoutMs 동안만 받아 옴. 못 받거나 버전이 비어 있으면 null.
        private static async Task<LatestInfo> FetchLatestAsync(int timeoutMs)
        {
            try
            {
                // OR-ing keeps the protocols already enabled and adds TLS 1.2.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    // The tick count makes every URL unique, so caches can't serve a stale
                    // latest.json.
                    var task = wc.DownloadDataTaskAsync(new Uri(LatestUrl + "?t=" + DateTime.UtcNow.Ticks));
                    var done = await Task.WhenAny(task, Task.Delay(timeoutMs));
                    if (done != task) { wc.CancelAsync(); return null; } // 시간 초과 — 백그라운드 요청도 멈춤
                    byte[] data = await task; // 실패했으면 여기서 예외
                    using (var ms = new MemoryStream(data))
                    {
                        var ser = new DataContractJsonSerializer(typeof(LatestInfo));
                        var info = ser.ReadObject(ms) as LatestInfo;
                        return info == null || string.IsNullOrEmpty(info.Version) ? null : info;
                    }
                }
            }
            catch { return null; }
        }

        // latest(W.X.Y.Z)가 지금 버전보다 새로운가. 읽지 못하면 false.
        public static bool IsNewer(string latest)
        {
            Version l, c;
            // Versions are compared numerically by parts: 1.2.10 is newer than 1.2.9, unlike a
            // string comparison. Text that isn't 2 to 4 numeric parts is rejected.
            if (!Version.TryParse(latest ?? "", out l)) return false;
            if (!Version.TryParse(AppInfo.Version, out c)) return false;
            return l > c;
        }

        private static string CurrentExePath()
        {
            // The path of the actual exe file, which is the one renamed and replaced.
            return Process.GetCurrentProcess().MainModule.FileName;
        }

        // .old.exe — .new.exe와 겹치지 않도록 앞뒤가 모두 다름
        private static string OldExeName()
        {
            return Path.GetFileNameWithoutExtension(CurrentExePath()) + ".old.exe";
        }

        private static string Sha256Of(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                var sb = new System.Text.StringBuilder();
                // "x2" gives two lowercase hex digits per byte, 64 characters in total.
                foreach (byte b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // 한국어 조사: 받침/모음으로 골라 씀 (버전 숫자 끝 글자 기준)
        private static string IGa(string v) { char c = Last(v); return "013678".IndexOf(c) >= 0 ? "이" : "가"; }
        /// <summary>
        /// After 0, 3 or 6, whose readings end in a consonant other than ㄹ, the particle is 으로.
        /// After every other digit it is 로. This differs from IGa, where 1, 7 and 8 take 이.
        /// </summary>
        private static string EuroRo(string v) { char c = Last(v); return "036".IndexOf(c) >= 0 ? "으로" : "로"; }
        /// <summary>
        /// An empty or null version is read as ending in '0', which gives 이 and 으로.
        /// </summary>
        private static char Last(string v) { return string.IsNullOrEmpty(v) ? '0' : v[v.Length - 1]; }

        private static void TryDelete(string path)
        {
            // Best effort: a file that can't be deleted is left in place without an error.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
