/*
 * Supplies the custom-drawn controls of the setup window: a pill-shaped text button, a
 * cross-shaped close button, and a FillRoundedRectangle extension that both pill controls paint
 * with. The pill button clips itself to its rounded outline through Region on every resize and
 * then paints its own fill and centred text. The close button draws only two diagonal strokes on a
 * transparent background.
 */
using System.Drawing.Drawing2D;

namespace CymeTec;

internal sealed class PillButton : Control
{
    public Color FillColor { get; set; } = Color.FromArgb(228, 228, 228);

    public PillButton(string text)
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
        Text = text;
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        TabStop = true;
        BackColor = Color.Transparent;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        using var path = new GraphicsPath();
        // Arcs with a diameter equal to Height give fully round ends. For example, a 92x38 button
        // gets a 38-px semicircle at each end, joined by straight edges.
        var diameter = Height;
        path.AddArc(0, 0, diameter, diameter, 180, 90);
        path.AddArc(Width - diameter, 0, diameter, diameter, 270, 90);
        path.AddArc(Width - diameter, Height - diameter, diameter, diameter, 0, 90);
        path.AddArc(0, Height - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        // Setting Region clips both drawing and mouse hits to the pill, so the parent shows
        // through the corners.
        Region = new Region(path);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // A disabled button replaces FillColor and ForeColor with a fixed light grey and a mid
        // grey.
        using var brush = new SolidBrush(Enabled ? FillColor : Color.FromArgb(228, 228, 228));
        e.Graphics.FillRoundedRectangle(brush, ClientRectangle, Height / 2);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Color.FromArgb(160, 160, 160), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

internal sealed class CloseIconButton : Control
{
    public CloseIconButton()
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        TabStop = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Color.FromArgb(228, 228, 228), 2) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Two diagonals inset 7 px from each edge. On a 26x26 button each stroke runs from 7 to
        // 19.
        e.Graphics.DrawLine(pen, 7, 7, Width - 7, Height - 7);
        e.Graphics.DrawLine(pen, Width - 7, 7, 7, Height - 7);
    }
}

internal static class GraphicsExtensions
{
    public static void FillRoundedRectangle(this Graphics graphics, Brush brush, Rectangle rectangle, int radius)
    {
        using var path = new GraphicsPath();
        // With the radius at half the height the arcs meet and the ends become semicircles. Height
        // / 2 rounds down for odd heights.
        var size = radius * 2;
        path.AddArc(rectangle.X, rectangle.Y, size, size, 180, 90);
        path.AddArc(rectangle.Right - size, rectangle.Y, size, size, 270, 90);
        path.AddArc(rectangle.Right - size, rectangle.Bottom - size, size, size, 0, 90);
        path.AddArc(rectangle.X, rectangle.Bottom - size, size, size, 90, 90);
        path.CloseFigure();
        graphics.FillPath(brush, path);
    }
}
