/*
 * Shows two images that fill the panel and cross-fades from one to the other every ten seconds. A
 * WinForms timer ticks about every 33 ms. Once the wait has passed, each tick raises the blend,
 * and OnPaint draws the first image with the second on top at an alpha equal to the blend. When a
 * fade completes the two images swap, so the image just faded in becomes the base for the next
 * cycle.
 */
namespace CymeTec;

internal sealed class CarouselPanel : Panel
{
    private Image first;
    private Image second;
    private readonly System.Windows.Forms.Timer timer;
    private float blend;
    private bool transitioning;
    private DateTime nextTransition = DateTime.UtcNow.AddSeconds(10);

    public CarouselPanel(Image first, Image second)
    {
        this.first = first;
        this.second = second;
        DoubleBuffered = true;
        timer = new System.Windows.Forms.Timer { Interval = 33 };
        timer.Tick += (_, _) => TickCarousel();
        timer.Start();
    }

    public void SetTransitioning(bool value)
    {
        transitioning = value;
        Invalidate();
    }

    private void TickCarousel()
    {
        if (DateTime.UtcNow < nextTransition) return;
        // At 0.04 per 33 ms tick a fade takes 25 ticks, a little under a second.
        blend += 0.04f;
        if (blend >= 1)
        {
            // Resetting to 0 together with the swap leaves the picture unchanged: the image just
            // faded in is now drawn as the base with no overlay.
            blend = 0;
            (first, second) = (second, first);
            nextTransition = DateTime.UtcNow.AddSeconds(10);
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.Clear(Color.Black);
        var firstRect = Fit(first.Size, ClientRectangle);
        e.Graphics.DrawImage(first, firstRect);
        if (blend > 0)
        {
            using var fade = new System.Drawing.Imaging.ImageAttributes();
            // Matrix33 scales the alpha channel, so a blend of 0.5 draws the second image half
            // transparent.
            fade.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = blend });
            e.Graphics.DrawImage(second, firstRect, 0, 0, second.Width, second.Height, GraphicsUnit.Pixel, fade);
        }
    }

    private static Rectangle Fit(Size source, Rectangle bounds)
    {
        // Uses one scale for both axes so the image fits inside the bounds and is centred. For
        // example, an 800x800 image in 960x540 gets scale 0.675, which gives a 540x540 rectangle
        // at x 210.
        var scale = Math.Min((double)bounds.Width / source.Width, (double)bounds.Height / source.Height);
        var width = Math.Max(1, (int)(source.Width * scale));
        var height = Math.Max(1, (int)(source.Height * scale));
        return new Rectangle((bounds.Width - width) / 2, (bounds.Height - height) / 2, width, height);
    }
}
