namespace ZenviFen;

internal sealed partial class AboutDialog : Form, IThemed
{
    /// <summary>Hair animation frames: the hair strip cut into circle-masked tiles, played at <see cref="HairFps"/> over the medallion.</summary>
    private static Bitmap[] _hair;
    /// <summary>
    /// With 24 frames this plays the strip once a second.
    /// </summary>
    private const double HairFps = 24;

    private readonly AboutInfo _info;
    private readonly Palette _pal;
    private readonly AboutButton _check, _close;
    private readonly AboutLink _news;
    private readonly TextBox _notes;
    private string _status;
    private string _notesTitle;
    private bool _showNotes, _busy;

    public Palette Palette => _pal;
}
