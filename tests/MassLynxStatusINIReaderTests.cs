/*
 * Tests the status reader against real status.ini files written to a fresh temporary folder. Each
 * test writes the file, builds a reader on its path, then checks either the calls to the LoadIni
 * callback or what UpdateStatus returns and leaves in QueueInfo and LastUpdateTime. Callback calls
 * are gathered in a BlockingCollection because those after the first come from the reload watcher
 * and the polling timer, not from the test thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using MassLynxSampleMonitor;
using Xunit;

public class MassLynxStatusINIReaderTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mlsm-" + Guid.NewGuid().ToString("N"));

    public MassLynxStatusINIReaderTests()
    {
        Directory.CreateDirectory(_dir);
        // UpdatePeriod is static, so this applies to every test; the short period lets the timer
        // fire many times within the 15-second waits.
        MassLynxStatusINIReader.UpdatePeriod = TimeSpan.FromMilliseconds(200);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private string WriteStatus(string time, params string[] queueLines)
    {
        var path = Path.Combine(_dir, "status.ini");
        // The layout the reader parses: Time in day-month-year,time form under [Time Stamp], then
        // the given lines under [Queue Status].
        File.WriteAllText(path, $"[Time Stamp]\nTime={time}\n[Queue Status]\n{string.Join("\n", queueLines)}\n");
        return path;
    }

    /// <summary>
    /// Puts the items and their positions into one string, so the test checks merging and order in
    /// a single comparison.
    /// </summary>
    private static string Describe(SampleQueueItem[] items) =>
        string.Join(";", items.Select(i => i.UserSPL + ":" + string.Join(",", i.SampleList)));

    [Fact]
    public void LoadIni_HandsQueueToCallback_AndFollowsRewrite()
    {
        var path = WriteStatus("13-12-2026,09:30:00",
            "1=B\tSamples 4 to 5: Queued", "2=A\tSamples 1 to 2: Queued", "3=B\tSamples 7 to 7: Queued", "Total samples=5");
        using var reader = new MassLynxStatusINIReader(path);
        var calls = new BlockingCollection<(SampleQueueItem[] Items, bool Changed)>();

        reader.LoadIni((items, changed) => calls.Add((items, changed)));

        Assert.True(calls.TryTake(out var first));
        Assert.True(first.Changed);
        // The two B lines merge into one item holding 4, 5 and 7, and the items come out in name
        // order.
        Assert.Equal("A:1,2;B:4,5,7", Describe(first.Items));

        WriteStatus("13-12-2026,09:31:00", "1=C\tSamples 2 to 3: Queued", "Total samples=2");
        // Calls from the polling timer that find nothing new come with changed = false.
        (SampleQueueItem[] Items, bool Changed) next;
        do
            Assert.True(calls.TryTake(out next, TimeSpan.FromSeconds(15)));
        while (!next.Changed);
        Assert.Equal("C:2,3", Describe(next.Items));
        // Shows the Time is read day first: 13-12-2026 is 13 December.
        Assert.Equal(new DateTime(2026, 12, 13, 9, 31, 0), reader.LastUpdateTime);
    }

    [Fact]
    public void SameTimeAgain_GivesFalse_AndKeepsStatus()
    {
        var path = WriteStatus("13-12-2026,09:30:00", "1=A\tSamples 1 to 2: Queued", "Total samples=2");
        using var reader = new MassLynxStatusINIReader(path);
        var calls = new BlockingCollection<(SampleQueueItem[] Items, bool Changed)>();
        reader.LoadIni((items, changed) => calls.Add((items, changed)));
        Assert.True(calls.TryTake(out _));

        // A reload of a file whose Time did not change is not parsed again.
        WriteStatus("13-12-2026,09:30:00", "1=Z\tSamples 8 to 9: Queued", "Total samples=2");
        Assert.True(calls.TryTake(out var reload, TimeSpan.FromSeconds(15)));
        Assert.False(reload.Changed);
        // The queue is still A:1,2 and not Z:8,9, because the rewritten lines were never parsed.
        Assert.Equal("A:1,2", Describe(reload.Items));
        Assert.False(reader.UpdateStatus());
        Assert.Equal("A:1,2", Describe(reader.QueueInfo));
    }

    [Fact]
    public void TimeInOtherFormat_GivesFalse()
    {
        using var reader = new MassLynxStatusINIReader(WriteStatus("2026-12-13 09:30:00", "1=A\tSamples 1 to 2: Queued"));
        // A Time in another form is rejected: false, an empty queue and no update time.
        Assert.False(reader.UpdateStatus());
        Assert.Empty(reader.QueueInfo);
        Assert.Null(reader.LastUpdateTime);
    }

    [Fact]
    public void NoQueue_GivesEmptyQueue()
    {
        using var reader = new MassLynxStatusINIReader(WriteStatus("13-12-2026,09:30:00", "1=No queue", "Total samples=0"));
        // "No queue" gives an empty queue, but the Time still counts as a new update.
        Assert.True(reader.UpdateStatus());
        Assert.Empty(reader.QueueInfo);
        Assert.NotNull(reader.LastUpdateTime);
    }

    [Fact]
    public void LineWithoutSamplesField_IsSkipped()
    {
        using var reader = new MassLynxStatusINIReader(WriteStatus("13-12-2026,09:30:00",
            "1=A\tSamples 1 to 2: Queued", "2=B\tWaiting", "Total samples=2"));
        // "Waiting" has no "Samples x to y" part, so only that line is dropped.
        Assert.True(reader.UpdateStatus());
        Assert.Equal("A:1,2", Describe(reader.QueueInfo));
    }
}
