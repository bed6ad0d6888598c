/*
 * Draws an audio waveform as vertical bars in one of two modes: a live rolling strip fed sample by
 * sample through Push, or a static snapshot loaded with SetStaticPeaks, usually from ComputePeaks.
 * In static mode it also draws a crop range, a playback cursor and a cut range, and it turns mouse
 * input into crop-marker drags, Seek events and right-drag cut selections. Both modes share the
 * fixed peaks array; Mode decides whether it is read as a ring buffer indexed by writeIndex or as
 * the first staticCount entries. OnRender records scissorsIconRect and the mouse handlers read it,
 * so clicks on the icon are tested against the last frame drawn. The public mutators re-post
 * themselves to the UI thread when called from elsewhere.
 */
using System.Runtime.CompilerServices;
using System.Globalization;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using NAudio.Wave;

namespace TheBoardOfEarrape.Views;

public sealed class WaveformView : FrameworkElement
{
    /// <summary>
    /// Fixed bar count for both modes and the default slot count of ComputePeaks; static snapshots
    /// longer than this are truncated.
    /// </summary>
    private const int Slots = 220;
    /// <summary>
    /// In live mode this is a ring buffer whose oldest entry sits at writeIndex; in static mode
    /// only the first staticCount entries are drawn.
    /// </summary>
    private readonly float[] peaks;
    /// <summary>
    /// Next slot to overwrite in live mode, which is also the oldest sample, so rendering starts
    /// here.
    /// </summary>
    private int writeIndex;
    /// <summary>
    /// Number of valid static entries; zero in live mode.
    /// </summary>
    private int staticCount;

    private static readonly Pen CursorPen     = MakeFrozenPen(Color.FromRgb(0xFF, 0x2B, 0xD6), 1.6);
    private static readonly Pen CropStartPen  = MakeFrozenPen(Color.FromRgb(0x39, 0xFF, 0x88), 1.6);
    private static readonly Pen CropEndPen    = MakeFrozenPen(Color.FromRgb(0xFF, 0xA0, 0x3B), 1.6);
    private static readonly Pen CutEdgePen    = MakeFrozenPen(Color.FromRgb(0xFF, 0x3B, 0x5C), 1.8);
    private static readonly Brush DimOverlay  = MakeFrozenBrush(Color.FromArgb(0x8C, 0x06, 0x08, 0x10));
    private static readonly Brush CutOverlay  = MakeFrozenBrush(Color.FromArgb(0xA0, 0xFF, 0x3B, 0x5C));
    private static readonly Brush CutPreviewOverlay = MakeFrozenBrush(Color.FromArgb(0x5A, 0xFF, 0x3B, 0x5C));
    private static readonly Brush GreenHandle = MakeFrozenBrush(Color.FromRgb(0x39, 0xFF, 0x88));
    private static readonly Brush OrangeHandle= MakeFrozenBrush(Color.FromRgb(0xFF, 0xA0, 0x3B));
    /// <summary>
    /// Painted over the whole area so every pixel hit-tests; without it mouse events would land
    /// only on drawn strokes.
    /// </summary>
    private static readonly Brush HitTestBg   = Brushes.Transparent;

    private Pen barPen;
    private Pen centerPen;

    private enum DragTarget { None, Position, CropStart, CropEnd }
    private DragTarget activeDrag = DragTarget.None;
    private const double MarkerHitTolerance = 12;
    /// <summary>
    /// True between a right-button press and release; it switches the cut fill to the lighter
    /// preview brush and hides the scissors icon.
    /// </summary>
    private bool draggingCut;
    /// <summary>
    /// Kept in pixels and converted with the current width on each move.
    /// </summary>
    private double cutDragOriginPx;

    /// <summary>
    /// Rect.Empty whenever no icon was drawn in the last render, which disables icon clicks.
    /// </summary>
    private Rect scissorsIconRect = Rect.Empty;

    private const double ScissorsIconSize = 18;
    private static readonly Typeface UiTypeface = new Typeface("Segoe UI Symbol");

    /// <summary>
    /// Any non-double value coerces to 0, and doubles are held to the 0..1 range used by all
    /// normalized properties.
    /// </summary>
    private static object CoerceClamp(DependencyObject d, object v)
        => v is double x ? Math.Clamp(x, 0.0, 1.0) : 0.0;

    public static readonly DependencyProperty BarColorProperty =
        DependencyProperty.Register(nameof(BarColor), typeof(Color), typeof(WaveformView),
            new FrameworkPropertyMetadata(Color.FromRgb(0x00, 0xF0, 0xFF),
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnBarColorChanged));

