/*
 * Draws a slim progress bar as a light grey pill-shaped track with a dark pill-shaped fill whose
 * width follows Value as a percentage, clipped to the pill outline on resize.
 */
using System.Drawing.Drawing2D;

namespace CymeTec;

internal sealed class PillProgressBar : Control
{
    private int value;
    /// <summary>
    /// Values outside 0 to 100 are clamped, and every set triggers a repaint.
    /// </summary>
    public int Value { get => value; set { this.value = Math.Clamp(value, 0, 100); Invalidate(); } }

    public PillProgressBar()
    {
        DoubleBuffered = true;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        using var path = new GraphicsPath();
        var diameter = Height;
        path.AddArc(0, 0, diameter, diameter, 180, 90);
        path.AddArc(Width - diameter, 0, diameter, diameter, 270, 90);
        path.AddArc(Width - diameter, Height - diameter, diameter, diameter, 0, 90);
        path.AddArc(0, Height - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        Region = new Region(path);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var track = new SolidBrush(Color.FromArgb(228, 228, 228));
        using var fill = new SolidBrush(Color.FromArgb(18, 18, 18));
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.FillRoundedRectangle(track, ClientRectangle, Height / 2);
        // The fill is never narrower than Height, so its rounded ends keep their shape. On a 164x7
        // bar a value of 50 gives 82 px, and 0 still shows a 7-px dot.
        var filled = new Rectangle(0, 0, Math.Max(Height, Width * value / 100), Height);
        e.Graphics.FillRoundedRectangle(fill, filled, Height / 2);
    }
}
