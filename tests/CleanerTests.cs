/*
 * Exercises the cleaner's uninstall, folder, registry, shortcut and process steps against
 * throwaway temp files, a per-test key under HKCU\Software and fake uninstaller scripts, in both
 * real and dry runs. Each test gets its cleaner from NewCleaner, which records the cleaner's log
 * path so Dispose can delete it along with the temp folder and the key. The last tests call the
 * static command helpers directly to check how an uninstall string becomes an executable plus
 * silent arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AltoolsCleaner;
using Microsoft.Win32;
using Xunit;

public class CleanerTests : IDisposable
{
    /// <summary>
    /// Unique per test instance, because xUnit makes a new instance for each test, so two tests
    /// never share a folder.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "clean" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Per-instance registry key name; the registry tests create and remove it, and Entry points
    /// its RegistryPath at a child of it.
    /// </summary>
    readonly string _key = "t" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Log files opened by every cleaner made here, deleted in Dispose.
    /// </summary>
    readonly List<string> _logs = new List<string>();

    public CleanerTests() { Directory.CreateDirectory(_dir); }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
        // throwOnMissingSubKey is false, so tests that never created the key still dispose without
        // error.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + _key, false);
        foreach (var log in _logs) File.Delete(log);
        // A non-recursive delete throws on a folder that still holds other logs, and the empty
        // catch keeps Dispose from failing then.
        try { Directory.Delete(RunLog.LogDir); } catch { } // only when empty
    }

    // As MainWindow's worker makes it.
    Cleaner NewCleaner(bool dry, List<string> processes = null)
    {
        // The second constructor argument is the test-run flag that the dry-run tests depend on.
        var cleaner = new Cleaner(new Settings { Processes = processes, UninstallTimeoutSeconds = 60 }, dry);
        cleaner.LeftoversDryRun = AppInfo.LeftoversTestOnly;
        // Every cleaner opens its own run log, so the path is kept for Dispose to delete.
        _logs.Add(cleaner.Log.FilePath);
        return cleaner;
    }

    // A fake Inno uninstaller that writes its arguments beside itself and exits with the given code.
    string FakeUninstaller(int exitCode)
    {
        // Named unins000.exe so the cleaner treats it as the unins kind (see IsInno), which gets
        // the very-silent switch set.
        string exe = Path.Combine(_dir, "unins000.exe");
        // A shell script with a shebang: it overwrites args.txt in its own folder with the
        // arguments it received, so a test can read back exactly what the cleaner passed.
        File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\nexit " + exitCode + "\n");
        TestFiles.MakeExecutable(exe);
        return exe;
    }

    UninstallEntry Entry(string uninstall)
    {
        // The quiet string is empty, so BuildCommand works from UninstallString alone;
        // RegistryPath names a key under the test key that no test creates.
        return new UninstallEntry { DisplayName = "Test", UninstallString = uninstall, QuietUninstallString = "",
                                    RegistryPath = @"HKCU\Software\" + _key + @"\gone" };
    }

    [Fact]
    public void UninstallRunsTheInnoUninstallerSilently()
    {
        // The /LOG from the registry string must be dropped: the check below expects only the
        // three silent switches.
        var r = NewCleaner(false).Uninstall(Entry(FakeUninstaller(0) + " /LOG"));

        Assert.True(r.Ok, r.Outcome);
        Assert.StartsWith("지웠습니다", r.Outcome);
        Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", File.ReadAllText(Path.Combine(_dir, "args.txt")).Trim());
    }

    [Fact]
    public void UninstallReportsFailuresAndSkipsAndDryRuns()
    {
        // Exit codes here are 8 bits, so 1603 can't be returned; 2 takes the same failure branch.
        var failed = NewCleaner(false).Uninstall(Entry(FakeUninstaller(2)));
        // A nonzero exit gives Ok false and puts the exit code into the outcome text.
        Assert.False(failed.Ok);
        Assert.Equal("실패했습니다 (종료 코드 2)", failed.Outcome);

        // An empty uninstall string yields no command (compare Build("  ") returning null below),
        // so the step is skipped and reported as not Ok.
        var skipped = NewCleaner(false).Uninstall(Entry(""));
        Assert.False(skipped.Ok);
        Assert.Contains("건너뛰었습니다", skipped.Outcome);

        // Removed first so the File.Exists check below proves the dry run never started the
        // script.
        File.Delete(Path.Combine(_dir, "args.txt"));
        var dry = NewCleaner(true).Uninstall(Entry(FakeUninstaller(0)));
        // A dry run still reports Ok with Dry set, and its outcome names the silent arguments it
        // would have used.
        Assert.True(dry.Ok && dry.Dry);
        Assert.Contains("/VERYSILENT", dry.Outcome);
        Assert.False(File.Exists(Path.Combine(_dir, "args.txt")));
    }

    [Fact]
    public void CleanFoldersRemovesTreesAndFilesAndCountsMissingOnesAsDone()
    {
        // One folder tree, one file, and below a path that never exists; all three count toward
        // the total.
        string tree = Path.Combine(_dir, "tree"), file = Path.Combine(_dir, "single.dat");
        Directory.CreateDirectory(Path.Combine(tree, "sub"));
        File.WriteAllText(Path.Combine(tree, "sub", "a.txt"), "a");
        File.WriteAllText(file, "b");

        var r = NewCleaner(false).CleanFolders(new List<string> { tree, file, Path.Combine(_dir, "missing") });

        Assert.True(r.Ok, r.Outcome);
        // The missing path counts as removed, which is why the count is 3 and not 2.
        Assert.Equal("3개 지움", r.Outcome);
        Assert.False(Directory.Exists(tree) || File.Exists(file));
    }

    [Fact]
    public void CleanRegistryRemovesKeysAndFailsOnAnUnknownHive()
    {
        // The key is given a child so that the delete must remove a whole tree.
        Registry.CurrentUser.CreateSubKey(@"Software\" + _key + @"\child").Close();

        // HKXX is not a hive the cleaner knows; that entry fails while the HKCU one is still
        // removed, so one failure does not stop the rest.
        var r = NewCleaner(false).CleanRegistry(new List<string> { @"HKCU\Software\" + _key, @"HKXX\Software\" + _key });

        Assert.False(r.Ok);
        // The outcome gives the counts, then after a newline each path that failed.
        Assert.Equal("1개 지움, 1개 실패:\n" + @"HKXX\Software\" + _key, r.Outcome);
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\" + _key));
    }

    [Fact]
    public void CleanShortcutsDeletesFilesAndReportsAMissingOne()
    {
        // Unlike CleanFolders, a missing shortcut counts as a failure.
        string lnk = Path.Combine(_dir, "a.lnk"), missing = Path.Combine(_dir, "b.lnk");
        File.WriteAllText(lnk, "");

        var r = NewCleaner(false).CleanShortcuts(new List<string> { lnk, missing });

        Assert.False(r.Ok);
        Assert.Equal("1개 지움, 1개 실패:\n" + missing, r.Outcome);
        Assert.False(File.Exists(lnk));
    }

    [Fact]
    public void ATestRunOnlyListsTheLeftoversItWouldDelete()
    {
        string folder = Path.Combine(_dir, "keep"), lnk = Path.Combine(_dir, "keep.lnk"), key = @"HKCU\Software\" + _key;
        Directory.CreateDirectory(folder);
        File.WriteAllText(lnk, "");
        Registry.CurrentUser.CreateSubKey(@"Software\" + _key).Close();
        var cleaner = NewCleaner(true); // the confirm dialog's test-run option

        // All three leftover steps share one dry cleaner; each must report one planned item and
        // leave it in place.
        var results = new[] { cleaner.CleanFolders(new List<string> { folder }),
                              cleaner.CleanRegistry(new List<string> { key }),
                              cleaner.CleanShortcuts(new List<string> { lnk }) };

        foreach (var r in results) Assert.True(r.Ok && r.Dry && r.Outcome.StartsWith("지울 예정 1개"), r.Outcome);
        // Everything created above still exists, so the test run deleted nothing.
        Assert.True(Directory.Exists(folder) && File.Exists(lnk));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\" + _key));
    }

    [Fact]
    public void KillProcessesInADryRunNamesTheRunningProcess()
    {
        // Six characters of the unique key make the process name unique to this test instance.
        string name = "kill" + _key.Substring(1, 6);
        using (var p = TestFiles.StartNamed(_dir, name))
        {
            try
            {
                // Only this process name is configured, so the count of 1 can only come from the
                // started copy.
                var r = NewCleaner(true, new List<string> { name + ".exe" }).KillProcesses();
                Assert.Equal("끌 예정: " + name + ".exe (1개)", r.Outcome);
                // Still running proves the dry run only listed the process.
                Assert.False(p.HasExited);
            }
            finally { p.Kill(); p.WaitForExit(); }
        }
    }

    // ---------- commands ----------

    static string[] Build(string uninstall, string quiet = "")
    {
        string exe, args;
        // BuildCommand returns false when no command can be made; Build maps that to null and
        // otherwise pairs the executable with its arguments.
        bool ok = Cleaner.BuildCommand(new UninstallEntry { UninstallString = uninstall, QuietUninstallString = quiet }, out exe, out args);
        return ok ? new[] { exe, args } : null;
    }

    [Fact]
    public void BuildCommandPicksTheSilentFormOfEachUninstaller()
    {
        // For an unins*.exe both the quiet string and the original arguments are ignored and the
        // very-silent switches replace them.
        Assert.Equal(new[] { "/p/unins000.exe", "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART" }, Build("\"/p/unins000.exe\" /LOG", "/p/unins000.exe /SILENT"));
        // For other programs a quiet string, when present, is used as given, with the quotes
        // stripped from its path.
        Assert.Equal(new[] { "/p/setup.exe", "/quiet /x" }, Build("/p/setup.exe", "\"/p/setup.exe\" /quiet /x"));
        // An msiexec /I command becomes /x with the product code split from /I, plus /qn
        // /norestart, and the executable is normalized to lowercase msiexec.exe.
        Assert.Equal(new[] { "msiexec.exe", "/x {12345678-1234-1234-1234-123456789ABC} /qn /norestart" },
                     Build("MsiExec.exe /I{12345678-1234-1234-1234-123456789ABC}"));
        // The same rewrite applies when /I is followed by a package path instead of a product
        // code.
        Assert.Equal(new[] { "msiexec.exe", "/x /p/a.msi /qn /norestart" }, Build("msiexec.exe /I /p/a.msi"));
        Assert.Equal(new[] { "/p/remove.exe", "/S" }, Build("/p/remove.exe"));
        // With no quiet string and no known installer, /S is the silent switch, and it is not
        // doubled when already present.
        Assert.Equal(new[] { "/p/remove.exe", "/S" }, Build("/p/remove.exe /S"));
        Assert.Null(Build("  "));
    }

    static string[] Split(string cmd)
    {
        string exe, args;
        return Cleaner.SplitCommand(cmd, out exe, out args) ? new[] { exe, args } : null;
    }

    [Fact]
    public void SplitCommandSeparatesThePathFromItsArguments()
    {
        // A value containing a space checks expansion and quoting together.
        Environment.SetEnvironmentVariable("SPLIT_TEST_DIR", "/p q");
        try
        {
            // Variables inside a quoted path are expanded, and everything after the closing quote
            // becomes the arguments.
            Assert.Equal(new[] { "/p q/x.exe", "/s /t" }, Split("\"%SPLIT_TEST_DIR%/x.exe\" /s /t"));
            // An unquoted path with spaces splits after the .exe, not at the first space.
            Assert.Equal(new[] { "/p q/x.exe", "/s" }, Split("/p q/x.exe /s"));
            // An unclosed quote takes the whole rest as the path, with no arguments.
            Assert.Equal(new[] { "/p q/x.exe /s", "" }, Split("\"/p q/x.exe /s"));
            // Without .exe in the string, the split is at the first space.
            Assert.Equal(new[] { "/p/tool", "--rm" }, Split("/p/tool --rm"));
            Assert.Null(Split(""));
        }
        finally { Environment.SetEnvironmentVariable("SPLIT_TEST_DIR", null); }
    }

    [Fact]
    public void IsInnoKnowsUninsExeOnly()
    {
        // Other numbers than 000 match too, even quoted and followed by arguments.
        Assert.True(Cleaner.IsInno("\"/p/unins001.exe\" /x"));
        Assert.False(Cleaner.IsInno("/p/setup.exe"));
        Assert.False(Cleaner.IsInno(""));
    }
}
