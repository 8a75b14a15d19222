/*
 * Drives the scanner's private static steps through reflection against made-up uninstall entries,
 * temp folders reached through an environment variable, and registry keys, all named with a
 * per-instance id so Dispose can find and remove them. The constructor's settings hold a publisher
 * keyword, an exclude keyword standing for the antivirus, two folders, and three registry keys,
 * one under an unknown hive. Each step fills a ScanResult; a result handed in with an Excluded
 * entry stands for the antivirus being installed, which changes what ScanFolders and ScanRegistry
 * list, keep or report as leftovers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AltoolsCleaner;
using Microsoft.Win32;
using Xunit;

// Registry keys, temp folders, logs and settings.json are shared state, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ScannerTests : IDisposable
{
    const string UninstallRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Every entry and key made here starts with this id, which lets Dispose find them and lets the
    /// asserts filter out real installed programs.
    /// </summary>
    readonly string _id = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly string _dir = Path.Combine(Path.GetTempPath(), "scan" + Guid.NewGuid().ToString("N"));
    readonly Settings _cfg;

    public ScannerTests()
    {
        Directory.CreateDirectory(_dir);
        _cfg = new Settings
        {
            PublisherKeywords = new List<string> { "Pub" + _id },
            ExcludeKeywords = new List<string> { "av" + _id },
            Folders = new List<string> { "%SCAN_TEST_DIR%/plain", "%SCAN_TEST_DIR%/mixed" },
            UserFolders = new List<string>(),
            RegistryKeys = new List<string> { @"HKCU\Software\" + _id + "plain", @"HKCU\Software\" + _id + "mixed", @"HKXX\Software\" + _id },
        };
    }

    public void Dispose()
    {
        // Only uninstall subkeys starting with this instance's id are removed, in both hives, so
        // real entries are left alone.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            using (var root = hive.OpenSubKey(UninstallRoot, true))
                if (root != null)
                    foreach (var name in root.GetSubKeyNames().Where(n => n.StartsWith(_id)))
                        root.DeleteSubKeyTree(name);
        // throwOnMissingSubKey is false, so tests that never made these keys still dispose
        // cleanly.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + _id + "plain", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + _id + "mixed", false);
        Directory.Delete(_dir, true);
        Environment.SetEnvironmentVariable("SCAN_TEST_DIR", null);
    }

    static ScanResult Run(string step, Settings cfg, ScanResult r = null)
    {
        r = r ?? new ScanResult();
        // Steps are private static methods taking (Settings, ScanResult); Invoke fills the given
        // result in place, so a test can pass one already prepared.
        typeof(Scanner).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { cfg, r });
        return r;
    }

    void Entry(RegistryKey hive, string name, string displayName, string publisher, string uninstall = null)
    {
        // The key is the id plus the suffix, so the same suffix under both hives gives the
        // HKLM/HKCU duplicate the first test needs.
        using (var k = hive.CreateSubKey(UninstallRoot + @"\" + _id + name))
        {
            // Passing null leaves DisplayName out, for the nameless-entry case.
            if (displayName != null) k.SetValue("DisplayName", displayName);
            k.SetValue("Publisher", publisher);
            if (uninstall != null) k.SetValue("UninstallString", uninstall);
        }
    }

    [Fact]
    public void ScanProgramsListsTheSuiteAndSetsTheAntivirusApart()
    {
        string pub = "Pub" + _id + " Inc.";
        Entry(Registry.LocalMachine, "b", _id + " B", pub, "/p/b.exe");
        Entry(Registry.CurrentUser, "a", _id + " A", pub, "/p/a.exe");
        Entry(Registry.CurrentUser, "b", _id + " B", pub, "/p/b.exe");          // same name and command: once
        Entry(Registry.LocalMachine, "other", _id + " Other", "Someone else", "/p/o.exe");
        // Without a DisplayName this entry lands in neither list.
        Entry(Registry.LocalMachine, "noname", null, pub, "/p/n.exe");
        // Excluded through the keyword in its name, although its publisher does not match.
        Entry(Registry.LocalMachine, "av", "av" + _id + " 2", "Someone else", "/p/av.exe");
        // The publisher matches, but the exclude keyword in its uninstall path, in different
        // letter case, moves it to Excluded.
        Entry(Registry.LocalMachine, "avcmd", _id + " Tool", pub, "/p/Av" + _id + "/u.exe");

        var r = Run("ScanPrograms", _cfg);

        var mine = r.Programs.Where(p => p.DisplayName.StartsWith(_id)).ToList();
        // Only A and B remain: the two copies of B collapse into one, Other is dropped for its
        // publisher.
        Assert.Equal(new[] { _id + " A", _id + " B" }, mine.Select(p => p.DisplayName));
        // A came from HKCU, so it is marked per-user.
        Assert.True(mine[0].PerUser);
        Assert.Equal(new[] { "av" + _id + " 2", _id + " Tool" }, r.Excluded.Select(p => p.DisplayName).OrderBy(n => n));
        // With excluded entries found, AlyacInstalled is set.
        Assert.True(r.AlyacInstalled);
    }

    [Fact]
    public void ScanProgramsNamesTheKindOfUninstaller()
    {
        string pub = "Pub" + _id;
        Entry(Registry.CurrentUser, "msi", _id + " 1", pub, "MsiExec.exe /X{00000000-0000-0000-0000-000000000000}");
        Entry(Registry.CurrentUser, "inno", _id + " 2", pub, "\"/p/unins000.exe\"");
        Entry(Registry.CurrentUser, "none", _id + " 3", pub);
        Entry(Registry.CurrentUser, "other", _id + " 4", pub, "/p/remove.exe");

        var kinds = Run("ScanPrograms", _cfg).Programs.Where(p => p.DisplayName.StartsWith(_id)).Select(p => p.Kind);

        // The kind follows the uninstall string: msiexec, an unins*.exe, no string at all, or
        // anything else.
        Assert.Equal(new[] { "MSI", "Inno", "삭제 명령 없음", "기타" }, kinds);
    }

    string Folder(string path)
    {
        Directory.CreateDirectory(Path.Combine(_dir, path));
        return Path.Combine(_dir, path);
    }

    [Fact]
    public void ScanFoldersKeepsTheAntivirusOnlyWhileItIsInstalled()
    {
        Environment.SetEnvironmentVariable("SCAN_TEST_DIR", _dir);
        string plain = Folder("plain"), mixed = Folder("mixed");
        // mixed holds the antivirus folder, another folder and, below, a loose file.
        string av = Folder("mixed/av" + _id), own = Folder("mixed/own");
        File.WriteAllText(Path.Combine(mixed, "x.dat"), "");

        var installed = new ScanResult();
        // One Excluded entry is enough to stand for the antivirus being installed.
        installed.Excluded.Add(new UninstallEntry());
        Run("ScanFolders", _cfg, installed);
        // While it is installed, mixed is not listed whole: its other folder and its file are
        // listed one by one, and the antivirus folder goes to Kept.
        Assert.Equal(new[] { plain, own, Path.Combine(mixed, "x.dat") }, installed.Folders);
        Assert.Equal(new[] { av }, installed.Kept);

        var missing = Run("ScanFolders", _cfg);
        // Without it, mixed is listed whole and the antivirus folder is reported as a leftover
        // instead of kept.
        Assert.Equal(new[] { plain, mixed }, missing.Folders);
        Assert.Equal(new[] { av }, missing.AlyacLeftovers);
        Assert.Empty(missing.Kept);
    }

    [Fact]
    public void ScanRegistryKeepsTheAntivirusOnlyWhileItIsInstalled()
    {
        string plain = @"HKCU\Software\" + _id + "plain", mixed = @"HKCU\Software\" + _id + "mixed";
        Registry.CurrentUser.CreateSubKey(@"Software\" + _id + @"plain\child").Close();
        Registry.CurrentUser.CreateSubKey(@"Software\" + _id + @"mixed\av" + _id).Close();
        Registry.CurrentUser.CreateSubKey(@"Software\" + _id + @"mixed\own").Close();

        var installed = new ScanResult();
        installed.Excluded.Add(new UninstallEntry());
        Run("ScanRegistry", _cfg, installed);
        // The same split as for folders: the plain key whole, the mixed key's other child alone.
        Assert.Equal(new[] { plain, mixed + @"\own" }, installed.RegistryKeys);
        Assert.Equal(new[] { mixed + @"\av" + _id }, installed.Kept);
        Assert.Contains(installed.Warnings, w => w.Contains(@"HKXX\Software\" + _id));

        var missing = Run("ScanRegistry", _cfg);
        // Not installed, so the mixed key is listed whole and its antivirus child becomes a
        // leftover.
        Assert.Equal(new[] { plain, mixed }, missing.RegistryKeys);
        Assert.Equal(new[] { mixed + @"\av" + _id }, missing.AlyacLeftovers);
    }

    [Fact]
    public void ScanProcessesCountsARunningProcess()
    {
        string name = "scan" + _id.Substring(1, 6);
        using (var p = TestFiles.StartNamed(_dir, name))
        {
            try
            {
                var r = Run("ScanProcesses", new Settings { Processes = new List<string> { name + ".exe" } });
                // Each entry reads as the name, two spaces, then the count in parentheses.
                Assert.Equal(new[] { name + ".exe  (1개)" }, r.RunningProcesses);
            }
            finally { p.Kill(); p.WaitForExit(); }
        }
    }
}
