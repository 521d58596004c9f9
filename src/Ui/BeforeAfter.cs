using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Darkroom.Core;

namespace Darkroom.Ui;

/// <summary>
/// Two images over one another with a draggable line between them, the way every photo
/// program does it; and the zoom for all of them.
///
/// Both images draw at the same rectangle and the same zoom, so shadows sit exactly under
/// shadows and a detail check is the same place on each. Wheel zooms on the cursor, dragging
/// the split moves the line, dragging the picture pans while it is bigger than the window --
/// and panning is capped where the picture runs out of it.
/// </summary>
public sealed class BeforeAfter : FrameworkElement
{
    private BitmapSource? _before, _after;
    private double _split = 0.5;
    /// <summary>0 = fit to the window at whatever size the window is now.</summary>
    private double _zoom;
    private System.Windows.Point _centre = new(0.5, 0.5); // the point of the image at the middle of the window
    private bool _draggingSplit, _panning;
    private System.Windows.Point _grab;
    private System.Windows.Point _grabCentre;

    public event Action? ZoomChanged;

    public BeforeAfter()
    {
        ClipToBounds = true;
        Focusable = true;
        Cursor = Cursors.SizeWE;
        Kit.ThemeChanged += () => InvalidateVisual();
    }

    /// <summary>
    /// The raster as a frozen bitmap at 96 DPI, whatever DPI the file was saved at, so that
    /// one image pixel means the same thing for every picture somebody opens.
    /// </summary>
    public static BitmapSource Bitmap(Raster r)
    {
        var fmt = r.Channels switch { 1 => PixelFormats.Gray8, 3 => PixelFormats.Bgr24, _ => PixelFormats.Bgra32 };
        var image = BitmapSource.Create(r.Width, r.Height, 96, 96, fmt, null, r.Data, r.Stride);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Two pictures to compare, and whether this renders the same picture again, keeping where
    /// the last pair was looked at.
    /// Re-processing a picture that is being inspected keeps the view, which is the point of
    /// the tool: fiddling with a setting until the result is what is wanted cannot mean
    /// scrolling back over the same ground each time.
    /// </summary>
    public void Set(BitmapSource? before, BitmapSource? after, bool keepView)
    {
        _before = before; _after = after;
        if (!keepView) Reset();
        InvalidateVisual();
        ZoomChanged?.Invoke();
    }

    /// <summary>
    /// Just the original changing. Rendering the same picture again keeps the result and the view;
    /// otherwise the result goes, the view starts over and nothing is drawn until the result is
    /// there, so the pair appears together.
    /// </summary>
    public void Set(BitmapSource? before, bool keepView)
    {
        if (keepView) { Set(before, _after, true); return; }
        _before = before; _after = null;
        Reset();
    }

    private void Reset() { _zoom = 0; _centre = new System.Windows.Point(0.5, 0.5); _split = 0.5; }

    /// <summary>
    /// Just the processed image changing -- a setting being dragged -- leaves the original,
    /// the view and the position of the line alone.
    /// </summary>
    public void SetAfter(BitmapSource? after) { _after = after; InvalidateVisual(); ZoomChanged?.Invoke(); }

    private System.Windows.Size Native => _after is not null
        ? new System.Windows.Size(_after.PixelWidth, _after.PixelHeight)
        : _before is not null ? new System.Windows.Size(_before.PixelWidth, _before.PixelHeight)
        : new System.Windows.Size(1, 1);

    private double DpiScale => VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>How much screen each image pixel takes (1 = actual size, after DPI).</summary>
    private double FitZoom
    {
        get
        {
            var n = Native;
            // Leaves a 12 pixel margin on each side and never less than 10 pixels of room, so a
            // collapsed control cannot produce a zero or negative zoom.
            var w = Math.Max(10, ActualWidth - 24) * DpiScale;
            var h = Math.Max(10, ActualHeight - 24) * DpiScale;
            return Math.Min(w / n.Width, h / n.Height);
        }
    }

    /// <summary>
    /// Zero means fit. Fit is capped at 1, so a 400 by 300 picture in a 1200 by 900 window shows at
    /// actual size rather than being enlarged threefold.
    /// </summary>
    public double Zoom => _zoom <= 0 ? Math.Min(1, FitZoom) : _zoom; // fit, but never blow a small image up
    public bool IsFit => _zoom <= 0;

    public void ZoomTo(double zoom)
    {
        // Any value of zero or below means fit and also re-centres; anything else is kept between
        // 2% and 1600%.
        _zoom = zoom <= 0 ? 0 : Math.Clamp(zoom, 0.02, 16);
        if (_zoom <= 0) _centre = new System.Windows.Point(0.5, 0.5);
        InvalidateVisual();
        ZoomChanged?.Invoke();
    }

    private Rect Area()
    {
        var n = Native;
        // Zoom counts physical pixels, so dividing by the DPI scale gives device-independent
        // units. At 150% scaling and zoom 1, one image pixel is about 0.67 units.
        var z = Zoom / DpiScale; // screen px per image px
        var w = n.Width * z;
        var h = n.Height * z;
        // An axis that fits inside the window is centred. Otherwise the centre is kept far enough
        // from each edge that the picture still fills the window. For example, with a 2000-unit
        // image in a 1000-unit window, the centre stays between 0.25 and 0.75.
        var cx = w <= ActualWidth ? 0.5 : Math.Clamp(_centre.X, ActualWidth / 2 / w, 1 - ActualWidth / 2 / w);
        var cy = h <= ActualHeight ? 0.5 : Math.Clamp(_centre.Y, ActualHeight / 2 / h, 1 - ActualHeight / 2 / h);
        // The clamped centre is written back, so panning past an edge does not build up distance
        // that would later have to be dragged back.
        _centre = new System.Windows.Point(cx, cy);
        // Rounding puts the image on whole device-independent units, which keeps edges from
        // blurring across half pixels.
        return new Rect(Math.Round(ActualWidth / 2 - cx * w), Math.Round(ActualHeight / 2 - cy * h), w, h);
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Kit.Panel2, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (_before is null && _after is null) return;

        var area = Area();

        // Behind the picture is a checkerboard, the way every editor shows one, so that a
        // picture's own transparent pixels and the air around it do not read as the same thing.
        var check = Kit.IsDark ? Color.FromRgb(58, 56, 54) : Color.FromRgb(255, 255, 255);
        var checkAlt = Kit.IsDark ? Color.FromRgb(42, 40, 38) : Color.FromRgb(221, 218, 214);
        var tile = new DrawingBrush(new DrawingGroup { Children =
        {
            new GeometryDrawing(new SolidColorBrush(check), null, new RectangleGeometry(new Rect(0, 0, 16, 16))),
            new GeometryDrawing(new SolidColorBrush(checkAlt), null,
                new GeometryGroup { Children = { new RectangleGeometry(new Rect(0, 0, 8, 8)), new RectangleGeometry(new Rect(8, 8, 8, 8)) } }),
        } })
        { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 16, 16), ViewportUnits = BrushMappingMode.Absolute };
        var visibleImage = Rect.Intersect(area, new Rect(0, 0, ActualWidth, ActualHeight));
        // Nothing overlaps the window, so there is nothing to draw, including the line.
        if (visibleImage.IsEmpty) return;
        dc.DrawRectangle(tile, null, visibleImage);

        // The line is held inside the visible part of the picture, so it stays on screen even when
        // the split point is panned out of view.
        var split = Math.Clamp(area.X + area.Width * _split, visibleImage.Left, visibleImage.Right);
        // From actual size upwards, pixels are shown as hard squares for inspection; below that,
        // smooth scaling avoids aliasing.
        RenderOptions.SetBitmapScalingMode(this, Zoom >= 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);

        if (_before is not null)
        {
            dc.PushClip(new RectangleGeometry(new Rect(visibleImage.Left, visibleImage.Top, Math.Max(0, split - visibleImage.Left), visibleImage.Height)));
            dc.DrawImage(_before, area);
            dc.Pop();
        }
        if (_after is not null)
        {
            dc.PushClip(new RectangleGeometry(new Rect(split, visibleImage.Top, Math.Max(0, visibleImage.Right - split), visibleImage.Height)));
            dc.DrawImage(_after, area);
            dc.Pop();
        }

        // The line, with a darker shadow under it so it reads against any photo.
        Pen white = new(Brushes.White, 2), shadow = new(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), 4);
        dc.DrawLine(shadow, new System.Windows.Point(split, visibleImage.Top), new System.Windows.Point(split, visibleImage.Bottom));
        dc.DrawLine(white, new System.Windows.Point(split, visibleImage.Top), new System.Windows.Point(split, visibleImage.Bottom));
        var knob = new System.Windows.Point(split, (visibleImage.Top + visibleImage.Bottom) / 2);
        dc.DrawEllipse(Kit.Accent, new Pen(Brushes.White, 2), knob, 13, 13);
        var arrows = new FormattedText("\uE76B   \uE76C", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe MDL2 Assets"), 8, Brushes.White, DpiScale);
        dc.DrawText(arrows, new System.Windows.Point(knob.X - arrows.Width / 2, knob.Y - arrows.Height / 2));

        // Labels, only when there is room between them.
        Label(dc, "Before", new System.Windows.Point(Math.Max(visibleImage.Left, 0) + 10, visibleImage.Top + 10), split - visibleImage.Left > 80);
        var after = Text("After");
        Label(dc, "After", new System.Windows.Point(visibleImage.Right - after.Width - 26, visibleImage.Top + 10), visibleImage.Right - split > 80);
    }

