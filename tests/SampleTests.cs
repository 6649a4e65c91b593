/*
 * Tests location parsing and the equality rules of queue items.
 */
using MassLynxSampleMonitor;
using Xunit;

public class SampleCellTests
{
    [Fact]
    public void ParseLocationString_ReadsPanelRowColumn()
    {
        // "2:C,11" gives 2, 3 and 11, with C as the third letter; a lowercase or two-letter row
        // gives null.
        Assert.Equal(new[] { 2, 3, 11 }, SampleCell.ParseLocationString("2:C,11"));
        Assert.Null(SampleCell.ParseLocationString("2:c,11"));
        Assert.Null(SampleCell.ParseLocationString("2:CD,11"));
    }
}

public class SampleQueueItemTests
{
    [Fact]
    public void SamePositionsInOtherOrder_AreEqual()
    {
        var a = new SampleQueueItem("A");
        a.SampleAddRange(3, 5);
        a.SampleAddArray(new[] { 1 });
        var b = new SampleQueueItem("A");
        b.SampleAddArray(new[] { 5, 1 });
        b.SampleAddRange(3, 4);

        // a holds 3,4,5,1 and b holds 5,1,3,4, the same set, so they are equal and hash alike.
        Assert.True(a == b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
    }

    [Fact]
    public void SampleAddRange_EndBelowStart_AddsNothing()
    {
        var item = new SampleQueueItem("A");
        // An end below the start adds nothing and does not throw.
        item.SampleAddRange(5, 3);
        Assert.Empty(item.SampleList);
    }
}
