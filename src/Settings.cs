using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace AltoolsCleaner
{
    // 설정은 코드(exe) 안에 기본값으로 들어 있고, 같은 폴더에 settings.json 파일이 있으면
    // 거기에 적힌 목록을 씁니다.
    // settings.json 파일이 없거나 읽지 못하면 아래 기본값으로 돌아갑니다.
    public class Settings
    {
        public List<string> PublisherKeywords { get; set; } // 제작사(게시자) 글자에 이 중 하나가 들어 있어야 함
        public List<string> ExcludeKeywords { get; set; }   // 제작사/제품명에 하나라도 있으면 건드리지 않음
        public List<string> Processes { get; set; }         // 종료할 프로세스 이름(.exe)
        public List<string> Folders { get; set; }           // 지울 폴더 (%가 들어간 말은 환경변수로 풀음)
        public List<string> UserFolders { get; set; }       // 로그인한 사람 폴더(AppData 아래) — 사람 수만큼 찾아서 삭제
        public List<string> RegistryKeys { get; set; }      // 지울 레지스트리 키 (HKCU\가 들어가면 사람 수만큼 반복)
        public List<string> ShortcutNames { get; set; }     // 바탕화면 바로가기 이름에 들어 있으면 지움
        public List<string> ShortcutTargets { get; set; }   // 또는 가리키는 파일 경로에 들어 있으면 지움
        public int UninstallTimeoutSeconds { get; set; }    // 제거 프로그램 기다리는 시간 (초)

        public static string FilePath
        {
            // Resolved against the exe's own folder, not the current working directory, so a
            // shortcut started from elsewhere still finds the file.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json"); }
        }

        // 기본 설정을 settings.json에 적음. 실패하면 오류 메시지를 돌려줌.
        public static string WriteDefault()
        {
            try
            {
                File.WriteAllText(FilePath, DefaultJson, new UTF8Encoding(false));
                // Null means success. Any exception is turned into its message rather than thrown.
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        public static bool FileExists
        {
            // Any error while checking counts as "no file".
            get { try { return File.Exists(FilePath); } catch { return false; } }
        }

        /// <summary>
        /// This one string is both the fallback for Load and what WriteDefault writes, so both
        /// always agree. Backslashes are escaped twice, once for C# and once for JSON: "\\\\" in
        /// source becomes a single backslash in the parsed path.
        /// </summary>
        public const string DefaultJson =
            "{\r\n" +
            "  \"PublisherKeywords\": [ \"ESTsoft\", \"이스트소프트\" ],\r\n" +
            "  \"ExcludeKeywords\": [ \"알약\", \"ALYac\" ],\r\n" +
            "  \"Processes\": [ \"ALUpdate.exe\", \"ALZip.exe\", \"ALSee.exe\", \"ALSong.exe\", \"ALCapture.exe\", \"ALDrive.exe\", \"ALPDF.exe\", \"ALManager.exe\", \"ESTUpdater.exe\", \"zum.exe\" ],\r\n" +
            "  \"Folders\": [\r\n" +
            "    \"%ProgramFiles%\\\\ESTsoft\",\r\n" +
            "    \"%ProgramFiles(x86)%\\\\ESTsoft\",\r\n" +
            "    \"%ProgramData%\\\\ESTsoft\",\r\n" +
            "    \"%ProgramData%\\\\Microsoft\\\\Windows\\\\Start Menu\\\\Programs\\\\ESTsoft\",\r\n" +
            "    \"%ProgramData%\\\\Microsoft\\\\Windows\\\\Start Menu\\\\Programs\\\\알툴즈\"\r\n" +
            "  ],\r\n" +
            "  \"UserFolders\": [\r\n" +
            "    \"AppData\\\\Roaming\\\\ESTsoft\",\r\n" +
            "    \"AppData\\\\Local\\\\ESTsoft\",\r\n" +
            "    \"AppData\\\\Roaming\\\\Microsoft\\\\Windows\\\\Start Menu\\\\Programs\\\\ESTsoft\",\r\n" +
            "    \"AppData\\\\Roaming\\\\Microsoft\\\\Windows\\\\Start Menu\\\\Programs\\\\알툴즈\"\r\n" +
            "  ],\r\n" +
            "  \"RegistryKeys\": [\r\n" +
            "    \"HKCU\\\\SOFTWARE\\\\ESTsoft\",\r\n" +
            "    \"HKLM\\\\SOFTWARE\\\\ESTsoft\",\r\n" +
            "    \"HKLM\\\\SOFTWARE\\\\WOW6432Node\\\\ESTsoft\"\r\n" +
            "  ],\r\n" +
            "  \"ShortcutNames\": [ \"알집\", \"알씨\", \"알송\", \"알PDF\", \"알드라이브\", \"알캡처\", \"알키퍼\", \"알마인드\", \"알매니저\", \"앨런\", \"알툴즈\" ],\r\n" +
            "  \"ShortcutTargets\": [ \"ESTsoft\", \"이스트소프트\" ],\r\n" +
            "  \"UninstallTimeoutSeconds\": 600\r\n" +
            "}\r\n";

        private static Settings Parse(string json)
        {
            var ser = new DataContractJsonSerializer(typeof(Settings));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (Settings)ser.ReadObject(ms);
        }

        // ExcludeKeywords에 적힌 말이 들어간 항목은 제거하지 않음
        public bool IsExcluded(string text)
        {
            // Null or empty text is never excluded.
            if (string.IsNullOrEmpty(text)) return false;
            // ExcludeKeywords must be non-null here. Load guarantees that by filling missing
            // lists.
            foreach (var kw in ExcludeKeywords)
                if (!string.IsNullOrEmpty(kw) && text.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // 파일이 없거나 글씨가 깨졌으면 기본값을 씀. 항목이 빠져 있는 파일은 빠진 부분만 기본값으로 메움.
        public static Settings Load(out string error)
        {
            error = null;
            string text = DefaultJson;
            try
            {
                // A missing file is not an error: the defaults are used silently and error stays
                // null.
                if (File.Exists(FilePath)) text = File.ReadAllText(FilePath, Encoding.UTF8);
            }
            catch (Exception e)
            {
                error = "settings.json을 읽을 수 없어 기본값을 씁니다. (" + e.Message + ")";
                text = DefaultJson;
            }

            Settings s;
            try { s = Parse(text); }
            catch (Exception e)
            {
                error = "settings.json 형식이 잘못되어 기본값을 씁니다. 파일을 지우면 기본값으로 돌아갑니다. (" + e.Message + ")";
                // The error is still returned, so the caller can report it while running on the
                // defaults.
                s = Parse(DefaultJson);
            }

            // A fresh parse on every call, so lists borrowed from it are not shared between
            // Settings instances.
            var d = Parse(DefaultJson);
            if (s.PublisherKeywords == null) s.PublisherKeywords = d.PublisherKeywords;
            if (s.ExcludeKeywords == null) s.ExcludeKeywords = d.ExcludeKeywords;
            if (s.Processes == null) s.Processes = d.Processes;
            if (s.Folders == null) s.Folders = d.Folders;
            if (s.UserFolders == null) s.UserFolders = d.UserFolders;
            if (s.RegistryKeys == null) s.RegistryKeys = d.RegistryKeys;
            if (s.ShortcutNames == null) s.ShortcutNames = d.ShortcutNames;
            if (s.ShortcutTargets == null) s.ShortcutTargets = d.ShortcutTargets;
            // A missing number deserializes as 0, so zero or negative values become the 600-second
            // default.
            if (s.UninstallTimeoutSeconds <= 0) s.UninstallTimeoutSeconds = 600;
            return s;
        }
    }
}
