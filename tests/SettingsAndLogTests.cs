/*
 * Checks how settings load from settings.json, with defaults when it is absent, missing values
 * filled in, and a broken file reported, and how the run log names, encodes and prunes its files.
 * Settings.FilePath is always on the cleanup list, so Dispose removes any settings file a test
 * wrote; tests add the log files they make.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AltoolsCleaner;
using Xunit;

// settings.json and logs/ live beside the test assembly.
public class SettingsAndLogTests : IDisposable
{
    readonly List<string> _made = new List<string> { Settings.FilePath };

    public void Dispose()
    {
        foreach (var f in _made) File.Delete(f);
        try { Directory.Delete(RunLog.LogDir); } catch { } // only when empty
    }

    [Fact]
    public void LoadWithoutAFileGivesTheDefaults()
    {
        string error;
        var s = Settings.Load(out error);
        Assert.Null(error);
        // The default exclude keywords, in this order.
        Assert.Equal(new[] { "알약", "ALYac" }, s.ExcludeKeywords);
        Assert.Contains("ALZip.exe", s.Processes);
        Assert.Equal(600, s.UninstallTimeoutSeconds);
    }

    [Fact]
    public void LoadKeepsTheFilesListsAndFillsTheRest()
    {
        // A zero timeout counts as unset and is replaced by the default 600, while the given
        // Processes list is kept.
        File.WriteAllText(Settings.FilePath, "{ \"Processes\": [ \"a.exe\" ], \"UninstallTimeoutSeconds\": 0 }");
        string error;
        var s = Settings.Load(out error);
        Assert.Null(error);
        Assert.Equal(new[] { "a.exe" }, s.Processes);
        Assert.Equal(new[] { "알약", "ALYac" }, s.ExcludeKeywords);
        Assert.Equal(600, s.UninstallTimeoutSeconds);
    }

    [Fact]
    public void LoadOfABrokenFileGivesTheErrorAndTheDefaults()
    {
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(Settings.FilePath, "{ \"Processes\": [ ");
        string error;
        var s = Settings.Load(out error);
        // Load still returns usable defaults and hands the message back through error instead of
        // throwing.
        Assert.StartsWith("settings.json 형식이 잘못되어 기본값을 씁니다.", error);
        Assert.Contains("ALZip.exe", s.Processes);
    }

    [Fact]
    public void WriteDefaultWritesAFileThatLoadsCleanly()
    {
        // WriteDefault returns null on success.
        Assert.Null(Settings.WriteDefault());
        Assert.True(Settings.FileExists);
        string error;
        Assert.Equal(600, Settings.Load(out error).UninstallTimeoutSeconds);
        Assert.Null(error);
    }

    [Fact]
    public void IsExcludedIgnoresCaseAndEmptyText()
    {
        string error;
        var s = Settings.Load(out error);
        // The match is a case-insensitive substring test against the exclude keywords.
        Assert.True(s.IsExcluded("C:/alyac/x"));
        // Sharing only the first letters with a keyword is not enough.
        Assert.False(s.IsExcluded("ALZip"));
        // Null and empty text are never excluded.
        Assert.False(s.IsExcluded(null));
        Assert.False(s.IsExcluded(""));
    }

    // ---------- log ----------

    [Fact]
    public void RunLogWritesEachLineToANamedFileWithABom()
    {
        var log = new RunLog(false);
        log.Add("한 줄");
        // A dry log is named with an extra suffix, so real and test runs can be told apart.
        var dry = new RunLog(true);
        _made.AddRange(new[] { log.FilePath, dry.FilePath });

        Assert.Equal(RunLog.LogDir, Path.GetDirectoryName(log.FilePath));
        // The name carries eight digits, an underscore, then six digits.
        Assert.Matches(@"^삭제기록_\d{8}_\d{6}\.txt$", Path.GetFileName(log.FilePath));
        Assert.Matches(@"^삭제기록_\d{8}_\d{6}_시험\.txt$", Path.GetFileName(dry.FilePath));
        var bytes = File.ReadAllBytes(log.FilePath);
        // The file starts with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
        // Each line is written after a prefix that ends in two spaces.
        Assert.EndsWith("  한 줄", Encoding.UTF8.GetString(bytes).TrimEnd());
    }

    [Fact]
    public void RunLogRemovesOnlyItsOwnLogsOlderThan30Days()
    {
        Directory.CreateDirectory(RunLog.LogDir);
        string old = Path.Combine(RunLog.LogDir, "삭제기록_20000101_000000.txt");
        string recent = Path.Combine(RunLog.LogDir, "삭제기록_20000102_000000.txt");
        string other = Path.Combine(RunLog.LogDir, "other.txt");
        _made.AddRange(new[] { old, recent, other });
        foreach (var f in new[] { old, recent, other }) File.WriteAllText(f, "");
        // Old and recent sit on either side of the 30-day line; other is old too but does not
        // match the log name pattern.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-29));
        File.SetLastWriteTime(other, DateTime.Now.AddDays(-31));

        // Constructing a RunLog runs the pruning, so no other call is needed before the checks.
        _made.Add(new RunLog(false).FilePath);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent) && File.Exists(other));
    }
}
