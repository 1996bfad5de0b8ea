/*
 * Checks that filling one missing year between two frames adds a single interpolated point flagged
 * as estimated.
 */
using PelbeTro.Models.TimeSeries;
using PelbeTro.Service.TimeSeries;
using Xunit;

namespace PelbeTro.Tests;

public class TimeSeriesGapFillerTests
{
    [Fact]
    public void InterpolateRemaining_FillsInnerGapLinearlyAndMarksItEstimated()
    {
        var dataset = new TimeSeriesDataset
        {
            Frames =
            {
                new TimeSeriesFrame { Year = 2000, Items = { new TimeSeriesPoint { Name = "A", Value = 10 } } },
                new TimeSeriesFrame { Year = 2002, Items = { new TimeSeriesPoint { Name = " A ", Value = 30 } } },
            }
        };

        int added = TimeSeriesGapFiller.InterpolateRemaining(dataset);

        Assert.Equal(1, added);
        var point = Assert.Single(dataset.FrameOf(2001)!.Items);
        // Halfway between 10 in 2000 and 30 in 2002 gives 20.
        Assert.Equal(20, point.Value, 6);
        Assert.True(point.Estimated);
    }
}
