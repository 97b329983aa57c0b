/*
 * Provides two owner-drawn WinForms controls for editing a print layout. LayoutCanvas shows a
 * scaled paper preview and lets the user select, move, resize or pan photo frames with the mouse
 * or arrow keys. Frame edits are written into the shared event's frame list, and each edit
 * re-renders a bitmap preview after a short timer delay. DesignSlider is a horizontal slider that
 * maps mouse position or arrow keys to a value between Minimum and Maximum and reports each change
 * through ValueChanged.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace TalvoVex.Native {
/// <summary>
/// Event and Store must be set before anything is drawn; while Event is null, painting, mouse and
/// key handling return early and no preview is rendered.
/// </summary>
internal sealed class LayoutCanvas : Control {
    internal BoothEvent Event;
    internal NativeStore Store;
    /// <summary>
    /// Index into Composer.Frames(Event), used unchecked by OnMouseMove and OnKeyDown.
    /// </summary>
    internal int Selected;
    internal bool PanMode;
    internal Action Changed;
    internal Action SelectionChanged;
    internal int RenderCount;
    internal int ArtworkLoads;
    internal double LastRenderMs;
    internal string PreviewError;
    Bitmap rendered;
    Bitmap artwork;
    string artworkPath;
    readonly Timer renderTimer;
    /// <summary>
    /// Set by edits and consumed by FlushPreview, so Changed fires once per flush rather than once
    /// per mouse move or key press.
    /// </summary>
    bool notify;
    bool dragging;
    bool resizing;
    Point start;
    /// <summary>
    /// Snapshot of the frame at mouse-down; drag deltas are always applied to it rather than to the
    /// live frame, so the frame tracks the total movement since the click.
    /// </summary>
    PhotoFrame initial;
    bool dirty = true;
    internal LayoutCanvas() {
        DoubleBuffered = true;
        BackColor = Ui.Stage;
        Dock = DockStyle.Fill;
        TabStop = true;
        AccessibleName = "Print layout editor";
        // 30 ms debounce: repeated RefreshPreview calls within that window lead to a single render
        // in the next tick.
        renderTimer = new Timer{Interval = 30};
        renderTimer.Tick += delegate { FlushPreview(); };
    }
    internal RectangleF PaperBounds {
        get {
            if (Event == null) return RectangleF.Empty;
            // Fits the paper inside the control with 24 px side margins and 22 px vertical
            // margins, centered and lifted 10 px to leave room for the size caption. Example: an
            // 848×644 control and 1800×1200 paper give scale min(800/1800, 600/1200) ≈ 0.444, so
            // the result is 800×533 at (24, 45).
            Size paper = Composer.Paper(Event);
            float scale = Math.Min(Math.Max(1, Width - 48) / (float)paper.Width, Math.Max(1, Height - 44) / (float)paper.Height);
            return new RectangleF((Width - paper.Width * scale)/2, (Height - paper.Height * scale)/2 - 10, paper.Width * scale, paper.Height * scale);
        }
    }
    /// <summary>
    /// Frame coordinates are percentages of the paper, so x = 25 on an 800 px wide paper rectangle
    /// sits 200 px from its left edge.
    /// </summary>
    internal RectangleF FrameBounds(int index) {
        RectangleF paper = PaperBounds;
        PhotoFrame frame = Composer.Frames(Event)[index];
        return new RectangleF(
            paper.X + (float)(frame.x / 100 * paper.Width),
            paper.Y + (float)(frame.y / 100 * paper.Height),
            (float)(frame.w / 100 * paper.Width),
            (float)(frame.h / 100 * paper.Height));
    }
    internal Size PreviewSize {
        get { return rendered == null ? Size.Empty : rendered.Size; }
    }
    internal void RefreshPreview() {
        dirty = true;
        renderTimer.Start();
        Invalidate();
    }
    /// <summary>
    /// Reloads only when the template path changes, and downsamples so the longest side is at most
    /// 1200 px; for example 4000×3000 becomes 1200×900, while smaller images keep their size.
    /// </summary>
    void LoadArtwork() {
        string file = Event.design.customTemplateEnabled ? Event.design.templateFile : null;
        if (file == artworkPath) return;
        if (artwork != null) { artwork.Dispose(); artwork = null; }
        artworkPath = file;
        if (string.IsNullOrEmpty(file)) return;
        using (FileStream stream = File.OpenRead(Store.Resolve(file)))
        using (Image source = Image.FromStream(stream)) {
            double scale = Math.Min(1, 1200 / (double)Math.Max(source.Width, source.Height));
            artwork = new Bitmap(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)));
            using (Graphics g = Graphics.FromImage(artwork)) {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, new Rectangle(Point.Empty, artwork.Size));
            }
        }
        ArtworkLoads++;
    }
    /// <summary>
    /// Called by the timer, by mouse-up and by a paint with no preview; stops the timer once no
    /// render or notification is pending.
    /// </summary>
    internal void FlushPreview() {
        if (IsDisposed || Event == null) return;
        if (dirty) {
            dirty = false;
            var timer = Stopwatch.StartNew();
            try {
                LoadArtwork();
                Size full = Composer.Paper(Event);
                RectangleF bounds = PaperBounds;
                // Renders at 1.25× the on-screen paper size, limited to between 300 and 900 px on
                // the long side. Example: on-screen 800 px gives 1000, capped at 900; with
                // 1800×1200 paper previewScale is 0.5, so the bitmap is 900×600.
                double quality = Math.Min(900, Math.Max(300, Math.Max(bounds.Width, bounds.Height) * 1.25));
                double previewScale = quality / Math.Max(full.Width, full.Height);
                Bitmap preview = Composer.RenderPreview(Event, Store, new Size(Math.Max(1,(int)(full.Width*previewScale)), Math.Max(1,(int)(full.Height*previewScale))), artwork);
                // The new bitmap is swapped in before the old one is disposed, so rendered never
                // refers to a disposed image.
                Bitmap old = rendered; rendered = preview;
                if (old != null) old.Dispose();
                PreviewError = null;
                RenderCount++;
            } catch (Exception ex) {
                PreviewError = ex.Message;
                // On failure the preview is dropped so OnPaint shows PreviewError in place of a
                // stale image.
                if (rendered != null) { rendered.Dispose(); rendered = null; }
            }
            LastRenderMs = timer.Elapsed.TotalMilliseconds;
            Invalidate();
        }
        if (notify) {
            notify = false;
            if (Changed != null) Changed();
        }
        if (!dirty && !notify) renderTimer.Stop();
    }
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        // Resizing can happen before the constructor assigns renderTimer, hence the null check.
        if (renderTimer != null) RefreshPreview();
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (Event == null) return;
        // Renders synchronously when nothing has been drawn yet, instead of waiting for the timer.
        if (rendered == null && dirty) FlushPreview();
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (SolidBrush boardDot = new SolidBrush(Color.FromArgb(48,47,50)))
            for (int x = 12; x < Width; x += 18)
                for (int y = 12; y < Height; y += 18) g.FillEllipse(boardDot, x, y, 1.5f, 1.5f);
        RectangleF paper = PaperBounds;
        // Drop shadow offset 7 px right and 9 px down beneath the paper.
        PaintKit.Fill(g, new RectangleF(paper.X + 7, paper.Y + 9, paper.Width, paper.Height), Color.FromArgb(90,0,0,0), 2);
        if (rendered != null) {
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.DrawImage(rendered, paper);
        } else {
            using (Font f = new Font("Segoe UI", 10)) PaintKit.Text(g, PreviewError ?? "Preparing preview…", f, Ui.Muted, new Rectangle(20, Height/2-30, Width-40, 60), ContentAlignment.MiddleCenter);
        }
        // Only the selected frame gets an outline and a label; the resize grip square is omitted
        // in pan mode.
        if (rendered != null) {
            var frames = Composer.Frames(Event);
            for (int i = 0; i < frames.Count; i++) {
                if (i != Selected) continue;
                RectangleF frame = FrameBounds(i);
                using (Pen selected = new Pen(Ui.Gold, 2)) g.DrawRectangle(selected, frame.X, frame.Y, frame.Width, frame.Height);
                if (!PanMode) PaintKit.Fill(g, new RectangleF(frame.Right - 6, frame.Bottom - 6, 12, 12), Ui.Gold, 2);
                if (!PanMode) PaintKit.Stroke(g, new RectangleF(frame.Right - 6, frame.Bottom - 6, 12, 12), Ui.Dark, 2, 1);
                PaintKit.Fill(g, new RectangleF(frame.X, frame.Y - 21, 58, 21), Ui.Gold, 3);
                using (Font label = new Font("Segoe UI", 7, FontStyle.Bold)) PaintKit.Text(g, "PHOTO " + (i + 1), label, Ui.Dark, new Rectangle((int)frame.X + 5, (int)frame.Y - 21, 52, 21), ContentAlignment.MiddleLeft);
            }
        }
        Size pageSize = Composer.Paper(Event);
        using (Font small = new Font("Segoe UI", 8))
            PaintKit.Text(g, pageSize.Width + " × " + pageSize.Height + " PX   ·   300 DPI", small, Ui.Muted, new Rectangle(8, Height-25, Width-16, 20), ContentAlignment.MiddleCenter);
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || Event == null) return;
        Focus();
        var frames = Composer.Frames(Event);
        int inside = -1; bool grip = false;
        // The selected frame's 24 px grip is tested first, so it wins even where another frame
        // overlaps it.
        if (!PanMode && Selected >= 0 && Selected < frames.Count) {
            RectangleF frame = FrameBounds(Selected);
            RectangleF handle = new RectangleF(frame.Right - 12, frame.Bottom - 12, 24, 24);
            if (handle.Contains(e.Location)) { inside = Selected; grip = true; }
        }
        if (inside < 0) {
            // Searches from the last frame back, so the frame drawn on top is picked; a click
            // outside every frame leaves the selection unchanged.
            for (int i = frames.Count - 1; i >= 0; i--) {
                RectangleF frame = FrameBounds(i);
                if (!frame.Contains(e.Location)) continue;
                inside = i;
                RectangleF live = FrameBounds(i);
                grip = !PanMode && new RectangleF(live.Right - 12, live.Bottom - 12, 24, 24).Contains(e.Location);
                break;
            }
        }
        if (inside < 0) return;
        Selected = inside;
        PhotoFrame source = frames[inside];
        // Copies the fields, so later edits to the live frame leave the snapshot untouched.
        initial = new PhotoFrame(source.x, source.y, source.w, source.h) { zoom = source.zoom, panX = source.panX, panY = source.panY };
        start = e.Location; resizing = grip; dragging = true;
        Capture = true;
        Cursor = PanMode ? Cursors.Hand : resizing ? Cursors.SizeNWSE : Cursors.SizeAll;
        if (SelectionChanged != null) SelectionChanged();
        Invalidate();
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (Event == null) return;
        if (!dragging) {
            // Hover only updates the cursor, using the same 24 px grip area as OnMouseDown.
            RectangleF frame = FrameBounds(Selected);
            RectangleF corner = new RectangleF(frame.Right - 12, frame.Bottom - 12, 24, 24);
            Cursor = !PanMode && corner.Contains(e.Location) ? Cursors.SizeNWSE : frame.Contains(e.Location) ? Cursors.SizeAll : Cursors.Default;
            return;
        }
        RectangleF paper = PaperBounds;
        if (paper.Width <= 0 || paper.Height <= 0) return;
        PhotoFrame f = Composer.Frames(Event)[Selected];
        // Pixel movement is turned into paper percent. Example: 40 px on an 800 px paper gives dx
        // = 5; in pan mode that moves panX by 10.
        double dx = (e.X - start.X) / (double)paper.Width * 100;
        double dy = (e.Y - start.Y) / (double)paper.Height * 100;
        // Pan range is −100..100; resizing uses minimums of 10 wide and 7 high and maximums
        // measured from the frame's start position; moving keeps the upper bound at 100 minus the
        // frame size.
        if (PanMode) { f.panX = Composer.Bound(initial.panX + dx*2, -100, 100); f.panY = Composer.Bound(initial.panY + dy*2, -100, 100); }
        else if (resizing) { f.w = Composer.Bound(initial.w + dx, 10, 100 - initial.x); f.h = Composer.Bound(initial.h + dy, 7, 100 - initial.y); }
        else { f.x = Composer.Bound(initial.x + dx, 0, 100 - f.w); f.y = Composer.Bound(initial.y + dy, 0, 100 - f.h); }
        notify = true;
        RefreshPreview();
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (!dragging) return;
        dragging = false;
        Capture = false;
        // Renders right away so the final position and the Changed callback come without waiting
        // for the next timer tick.
        FlushPreview();
    }
    protected override void OnMouseCaptureChanged(EventArgs e) {
        base.OnMouseCaptureChanged(e);
        // Ends the drag if capture is lost without a mouse-up.
        if (dragging && !Capture) { dragging = false; FlushPreview(); }
    }
    protected override bool IsInputKey(Keys keyData) {
        Keys code = keyData & Keys.KeyCode;
        // Arrow keys are claimed here, since they would otherwise move focus to another control.
        return code == Keys.Left || code == Keys.Right || code == Keys.Up || code == Keys.Down || base.IsInputKey(keyData);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (Event == null) return;
        var frame = Composer.Frames(Event)[Selected];
        // Ctrl gives 0.1 percent steps, otherwise 1; Shift changes the size instead of the
        // position, and pan mode changes the image offset.
        double step = e.Control ? .1 : 1;
        bool xKey = e.KeyCode == Keys.Left || e.KeyCode == Keys.Right;
        bool yKey = e.KeyCode == Keys.Up || e.KeyCode == Keys.Down;
        if (!xKey && !yKey) return;
        double dir = (e.KeyCode == Keys.Left || e.KeyCode == Keys.Up) ? -step : step;
        if (PanMode) {
            if (xKey) frame.panX = Composer.Bound(frame.panX + dir, -100, 100);
            else frame.panY = Composer.Bound(frame.panY + dir, -100, 100);
        } else if (e.Shift) {
            if (xKey) frame.w = Composer.Bound(frame.w + dir, 10, 100 - frame.x);
            else frame.h = Composer.Bound(frame.h + dir, 7, 100 - frame.y);
        } else {
            if (xKey) frame.x = Composer.Bound(frame.x + dir, 0, 100 - frame.w);
            else frame.y = Composer.Bound(frame.y + dir, 0, 100 - frame.h);
        }
        notify = true;
        RefreshPreview();
        // Suppressing the key press keeps the keystroke from reaching other handlers.
        e.Handled = true;
        e.SuppressKeyPress = true;
    }
    protected override void Dispose(bool disposing) {
        if (disposing) {
            renderTimer.Dispose();
            if (rendered != null) rendered.Dispose();
            if (artwork != null) artwork.Dispose();
        }
        base.Dispose(disposing);
    }
}
/// <summary>
/// A value slider drawn as a 4 px track at y = 43, with the caption on the left and the value on
/// the right.
/// </summary>
internal sealed class DesignSlider : Control {
    internal double Minimum;
    internal double Maximum = 100;
    internal double Value;
    internal Action<double> ValueChanged;
    bool moving;
    internal DesignSlider(string caption, double value, double min, double max) {
        // The constructor stores value as given; only SetValue passes it through Composer.Bound
        // with the Minimum..Maximum range.
        Text = caption; Minimum = min; Maximum = max; Value = value; Height = 66; TabStop = true; DoubleBuffered = true;
        Cursor = Cursors.Hand; AccessibleName = caption;
    }
    internal void SetValue(double value) { Value = Composer.Bound(value, Minimum, Maximum); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        using (Font f = new Font("Segoe UI", 8.5f)) {
            PaintKit.Text(g, Text, f, Ui.Muted, new Rectangle(0,0,Width-65,25), ContentAlignment.MiddleLeft);
            PaintKit.Text(g, Value.ToString("0.#"), f, Ui.Ink, new Rectangle(Width-65,0,65,25), ContentAlignment.MiddleRight);
        }
        // Maps the value onto the track between x = 8 and Width − 8. Example: range 0..200, Width
        // 216, value 50 gives 8 + 0.25 × 200 = 58.
        float x = 8 + (float)((Value-Minimum)/(Maximum-Minimum)) * Math.Max(1, Width-16);
        using (Pen track = new Pen(Ui.Border, 4) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawLine(track, 8, 43, Width-8, 43);
        using (Pen on = new Pen(Ui.Gold, 4)) g.DrawLine(on, 8, 43, x, 43);
        using (SolidBrush knob = new SolidBrush(Ui.Gold)) g.FillEllipse(knob, x-6, 37, 12, 12);
        if (Focused) PaintKit.Stroke(g, new RectangleF(1,1,Width-2,Height-2), Ui.Gold, 4, 1);
    }
    void MoveValue(int x) {
        // Inverse of the paint mapping; the pixel fraction is bounded to 0..1 first, so x = 58 in
        // the example above gives back 50.
        SetValue(Minimum + Composer.Bound((x-8) / (double)Math.Max(1,Width-16), 0, 1) * (Maximum-Minimum));
        // Fires on every mouse event while dragging, even when the value does not change.
        if (ValueChanged != null) ValueChanged(Value);
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        Focus(); moving = true; Capture = true; MoveValue(e.X);
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e); if (moving) MoveValue(e.X);
    }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); moving = false; Capture = false; }
    protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) moving = false; }
    protected override bool IsInputKey(Keys keyData) {
        return (keyData & Keys.KeyCode) == Keys.Left || (keyData & Keys.KeyCode) == Keys.Right || base.IsInputKey(keyData);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (e.KeyCode != Keys.Left && e.KeyCode != Keys.Right) return;
        // Steps by exactly 1 regardless of the range, and fires ValueChanged even when the value
        // is already at a limit.
        SetValue(Value + (e.KeyCode == Keys.Left ? -1 : 1));
        if (ValueChanged != null) ValueChanged(Value);
        e.Handled = true;
    }
}
}
