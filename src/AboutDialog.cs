using System.Drawing.Drawing2D;

namespace ZenviFen;

/// <summary>About ZenviFen: a black warp-speed starfield behind the mascot medallion, the name and version chips, and a privacy manifesto column (or the release notes).</summary>
internal sealed partial class AboutDialog : Form, IThemed
{
    /// <summary>
    /// Shared by every instance and loaded once; never disposed here, so later dialogs reuse it.
    /// </summary>
    private static Image _mascot;
    /// <summary>
    /// Read once at type load so the static hair frames are never cut when animations are off.
    /// </summary>
    private static readonly bool _reducedMotionStatic = !AnimationsEnabled();

    private const int W = 580;
    private const int H = 612;
    /// <summary>
    /// Height of the starfield band; the footer starts here and ticks only invalidate down to it.
    /// </summary>
    private const int FieldH = 482;
}
