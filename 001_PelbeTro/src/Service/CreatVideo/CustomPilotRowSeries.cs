/*
 * Row series over PilotInfo items that fills each bar with its own item's Paint after the base
 * class has measured the point.
 */
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using PelbeTro.Models;

namespace PelbeTro.Service.CreatVideo;

public class CustomPilotRowSeries : RowSeries<PilotInfo>
{
    protected override void OnPointMeasured(ChartPoint point)
    {
        base.OnPointMeasured(point);

        if (point.Context.DataSource is PilotInfo pilotInfo)
        {
            if (point.Context.Visual is RoundedRectangleGeometry geometry)
            {
                // A Paint of any other type casts to null, which clears the bar's fill.
                geometry.Fill = pilotInfo.Paint as LiveChartsCore.Painting.Paint;
            }
        }
    }
}
