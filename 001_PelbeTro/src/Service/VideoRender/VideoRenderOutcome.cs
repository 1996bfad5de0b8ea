/*
 * Process-wide store for the title band position as fractions of frame height; SetTitleGeometry
 * ignores non-finite or non-positive values, and Reset clears HasResult but keeps the last ratios.
 */
namespace PelbeTro.Service.VideoRender;

public static class VideoRenderOutcome
{
    public static double TitleCenterYRatio { get; private set; } = 0.10;
    public static double TitleHeightRatio { get; private set; } = 0.05;
    public static bool HasResult { get; private set; }

    public static void SetTitleGeometry(double centerYRatio, double heightRatio)
    {
        if (!double.IsFinite(centerYRatio) || !double.IsFinite(heightRatio)) return;
        if (centerYRatio <= 0 || heightRatio <= 0) return;
        TitleCenterYRatio = centerYRatio;
        TitleHeightRatio = heightRatio;
        HasResult = true;
    }

    public static void Reset()
    {
        HasResult = false;
    }
}
