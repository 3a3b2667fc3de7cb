/*
 * Cuts the embedded hair strip into square tiles, six per row, and masks each tile to a circle on
 * a transparent premultiplied bitmap. The resulting frames are painted over the mascot medallion.
 */
using System.Drawing.Drawing2D;

namespace ZenviFen;

internal sealed partial class AboutDialog
{
    private static Bitmap[] LoadHair()
    {
        using var strip = LoadRes("ZenviFen.mascot-hair.jpg");
        if (strip is null) return null;
        // Each tile's side is a sixth of the strip width, e.g. a 1536×1024 strip gives w=256 and 4
        // rows, so 24 frames; a missing resource returns null instead.
        int w = strip.Width / 6, cols = 6, rows = strip.Height / w;
        var frames = new Bitmap[cols * rows];
        for (int i = 0; i < frames.Length; i++)
        {
            var fb = new Bitmap(w, w, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(fb))
            using (var tb = new TextureBrush(strip, WrapMode.Clamp, new Rectangle(i % cols * w, i / cols * w, w, w)))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                g.FillEllipse(tb, 0, 0, w - 1, w - 1);
            }
            frames[i] = fb;
        }
        return frames;
    }
}
