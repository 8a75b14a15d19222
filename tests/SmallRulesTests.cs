/*
 * Covers small standalone rules: joining words for display, the prefix StepResult puts on its
 * text, version comparison for updates, and the time format.
 */
using System;
using AltoolsCleaner;
using Xunit;

public class SmallRulesTests
{
    [Fact]
    public void KeepWordsJoinsOnlyNonSpaceNeighbours()
    {
        // A U+2060 word joiner goes between adjacent non-space characters so a line never breaks
        // inside a word, while spaces stay as break points.
        Assert.Equal("가\u2060나 다", AppInfo.KeepWords("가나 다"));
        Assert.Null(AppInfo.KeepWords(null));
        Assert.Equal("", AppInfo.KeepWords(""));
    }

    [Fact]
    public void StepResultReadsTestThenSuccessThenFailure()
    {
        // Dry wins over Ok when the prefix is chosen.
        Assert.StartsWith("시험", new StepResult { Dry = true, Ok = false, Name = "a" }.ToString());
        Assert.StartsWith("성공", new StepResult { Ok = true, Name = "a" }.ToString());
        // With neither flag set: status, a separator, the name, then the outcome on its own line.
        Assert.Equal("실패  ·  a\nb", new StepResult { Name = "a", Outcome = "b" }.ToString());
    }

    [Fact]
    public void IsNewerComparesWithTheRunningVersion()
    {
        var v = new Version(AppInfo.Version);
        // One build higher than the running version counts as newer; an equal, lower or
        // unparseable string does not.
        Assert.True(UpdateService.IsNewer(new Version(v.Major, v.Minor, v.Build + 1).ToString()));
        Assert.False(UpdateService.IsNewer(AppInfo.Version));
        Assert.False(UpdateService.IsNewer("0.0.0"));
        Assert.False(UpdateService.IsNewer("new"));
    }

    [Fact]
    public void FormatTimeShowsMinutesFromOneMinuteOn()
    {
        Assert.Equal("59초", Cleaner.FormatTime(TimeSpan.FromSeconds(59)));
        // Minutes appear from 60 seconds on: 125 seconds gives 2 minutes and 5 seconds.
        Assert.Equal("2분 5초", Cleaner.FormatTime(TimeSpan.FromSeconds(125)));
    }
}