    private FormattedText Text(string s) => new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        new Typeface("Segoe UI"), 11.5, Brushes.White, DpiScale);

    private void Label(DrawingContext dc, string s, System.Windows.Point at, bool show)
    {
        if (!show) return;
        var t = Text(s);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), null,
            new Rect(at.X, at.Y, t.Width + 16, t.Height + 6), 4, 4);
        dc.DrawText(t, new System.Windows.Point(at.X + 8, at.Y + 3));
    }

    /// <summary>
    /// Counts as near within 14 units either side, roughly the radius of the 13-unit knob, of the
    /// line where it is drawn: held inside the visible part of the picture.
    /// </summary>
    private bool NearSplit(System.Windows.Point p)
    {
        var area = Area();
        var visible = Rect.Intersect(area, new Rect(0, 0, ActualWidth, ActualHeight));
        return !visible.IsEmpty && Math.Abs(p.X - Math.Clamp(area.X + area.Width * _split, visible.Left, visible.Right)) <= 14;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        var area = Area();
        if (_draggingSplit)
        {
            _split = Math.Clamp((p.X - area.X) / area.Width, 0, 1);
            InvalidateVisual();
        }
        else if (_panning)
        {
            // Screen pixels into image fractions; Area caps the result to where the picture
            // runs out of the window.
            _centre = new System.Windows.Point(
                _grabCentre.X - (p.X - _grab.X) / area.Width,
                _grabCentre.Y - (p.Y - _grab.Y) / area.Height);
            InvalidateVisual();
        }
        else
        {
            Cursor = NearSplit(p) ? Cursors.SizeWE
                : area.Width > ActualWidth || area.Height > ActualHeight ? Cursors.ScrollAll : Cursors.SizeWE;
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        var area = Area();
        var bigger = area.Width > ActualWidth || area.Height > ActualHeight;
        // A picture that fits cannot pan, so a press anywhere moves the line there.
        if (NearSplit(p) || !bigger)
        {
            _draggingSplit = true;
            _split = Math.Clamp((p.X - area.X) / area.Width, 0, 1);
            InvalidateVisual();
        }
        else { _panning = true; _grab = p; _grabCentre = _centre; }
        // Capture keeps the drag going when the cursor leaves the control, and the button-up still
        // ends it.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        _draggingSplit = _panning = false;
        ReleaseMouseCapture();
    }

    /// <summary>A capture lost mid-drag (another window took the mouse) ends the drag too.</summary>
    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        _draggingSplit = _panning = false;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        var p = e.GetPosition(this);
        var area = Area();
        // The image point under the cursor stays under the cursor.
        var ix = (p.X - area.X) / area.Width;
        var iy = (p.Y - area.Y) / area.Height;
        var next = Zoom * (e.Delta > 0 ? 1.25 : 0.8);
        // A step that lands at or within 0.1% of the fit zoom snaps back to fit. The lower clamp
        // never goes above the fit zoom, so zooming out can always reach fit.
        _zoom = next <= Math.Min(1, FitZoom) * 1.001 ? 0 : Math.Clamp(next, Math.Min(Math.Min(1, FitZoom), 0.05), 16);
        var n = Native;
        // Uses the new Zoom, so the centre is worked out for the size the picture will have after
        // this step.
        var w = n.Width * Zoom / DpiScale;
        var h = n.Height * Zoom / DpiScale;
        _centre = _zoom <= 0
            ? new System.Windows.Point(0.5, 0.5)
            : new System.Windows.Point(ix + (ActualWidth / 2 - p.X) / w, iy + (ActualHeight / 2 - p.Y) / h);
        InvalidateVisual();
        ZoomChanged?.Invoke();
        e.Handled = true;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        InvalidateVisual();
        // Listeners are told even when the zoom is unchanged, because in fit mode the effective
        // zoom follows the window size.
        ZoomChanged?.Invoke();
    }
}
