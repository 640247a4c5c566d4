using System.Drawing.Drawing2D;

namespace AssetOnlineLauncher;

/// <summary>The header: the title and subtitle until a banner image is set, then the image.</summary>
public sealed class BannerPanel : Panel
{
    private readonly string _title;
    private readonly string _subtitle;
    private Image? _image;

    public BannerPanel(string title, string subtitle)
    {
        _title = title;
        _subtitle = subtitle;
        DoubleBuffered = true;
    }

    /// <summary>
    /// Copies into a new Bitmap so the stream and decoded image can be disposed here; a GDI+ image
    /// read from a stream needs that stream kept open.
    /// </summary>
    public void SetImage(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        using var img = Image.FromStream(ms);
        // The old image is disposed only after the new bytes decode, so undecodable bytes throw
        // and leave the current banner shown.
        _image?.Dispose();
        _image = new Bitmap(img);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Skips a zero-sized panel, where the cover scale is meaningless and a LinearGradientBrush
        // over an empty rectangle throws.
        if (Width == 0 || Height == 0) return;
        if (_image != null)
        {
            // Scaled to cover the panel, centred.
            var s = Math.Max((float)Width / _image.Width, (float)Height / _image.Height);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // E.g. a 64×22 image in a 640×300 panel: s = max(10, 13.64) = 13.64, drawn about
            // 873×300 at x ≈ -116, so the sides are cropped.
            g.DrawImage(_image, (Width - _image.Width * s) / 2, (Height - _image.Height * s) / 2, _image.Width * s, _image.Height * s);
            return;
        }
        using var back = new LinearGradientBrush(ClientRectangle, Color.FromArgb(60, 70, 140), Color.FromArgb(20, 21, 30), 90f);
        g.FillRectangle(back, ClientRectangle);
        using var titleFont = new Font(Font.FontFamily, 30f, FontStyle.Bold);
        // Offsets are fixed from the bottom edge; in a panel under 120 px tall the title starts
        // above the top.
        TextRenderer.DrawText(g, _title, titleFont, new Point(24, Height - 120), Color.White);
        TextRenderer.DrawText(g, _subtitle, Font, new Point(30, Height - 56), Color.FromArgb(170, 176, 194));
    }
}

/// <summary>A flat progress bar: the track, filled from the left to Value (0 to 1).</summary>
public sealed class FlatProgressBar : Control
{
    private double _value;

    public FlatProgressBar() => DoubleBuffered = true;

    public double Value
    {
        get => _value;
        // Out-of-range values are clamped, e.g. 1.2 becomes 1 and -0.5 becomes 0, so the fill
        // never passes the right edge.
        set { _value = Math.Max(0, Math.Min(1, value)); Invalidate(); }
    }

    public Color Fill { get; set; } = Color.RoyalBlue;
    public Color Track { get; set; } = Color.DimGray;

    protected override void OnPaint(PaintEventArgs e)
    {
        using var track = new SolidBrush(Track);
        using var fill = new SolidBrush(Fill);
        e.Graphics.FillRectangle(track, ClientRectangle);
        // Truncates: Width 200 at Value 0.499 fills 99 px.
        e.Graphics.FillRectangle(fill, 0, 0, (int)(Width * _value), Height);
    }
}

public static class Ui
{
    /// <summary>Clips the control to a rectangle with rounded corners, kept as it resizes.</summary>
    public static void Round(Control c, int radius)
    {
        // Does nothing while the control is smaller than two radii, since the corner arcs would
        // overlap; the previous region stays.
        void Apply()
        {
            var d = radius * 2;
            if (c.Width < d || c.Height < d) return;
            using var path = new GraphicsPath();
            path.AddArc(0, 0, d, d, 180, 90);
            path.AddArc(c.Width - d, 0, d, d, 270, 90);
            path.AddArc(c.Width - d, c.Height - d, d, d, 0, 90);
            path.AddArc(0, c.Height - d, d, d, 90, 90);
            path.CloseFigure();
            // The replaced region is disposed only once the new one is set.
            var old = c.Region;
            c.Region = new Region(path);
            old?.Dispose();
        }
        // The handler is never removed, so the control keeps radius for its lifetime; Apply also
        // runs once now for the current size.
        c.SizeChanged += (_, _) => Apply();
        Apply();
    }
}