    public Color BarColor
    {
        get => (Color)GetValue(BarColorProperty);
        set => SetValue(BarColorProperty, value);
    }

    /// <summary>
    /// One-way by default; user seeks are reported through the Seek event rather than written here.
    /// </summary>
    public static readonly DependencyProperty PositionProperty =
        DependencyProperty.Register(nameof(Position), typeof(double), typeof(WaveformView),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender,
                null,
                CoerceClamp));

    public double Position
    {
        get => (double)GetValue(PositionProperty);
        set => SetValue(PositionProperty, value);
    }

    public static readonly DependencyProperty CropStartProperty =
        DependencyProperty.Register(nameof(CropStart), typeof(double), typeof(WaveformView),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                null,
                CoerceClamp));

    public double CropStart
    {
        get => (double)GetValue(CropStartProperty);
        set => SetValue(CropStartProperty, value);
    }

    public static readonly DependencyProperty CropEndProperty =
        DependencyProperty.Register(nameof(CropEnd), typeof(double), typeof(WaveformView),
            new FrameworkPropertyMetadata(1.0,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                null,
                CoerceClamp));

    public double CropEnd
    {
        get => (double)GetValue(CropEndProperty);
        set => SetValue(CropEndProperty, value);
    }

    /// <summary>
    /// CutStart and CutEnd both default to 0, which means no cut; a cut is drawn only while CutEnd
    /// is greater than CutStart.
    /// </summary>
    public static readonly DependencyProperty CutStartProperty =
        DependencyProperty.Register(nameof(CutStart), typeof(double), typeof(WaveformView),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                null,
                CoerceClamp));

    public double CutStart
    {
        get => (double)GetValue(CutStartProperty);
        set => SetValue(CutStartProperty, value);
    }

    public static readonly DependencyProperty CutEndProperty =
        DependencyProperty.Register(nameof(CutEnd), typeof(double), typeof(WaveformView),
            new FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                null,
                CoerceClamp));

    public double CutEnd
    {
        get => (double)GetValue(CutEndProperty);
        set => SetValue(CutEndProperty, value);
    }

    public WaveformMode Mode { get; private set; } = WaveformMode.Live;

    /// <summary>
    /// Carries the normalized 0..1 position the user clicked or dragged to.
    /// </summary>
    public event System.Action<double>? Seek;

    /// <summary>
    /// Raised when the scissors icon is clicked; the cut range itself stays in CutStart and CutEnd.
    /// </summary>
    public event System.Action? CutRequested;

    public WaveformView()
    {
        peaks = new float[Slots];

        // The glow starts in the default bar color; OnBarColorChanged recolors it later.
        Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            BlurRadius = 14,
            ShadowDepth = 0,
            Color = BarColor,
            Opacity = 0.85
        };

        // Frozen pens cannot change color, so OnBarColorChanged replaces these instead of editing
        // them.
        barPen = MakeBarPen(BarColor);
        centerPen = MakeCenterPen(BarColor);
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
    }

    private static Pen MakeBarPen(Color c)
    {
        var p = new Pen(MakeFrozenBrush(c), 1.6)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        p.Freeze();
        return p;
    }

    public void Push(float peak)
    {
        // Calls from other threads are queued to the dispatcher and run later in order.
        if (!this.Dispatcher.CheckAccess()) { this.Dispatcher.BeginInvoke(new Action(() => Push(peak))); return; }
        // Live samples arriving in static mode are dropped.
        if (Mode != WaveformMode.Live) return;

        peaks[writeIndex] = Math.Clamp(peak, 0f, 1f);
        // Example: after a write to slot 219, writeIndex wraps to 0, so slot 0 becomes the oldest
        // entry and is overwritten next.
        writeIndex = (writeIndex + 1) % peaks.Length;
        InvalidateVisual();
    }

    public void SetLiveMode()
    {
        if (!this.Dispatcher.CheckAccess()) { this.Dispatcher.BeginInvoke(new Action(SetLiveMode)); return; }
        Mode = WaveformMode.Live;
        Array.Clear(peaks);
        writeIndex = 0;
        staticCount = 0;
        // Clears the cursor so a later static load starts at the beginning.
        Position = 0;
        Cursor = System.Windows.Input.Cursors.Arrow;
        InvalidateVisual();
    }

    /// <summary>
    /// sourcePeaks must be non-null. A shorter array leaves the rest zeroed, and the bars are
    /// spread over the full width by staticCount rather than by Slots.
    /// </summary>
    public void SetStaticPeaks(float[] sourcePeaks)
    {
        if (!this.Dispatcher.CheckAccess()) { this.Dispatcher.BeginInvoke(new Action(() => SetStaticPeaks(sourcePeaks))); return; }
        Mode = WaveformMode.Static;
        Array.Clear(peaks);
        int n = Math.Min(sourcePeaks.Length, peaks.Length);
        Array.Copy(sourcePeaks, peaks, n);
        staticCount = n;
        Cursor = System.Windows.Input.Cursors.Hand;
        InvalidateVisual();
    }

    public void Reset() => SetLiveMode();

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth;
        double h = ActualHeight;
        // Nothing is drawn before layout gives a size.
        if (w <= 0 || h <= 0) return;

        dc.DrawRectangle(HitTestBg, null, new Rect(0, 0, w, h));

        double cy = h / 2.0;
        dc.DrawLine(centerPen, new Point(0, cy), new Point(w, cy));

        // Bars may reach 45% of the height above and below the center, which leaves a margin.
        double amp = h * 0.45;

        if (Mode == WaveformMode.Live)
        {
            int n = peaks.Length;
            for (int k = 0; k < n; k++)
            {
                // Walking from writeIndex draws oldest to newest, so the newest peak is at the
                // right edge. Example: with 220 slots and a width of 440, bars are 440 / 219 ≈
                // 2.01 px apart.
                int idx = (writeIndex + k) % n;
                float p = peaks[idx];
                // Near-silent slots draw nothing; any other slot gets a half-height of at least 2
                // px.
                if (p <= 0.005f) continue;

                double x = k * (w / (n - 1));
                double bar = Math.Max(2.0, p * amp);
                dc.DrawLine(barPen, new Point(x, cy - bar), new Point(x, cy + bar));
            }
        }
        else
        {
            int n = staticCount;
            // A single entry would divide by n - 1 = 0, so at least two are needed to draw bars.
            if (n > 1)
            {
                for (int k = 0; k < n; k++)
                {
                    float p = peaks[k];
                    if (p <= 0.005f) continue;
                    double x = k * (w / (n - 1));
                    double bar = Math.Max(2.0, p * amp);
                    dc.DrawLine(barPen, new Point(x, cy - bar), new Point(x, cy + bar));
                }
            }

            // Everything outside the crop range is dimmed, and the markers are drawn over the dim
            // areas.
            double sx = CropStart * w, ex = CropEnd * w;
            if (sx > 0) dc.DrawRectangle(DimOverlay, null, new Rect(0, 0, sx, h));
            if (ex < w) dc.DrawRectangle(DimOverlay, null, new Rect(ex, 0, w - ex, h));

            dc.DrawLine(CropStartPen, new Point(sx, 0), new Point(sx, h));
            dc.DrawLine(CropEndPen,   new Point(ex, 0), new Point(ex, h));
            DrawHandle(dc, sx, h, GreenHandle, facingRight: true);
            DrawHandle(dc, ex, h, OrangeHandle,facingRight: false);

            double qx = Math.Clamp(Position, 0, 1) * w;
            dc.DrawLine(CursorPen, new Point(qx, 0), new Point(qx, h));

            // Cleared on every frame so an icon that is no longer drawn cannot be clicked.
            scissorsIconRect = Rect.Empty;
            if (CutEnd > CutStart)
            {
                double cs = CutStart * w, ce = CutEnd * w;
                var fill = draggingCut ? CutPreviewOverlay : CutOverlay;
                // Width is at least 1 px so a very narrow cut stays visible.
                dc.DrawRectangle(fill, null, new Rect(cs, 0, Math.Max(1, ce - cs), h));

                dc.DrawLine(CutEdgePen, new Point(cs, 0), new Point(cs, h));
                dc.DrawLine(CutEdgePen, new Point(ce, 0), new Point(ce, h));

                // The icon appears only once the drag has ended and the range is at least 18 × 0.6
                // = 10.8 px wide.
                bool wideEnough     = (ce - cs) >= ScissorsIconSize * 0.6;
                if (!draggingCut && wideEnough)
                {
                    // Centered over the cut range but kept 2 px inside the edges. Example: with w
                    // = 400, cs = 390 and ce = 400, the centered left edge 386 is clamped down to
                    // 400 − 18 − 2 = 380.
                    double cx = Math.Clamp((cs + ce) / 2.0 - ScissorsIconSize / 2.0,
                        2, w - ScissorsIconSize - 2);
                    scissorsIconRect = new Rect(cx, 2, ScissorsIconSize, ScissorsIconSize);
                    DrawScissorsIcon(dc, scissorsIconRect);
                }
            }
        }
    }

    /// <summary>
    /// Draws a dark rounded box with the cut-colored border and centers the glyph, sized to 72% of
    /// the box height.
    /// </summary>
    private static void DrawScissorsIcon(DrawingContext dc, Rect box)
    {
        var bg = new SolidColorBrush(Color.FromArgb(0xDC, 0x0C, 0x06, 0x0C));
        bg.Freeze();
        dc.DrawRoundedRectangle(bg, CutEdgePen, box, 4, 4);

        var fg = new SolidColorBrush(Color.FromRgb(0xFF, 0xF0, 0xF0));
        fg.Freeze();
        var ft = new FormattedText("✂",
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            UiTypeface,
            box.Height * 0.72,
            fg,
            1.0);
        double tx = box.Left + (box.Width  - ft.Width)  / 2.0;
        double ty = box.Top  + (box.Height - ft.Height) / 2.0;
        dc.DrawText(ft, new Point(tx, ty));
    }

    private static Pen MakeCenterPen(Color c)
    {
        // The center line is the bar color at alpha 0x46, so it stays faint.
        var p = new Pen(MakeFrozenBrush(Color.FromArgb(0x46, c.R, c.G, c.B)), 1.0);
        p.Freeze();
        return p;
    }

    private static Pen MakeFrozenPen(Color c, double thick)
    {
        var p = new Pen(MakeFrozenBrush(c), thick);
        p.Freeze();
        return p;
    }

    private static SolidColorBrush MakeFrozenBrush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// AffectsRender already triggers the redraw; this only rebuilds the pens and recolors the
    /// shadow.
    /// </summary>
    private static void OnBarColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not WaveformView v) return;
        var c = (Color)e.NewValue;
        v.barPen = MakeBarPen(c);
        v.centerPen = MakeCenterPen(c);
        if (v.Effect is System.Windows.Media.Effects.DropShadowEffect sh) sh.Color = c;
    }

    /// <summary>
    /// Draws 7 px triangles at the top and bottom of a marker, pointing right for the start marker
    /// and left for the end marker.
    /// </summary>
    private static void DrawHandle(DrawingContext dc, double x, double h, Brush brush, bool facingRight)
    {
        var top = new StreamGeometry();
        using (var gc = top.Open())
        {
            gc.BeginFigure(new Point(x, 0), isFilled: true, isClosed: true);
            gc.LineTo(new Point(x + (facingRight ?  7.0 : -7.0), 0), true, false);
            gc.LineTo(new Point(x, 7.0), true, false);
        }
        top.Freeze();
        dc.DrawGeometry(brush, null, top);

        var bot = new StreamGeometry();
        using (var gc = bot.Open())
        {
            gc.BeginFigure(new Point(x, h), isFilled: true, isClosed: true);
            gc.LineTo(new Point(x + (facingRight ?  7.0 : -7.0), h), true, false);
            gc.LineTo(new Point(x, h - 7.0), true, false);
        }
        bot.Freeze();
        dc.DrawGeometry(brush, null, bot);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (Mode != WaveformMode.Static) return;
        var pos = e.GetPosition(this);

        // A click on the icon takes priority over marker and seek handling.
        if (!scissorsIconRect.IsEmpty && scissorsIconRect.Contains(pos))
        {
            CutRequested?.Invoke();
            e.Handled = true;
            return;
        }

        double w = ActualWidth;
        double px = pos.X;
        double xStart = CropStart * w;
        double xEnd = CropEnd * w;
        double dStart = Math.Abs(px - xStart);
        double dEnd = Math.Abs(px - xEnd);

        // If both markers are within tolerance, the nearer one wins, and ties go to the start
        // marker. Example: with markers at 100 and 106 px, a click at 104 grabs the end marker (2
        // < 4) and a click at 103 grabs the start marker (3 = 3).
        if (dStart <= MarkerHitTolerance && dStart <= dEnd)
            activeDrag = DragTarget.CropStart;
        else if (dEnd <= MarkerHitTolerance)
            activeDrag = DragTarget.CropEnd;
        else
            activeDrag = DragTarget.Position;

        // Capture keeps moves outside the control flowing into ApplyDrag. The immediate ApplyDrag
        // makes a plain click seek at once.
        CaptureMouse();
        ApplyDrag(px);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (Mode != WaveformMode.Static) return;
        double px = e.GetPosition(this).X;

        // A right drag rewrites the cut range from the stored origin to the pointer, ordered so
        // CutStart ≤ CutEnd whichever way the user drags.
        if (draggingCut && e.RightButton == MouseButtonState.Pressed)
        {
            // The width floor of 1 prevents division by zero before layout.
            double w = Math.Max(1, ActualWidth);
            double cur = Math.Clamp(px / w, 0.0, 1.0);
            double origin = Math.Clamp(cutDragOriginPx / w, 0.0, 1.0);
            CutStart = Math.Min(origin, cur);
            CutEnd = Math.Max(origin, cur);
            InvalidateVisual();
            return;
        }

        if (IsMouseCaptured)
        {
            ApplyDrag(px);
            return;
        }

        // With no drag in progress, only the hover cursor changes, using the same tolerance as the
        // click test.
        double w2 = ActualWidth;
        if (!scissorsIconRect.IsEmpty && scissorsIconRect.Contains(e.GetPosition(this)))
        {
            Cursor = System.Windows.Input.Cursors.Hand;
            return;
        }

        double xStart = CropStart * w2, xEnd = CropEnd * w2;
        double d1 = Math.Abs(px - xStart);
        double d2 = Math.Abs(px - xEnd);

        Cursor = (d1 <= MarkerHitTolerance || d2 <= MarkerHitTolerance)
            ? System.Windows.Input.Cursors.SizeWE
            : System.Windows.Input.Cursors.Hand;
    }

    /// <summary>
    /// Turns a pixel x into a 0..1 fraction and applies it to the marker chosen at mouse-down; the
    /// crop markers are kept at least 0.002 apart.
    /// </summary>
    private void ApplyDrag(double xPx)
    {
        double w = Math.Max(1, ActualWidth);
        double n = Math.Clamp(xPx / w, 0.0, 1.0);
        switch (activeDrag)
        {
            case DragTarget.Position:
                // Position is not changed here; the Seek handlers receive the value.
                Seek?.Invoke(n);
                break;
            case DragTarget.CropStart:
                CropStart = Math.Clamp(n, 0.0, CropEnd - 0.002);
                break;
            case DragTarget.CropEnd:
                CropEnd = Math.Clamp(n, CropStart + 0.002, 1.0);
                break;
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (IsMouseCaptured) ReleaseMouseCapture();
        activeDrag = DragTarget.None;
    }

    // Right-drag cut selection (editor)
    protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
    {
        // Cut selection works only on a static waveform.
        if (Mode != WaveformMode.Static) return;

        double px = e.GetPosition(this).X;
        cutDragOriginPx = px;
        draggingCut = true;

        double w = Math.Max(1, ActualWidth);
        double n = Math.Clamp(px / w, 0.0, 1.0);
        // Starts a zero-width cut at the pointer, which removes any earlier cut until the drag
        // widens it.
        CutStart = n;
        CutEnd = n;
        CaptureMouse();
        InvalidateVisual();

        // Handling the preview event marks the matching bubbling press as handled too.
        e.Handled = true;
    }

    /// <summary>
    /// Preview and bubbling release both end the cut drag; the draggingCut guard makes whichever
    /// runs second do nothing.
    /// </summary>
    protected override void OnPreviewMouseRightButtonUp(MouseButtonEventArgs e)
    {
        if (!draggingCut) return;
        draggingCut = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        if (!draggingCut) return;
        draggingCut = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Returns zeros for an empty, unreadable or failing file. Samples are counted as interleaved
    /// floats across all channels, and each slot keeps the largest absolute value, capped at 1.
    /// </summary>
    public static float[] ComputePeaks(string path, int slots = Slots)
    {
        var result = new float[slots];
        try
        {
            using var reader = new AudioFileReader(path);

            // Length is in bytes, so dividing by 4 gives the float count.
            long totalSamples = reader.Length / sizeof(float);
            if (totalSamples <= 0) return result;

            // Leftover samples after the last full slot are ignored. Example: 1000 samples over
            // 220 slots gives 4 per slot, so 880 are used; below 220 samples each slot takes one
            // sample and the rest stay zero.
            long samplesPerSlot = Math.Max(1, totalSamples / slots);

            float[] buf = new float[16 * 1024];
            int slot = 0;
            long countInSlot = 0;
            float slotPeak = 0;

            int read;
            while ((read = reader.Read(buf, 0, buf.Length)) > 0 && slot < slots)
            {
                for (int i = 0; i < read; i++)
                {
                    float s = buf[i];
                    float a = s < 0 ? -s : s;
                    if (a > slotPeak) slotPeak = a;
                    countInSlot++;

                    if (countInSlot >= samplesPerSlot)
                    {
                        result[slot++] = Math.Min(1f, slotPeak);
                        if (slot >= slots) break;
                        countInSlot = 0;
                        slotPeak = 0;
                    }
                }
            }
        }
        catch { }
        // An exception lands here with whatever slots had been filled so far.
        return result;
    }
}
