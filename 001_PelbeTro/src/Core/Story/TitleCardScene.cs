/*
 * Paints the title card for a local time t: blocks grow in on an isometric podium, then the
 * heading fades and scales in, a rule extends, the caption fades in and the narration is shown as
 * a kicker. Each element starts and eases over its own window of t via StoryCanvas.Seg and
 * EaseOutCubic. The block heights come from a seeded Rng, and the heading falls back to the
 * caption when it is blank.
 */
namespace PelbeTro.Core.Story;

using SkiaSharp;

/// <summary>Title backdrop: a quick build-in of blocks on an isometric podium,
/// with the heading landing in front.</summary>
public sealed class TitleCardScene : IScenePainter
{
    public string Kind => "title";

    public void Draw(SceneRenderContext ctx)
    {
        var b = ctx.Bounds;
        var st = ctx.Style;
        double t = ctx.LocalT;

        float podY = b.Height * 0.80f;
        // The division binds before the addition, so the seed changes only once every 1000 frames:
        // frames 0–999 share one seed and frame 1000 gets the next.
        var rng = new StoryCanvas.Rng(20903u + (uint)ctx.FrameIndex / 1000u);

        // Isometric podium first, so the build-in reads grounded.
        float stepW = b.Height * 0.030f;
        // The origin is 5.5 spacings (stepW × 2.6 each) left of centre. With 11 blocks, the last
        // one sits 4.5 spacings to the right.
        float origin = b.MidX - stepW * 2.6f * 5.5f;
        StoryCanvas.DrawIsoGround(ctx.Canvas, b.MidX, podY, b.Width * 0.34f, st, 70);

        for (int i = 0; i < 11; i++)
        {
            // Each block's window starts 0.035 later than the previous one, so the blocks rise in
            // sequence from the left.
            double s = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(t, 0.15 + i * 0.035, 0.5));
            // Next is drawn before the skip below, so every block consumes one random value and
            // each block always receives the same value.
            float h = (float)((0.5 + rng.Next() * 2.4) * b.Height * 0.022 * s);
            if (h < 1f) continue;
            float x = origin + i * stepW * 2.6f;
            bool hero = i == 5;
            var col = hero ? StoryStyle.Lighten(st.Accent, 0.15f) : st.BlockBase;
            // The block's width eases from 70% to 100% of stepW. The hero block at index 5 is
            // lighter and nearly opaque.
            StoryCanvas.DrawIsoBox(ctx.Canvas, x, podY, stepW * (float)(0.7 + 0.3 * s), h, col, (byte)(hero ? 235 : 150), true);
        }

        double dropT = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(t, 0.05, 0.6));
        float headH = b.Height * 0.098f;
        // The heading grows from 95.5% to full size, pivoting at 42% of the height through the
        // translate–scale–translate sequence below.
        double scale = 0.955d + 0.045d * dropT;
        var heading = ctx.Scene.Heading;
        if (string.IsNullOrWhiteSpace(heading)) heading = ctx.Scene.Caption;
        using var headFont = new SKFont(ctx.Assets.CjkTypeface, headH) { Embolden = true };
        using var headPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(st.Ink, (byte)(255d * dropT)) };
        var headLines = StoryCanvas.WrapText(heading, headFont, b.Width * 0.76f, maxLines: 2);
        float lineH = headH * 1.24f;
        // The heading lines are centred vertically around 44% of the height. With two lines, y0 is
        // 0.44H − 0.5 × lineH.
        float y0 = b.Height * 0.44f - (headLines.Count - 1) * lineH * 0.5f;
        ctx.Canvas.Save();
        ctx.Canvas.Translate(b.MidX, b.Height * 0.42f);
        ctx.Canvas.Scale((float)scale);
        ctx.Canvas.Translate(-b.MidX, -b.Height * 0.42f);
        for (int i = 0; i < headLines.Count; i++)
            StoryCanvas.DrawTextCenter(ctx.Canvas, headLines[i], b.MidX, y0 + i * lineH, headFont, headPaint);
        ctx.Canvas.Restore();

        double ruleT = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(t, 0.35, 0.5));
        if (ruleT > 0)
            SceneChrome.DrawRule(ctx, b.MidX, b.Height * 0.545f, b.Width * 0.16f * (float)ruleT, st.Accent);

        // The caption is shown only if it is not already standing in as the heading (by ordinal
        // comparison) and the heading produced at least one line.
        if (!string.IsNullOrWhiteSpace(ctx.Scene.Caption) && headLines.Count > 0
            && !string.Equals(ctx.Scene.Caption, heading, StringComparison.Ordinal))
        {
            double capT = StoryCanvas.EaseOutCubic(StoryCanvas.Seg(t, 0.42, 0.5));
            float capH = b.Height * 0.033f;
            using var capFont = new SKFont(ctx.Assets.CjkTypeface, capH);
            using var capPaint = new SKPaint { IsAntialias = true, Color = StoryStyle.Alpha(st.InkDim, (byte)(255d * capT)) };
            StoryCanvas.DrawTextCenter(ctx.Canvas, ctx.Scene.Caption, b.MidX, b.Height * 0.645f, capFont, capPaint);
        }

        if (!string.IsNullOrWhiteSpace(ctx.Scene.Narration))
            SceneChrome.DrawKicker(ctx, ctx.Scene.Narration);
    }
}
