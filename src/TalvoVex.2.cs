/*
 * Custom-painted WinForms controls and the drawing helper they share. PaintKit builds rounded
 * paths, fills and strokes them, draws single-line text, and draws line icons on a 24-unit grid;
 * each control's paint code calls it, with colours and the logo taken from Ui. StudioColumn stacks
 * its children top-down, wraps bare input controls in InputSlot, and stretches children tagged
 * "stretch" to its inner width. CardShelf receives that width and splits it into equal card
 * columns. Both layout panels use a re-entrancy flag so that the size changes made during layout
 * don't start a second full pass.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TalvoVex.Native {
internal static class PaintKit {
    /// <summary>
    /// Returns a new path that the caller must dispose. The corner diameter is clamped to the
    /// shorter side, so the arcs never overlap; for example, radius 10 on a 60x14 rect gives
    /// diameter 14, which makes a pill shape. A radius of zero or less gives a plain rectangle.
    /// </summary>
    internal static GraphicsPath Round(RectangleF r, float radius) {
        GraphicsPath path = new GraphicsPath();
        float diameter = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
        if (diameter <= 0f) { path.AddRectangle(r); return path; }
        // The four arcs run clockwise from the top-left corner, and each one ends where the next
        // straight edge begins; CloseFigure adds the left edge.
        path.AddArc(r.X, r.Y, diameter, diameter, 180f, 90f);
        path.AddArc(r.Right - diameter, r.Y, diameter, diameter, 270f, 90f);
        path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(r.X, r.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }
    /// <summary>
    /// Walks up the parent chain and returns the first fully opaque BackColor, skipping colours
    /// with any transparency. If the control is null or no ancestor is opaque, it falls back to
    /// Ui.Background.
    /// </summary>
    internal static Color BackgroundOf(Control control) {
        for (Control c = control; c != null; c = c.Parent) if (c.BackColor.A == 255) return c.BackColor;
        return Ui.Background;
    }
    /// <summary>
    /// Creates and disposes a path and a brush on every call, so nothing is cached between paints.
    /// </summary>
    internal static void Fill(Graphics g, RectangleF rect, Color color, float radius = 10f) {
        using (GraphicsPath path = Round(rect, radius))
        using (SolidBrush brush = new SolidBrush(color)) g.FillPath(brush, path);
    }
    internal static void Stroke(Graphics g, RectangleF rect, Color color, float radius = 10f, float width = 1f) {
        using (GraphicsPath path = Round(rect, radius))
        using (Pen pen = new Pen(color, width)) g.DrawPath(pen, path);
    }
    /// <summary>
    /// Draws with GDI TextRenderer on a single line, with an end ellipsis, no ampersand mnemonic
    /// handling and vertical centring. Only MiddleCenter and MiddleRight change the horizontal
    /// placement; every other alignment draws left-aligned. Null text draws as empty.
    /// </summary>
    internal static void Text(Graphics g, string text, Font font, Color color, Rectangle rect, ContentAlignment alignment = ContentAlignment.MiddleLeft) {
        TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        if (alignment == ContentAlignment.MiddleCenter) flags |= TextFormatFlags.HorizontalCenter;
        else if (alignment == ContentAlignment.MiddleRight) flags |= TextFormatFlags.Right;
        TextRenderer.DrawText(g, text ?? "", font, rect, color, flags);
    }
    /// <summary>
    /// Maps a 24x24 design grid onto rect by translating and scaling, so a 19x19 rect scales every
    /// coordinate by 19/24. The pen width of 1.65 is in grid units and scales with the icon. Names
    /// not listed fall through to a plain circle, and a few names share one drawing.
    /// </summary>
    internal static void Icon(Graphics g, string name, RectangleF rect, Color color) {
        GraphicsState state = g.Save();
        g.TranslateTransform(rect.X, rect.Y);
        g.ScaleTransform(rect.Width / 24f, rect.Height / 24f);
        using (Pen pen = new Pen(color, 1.65f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
            switch (name) {
            case "expand":
                g.DrawLines(pen, new PointF[] { new PointF(9f, 5f), new PointF(16f, 12f), new PointF(9f, 19f) });
                break;
            case "collapse":
                g.DrawLines(pen, new PointF[] { new PointF(5f, 9f), new PointF(12f, 16f), new PointF(19f, 9f) });
                break;
            case "events":
                g.DrawRectangle(pen, 4, 5, 16, 15);
                g.DrawLine(pen, 4, 10, 20, 10);
                g.DrawLine(pen, 8, 3, 8, 7);
                g.DrawLine(pen, 16, 3, 16, 7);
                g.DrawRectangle(pen, 8, 13, 2, 2);
                g.DrawRectangle(pen, 14, 13, 2, 2);
                break;
            case "booth":
            case "camera":
                g.DrawLines(pen, new PointF[] { new PointF(3f, 7f), new PointF(7f, 7f), new PointF(9f, 4f), new PointF(15f, 4f), new PointF(17f, 7f), new PointF(21f, 7f), new PointF(21f, 20f), new PointF(3f, 20f), new PointF(3f, 7f) });
                g.DrawEllipse(pen, 8, 9, 8, 8);
                break;
            case "gallery":
                g.DrawRectangle(pen, 4, 4, 16, 16);
                g.DrawEllipse(pen, 7, 7, 3, 3);
                g.DrawLines(pen, new PointF[] { new PointF(4f, 17f), new PointF(10f, 12f), new PointF(14f, 16f), new PointF(17f, 13f), new PointF(20f, 16f) });
                break;
            case "layout":
                g.DrawRectangle(pen, 4, 3, 16, 18);
                g.DrawRectangle(pen, 7, 6, 4, 5);
                g.DrawRectangle(pen, 13, 6, 4, 5);
                g.DrawRectangle(pen, 7, 13, 10, 4);
                break;
            case "subscription":
                g.DrawLines(pen, new PointF[] { new PointF(12f, 3f), new PointF(20f, 6f), new PointF(19f, 15f), new PointF(12f, 21f), new PointF(5f, 15f), new PointF(4f, 6f), new PointF(12f, 3f) });
                g.DrawLines(pen, new PointF[] { new PointF(8f, 12f), new PointF(11f, 15f), new PointF(16f, 9f) });
                break;
            case "storage":
            case "folder":
                g.DrawLines(pen, new PointF[] { new PointF(3f, 6f), new PointF(9f, 6f), new PointF(11f, 9f), new PointF(21f, 9f), new PointF(21f, 20f), new PointF(3f, 20f), new PointF(3f, 6f) });
                break;
            case "plus":
                g.DrawLine(pen, 12, 5, 12, 19);
                g.DrawLine(pen, 5, 12, 19, 12);
                break;
            case "arrow":
                g.DrawLine(pen, 4, 12, 20, 12);
                g.DrawLines(pen, new PointF[] { new PointF(14f, 6f), new PointF(20f, 12f), new PointF(14f, 18f) });
                break;
            case "back":
                g.DrawLine(pen, 20, 12, 4, 12);
                g.DrawLines(pen, new PointF[] { new PointF(10f, 6f), new PointF(4f, 12f), new PointF(10f, 18f) });
                break;
            case "settings":
                g.DrawLine(pen, 4, 6, 20, 6);
                g.DrawLine(pen, 4, 12, 20, 12);
                g.DrawLine(pen, 4, 18, 20, 18);
                g.DrawEllipse(pen, 7, 4, 4, 4);
                g.DrawEllipse(pen, 14, 10, 4, 4);
                g.DrawEllipse(pen, 8, 16, 4, 4);
                break;
            // Draws three filled dots at grid x 5, 11 and 17 with a brush made per dot; the pen is
            // not used here.
            case "more":
                for (int dot = 0; dot < 3; dot++)
                    using (SolidBrush brush = new SolidBrush(color)) g.FillEllipse(brush, 5 + dot * 6, 10, 3, 3);
                break;
            case "download":
                g.DrawLine(pen, 12, 3, 12, 15);
                g.DrawLines(pen, new PointF[] { new PointF(7f, 11f), new PointF(12f, 16f), new PointF(17f, 11f) });
                g.DrawLines(pen, new PointF[] { new PointF(4f, 17f), new PointF(4f, 21f), new PointF(20f, 21f), new PointF(20f, 17f) });
                break;
            case "print":
                g.DrawRectangle(pen, 7, 3, 10, 5);
                g.DrawLines(pen, new PointF[] { new PointF(7f, 18f), new PointF(3f, 18f), new PointF(3f, 9f), new PointF(21f, 9f), new PointF(21f, 18f), new PointF(17f, 18f) });
                g.DrawRectangle(pen, 7, 14, 10, 7);
                break;
            case "qr":
                g.DrawRectangle(pen, 3, 3, 6, 6);
                g.DrawRectangle(pen, 15, 3, 6, 6);
                g.DrawRectangle(pen, 3, 15, 6, 6);
                g.DrawRectangle(pen, 15, 15, 3, 3);
                g.DrawLine(pen, 20, 14, 20, 21);
                g.DrawLine(pen, 14, 21, 17, 21);
                break;
            case "check":
                g.DrawLines(pen, new PointF[] { new PointF(5f, 12f), new PointF(10f, 17f), new PointF(19f, 7f) });
                break;
            case "video":
                g.DrawRectangle(pen, 3, 6, 13, 13);
                g.DrawLines(pen, new PointF[] { new PointF(16f, 10f), new PointF(22f, 7f), new PointF(22f, 18f), new PointF(16f, 15f) });
                break;
            case "play":
                g.DrawLines(pen, new PointF[] { new PointF(8f, 5f), new PointF(19f, 12f), new PointF(8f, 19f), new PointF(8f, 5f) });
                break;
            case "fullscreen":
                g.DrawLines(pen, new PointF[] { new PointF(3f, 9f), new PointF(3f, 3f), new PointF(9f, 3f) });
                g.DrawLines(pen, new PointF[] { new PointF(15f, 3f), new PointF(21f, 3f), new PointF(21f, 9f) });
                g.DrawLines(pen, new PointF[] { new PointF(21f, 15f), new PointF(21f, 21f), new PointF(15f, 21f) });
                g.DrawLines(pen, new PointF[] { new PointF(9f, 21f), new PointF(3f, 21f), new PointF(3f, 15f) });
                break;
            case "help":
                g.DrawEllipse(pen, 3, 3, 18, 18);
                g.DrawArc(pen, 8, 6, 8, 8, 185, 240);
                g.DrawLine(pen, 12, 13, 12, 15);
                g.DrawLine(pen, 12f, 18f, 12f, 18.1f);
                break;
            case "spark":
                g.DrawLines(pen, new PointF[] { new PointF(12f, 2f), new PointF(15f, 9f), new PointF(22f, 12f), new PointF(15f, 15f), new PointF(12f, 22f), new PointF(9f, 15f), new PointF(2f, 12f), new PointF(9f, 9f), new PointF(12f, 2f) });
                break;
            case "refresh":
                g.DrawArc(pen, 4, 4, 16, 16, 40, 285);
                g.DrawLines(pen, new PointF[] { new PointF(15f, 3f), new PointF(21f, 3f), new PointF(21f, 9f) });
                break;
            default:
                g.DrawEllipse(pen, 5, 5, 14, 14);
                break;
            }
        }
        // Pairs with the Save above. Without it, later drawing on g would keep this icon's offset
        // and scale.
        g.Restore(state);
    }
}

/// <summary>
/// Owner-painted button. The flags choose fill, border and layout; hover and pressed follow the
/// mouse, and every state change invalidates the button so it repaints.
/// </summary>
internal sealed class StudioButton : Button {
    internal bool Primary, Selected, Navigation, Ghost;
    private bool hover, pressed;
    /// <summary>
    /// Starts empty rather than null, because the sizing and paint code check IconName.Length
    /// without a null test.
    /// </summary>
    internal string IconName = "";
    internal StudioButton() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseMnemonic = false;
        Cursor = Cursors.Hand;
        Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
        BackColor = Ui.Panel;
        ForeColor = Ui.Ink;
    }
    /// <summary>
    /// Width is the text width plus 32 of padding, plus 25 when an icon is set; height is fixed at
    /// 42. Text measuring 60 with an icon gives 117x42.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize) {
        return new Size(TextRenderer.MeasureText(Text, Font).Width + 32 + (IconName.Length > 0 ? 25 : 0), 42);
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clears to the nearest opaque ancestor colour, so the corners outside the rounded shape
        // match what lies behind the button.
        g.Clear(PaintKit.BackgroundOf(Parent));
        // Precedence is Primary first, then Selected, then hover, then Ghost or Navigation using
        // their own BackColor, and otherwise the panel colour. The pressed state overrides this,
        // and the disabled state overrides everything.
        Color fill = Primary ? (hover ? Ui.GoldHover : Ui.Gold) : Selected ? Ui.GoldSurface : hover ? Ui.Hover : (Ghost || Navigation) ? BackColor : Ui.Panel;
        if (pressed) fill = Primary ? Color.FromArgb(191, 151, 73) : Ui.Hover;
        if (!Enabled) fill = Ui.Panel;
        Color ink = !Enabled ? Ui.Muted : Primary ? Ui.Dark : Selected ? Ui.Gold : ForeColor;
        // The half-pixel inset puts the 1px stroke on pixel centres so antialiasing keeps it
        // crisp; Max keeps the rect non-empty on tiny sizes.
        RectangleF bounds = new RectangleF(0.5f, 0.5f, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        PaintKit.Fill(g, bounds, fill, 8f);
        // Only plain buttons get a border; a Primary button strokes in its own fill colour, so its
        // outline blends in.
        if (!Ghost && !Navigation) PaintKit.Stroke(g, bounds, Selected ? Color.FromArgb(100, 82, 48) : Primary ? fill : Ui.Border, 8f, 1f);
        // A selected navigation item gets a 3px gold bar on its left edge, inset 12px from the top
        // and bottom.
        if (Selected && Navigation) PaintKit.Fill(g, new RectangleF(0f, 12f, 3f, Height - 24), Ui.Gold, 2f);
        if (Focused && ShowFocusCues) PaintKit.Stroke(g, new RectangleF(3f, 3f, Width - 7, Height - 7), Ui.Gold, 6f, 1f);
        int iconWidth = IconName.Length > 0 ? 24 : 0;
        // Navigation buttons use a fixed left layout: icon at x 17, text at 49, or at 18 without
        // an icon. The return skips the centred layout below.
        if (Navigation) {
            if (iconWidth > 0) PaintKit.Icon(g, IconName, new RectangleF(17f, (Height - 19) / 2, 19f, 19f), ink);
            PaintKit.Text(g, Text, Font, ink, new Rectangle(iconWidth > 0 ? 49 : 18, 0, Width - 60, Height), ContentAlignment.MiddleLeft);
            return;
        }
        int textWidth = Text.Length > 0 ? TextRenderer.MeasureText(Text, Font).Width : 0;
        int contentWidth = textWidth + iconWidth;
        // Centres the icon and text as one block, with the block capped at Width-20 and the left
        // edge at least 10. For Width 120, text 60 and an icon, contentWidth is 84 and left is 18,
        // so the icon sits at 18 and the text at 42.
        int left = Math.Max(10, (Width - Math.Min(Width - 20, contentWidth)) / 2);
        if (iconWidth > 0) PaintKit.Icon(g, IconName, new RectangleF(left, (Height - 18) / 2, 18f, 18f), ink);
        if (Text.Length > 0) PaintKit.Text(g, Text, Font, ink, new Rectangle(left + iconWidth, 0, Math.Max(1, Width - left - iconWidth - 12), Height), ContentAlignment.MiddleLeft);
    }
}

/// <summary>
/// Drop-down-list combo whose items are owner-drawn. After the native paint it draws its own
/// chevron and border over the native frame.
/// </summary>
internal sealed class StudioCombo : ComboBox {
    /// <summary>
    /// Win32 message ids for a normal paint and for printing into a supplied device context.
    /// </summary>
    private const int WM_PAINT = 0x000F, WM_PRINT = 0x0317, WM_PRINTCLIENT = 0x0318;
    internal StudioCombo() {
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        DropDownStyle = ComboBoxStyle.DropDownList;
        BackColor = Ui.FieldColor;
        ForeColor = Ui.Ink;
        Font = new Font("Segoe UI", 10f);
        ItemHeight = 24;
    }
    protected override void OnDrawItem(DrawItemEventArgs e) {
        // Index -1 is passed when there is no item to draw, for example with an empty selection,
        // so nothing is painted.
        if (e.Index < 0) return;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (SolidBrush brush = new SolidBrush(selected ? Ui.GoldSurface : Ui.FieldColor)) e.Graphics.FillRectangle(brush, e.Bounds);
        PaintKit.Text(e.Graphics, GetItemText(Items[e.Index]), Font, selected ? Ui.Gold : Ui.Ink, new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 16, e.Bounds.Height), ContentAlignment.MiddleLeft);
    }
    protected override void WndProc(ref Message m) {
        // Calls base first so the custom arrow and border are drawn over the native painting
        // instead of being covered by it.
        base.WndProc(ref m);
        if ((m.Msg == WM_PAINT || m.Msg == WM_PRINT || m.Msg == WM_PRINTCLIENT) && IsHandleCreated) {
            // WM_PRINT and WM_PRINTCLIENT pass the target device context in WParam, so that is
            // drawn on when it is non-zero; otherwise a window Graphics is used. Either one is
            // disposed after drawing.
            using (Graphics g = m.Msg != WM_PAINT && m.WParam != IntPtr.Zero ? Graphics.FromHdc(m.WParam) : Graphics.FromHwnd(Handle)) {
                // Covers the native 24px arrow area on the right, then draws a chevron centred on
                // half the height and a 1px border around the whole control.
                using (SolidBrush brush = new SolidBrush(Ui.FieldColor)) g.FillRectangle(brush, Width - 24, 1, 23, Height - 2);
                using (Pen arrow = new Pen(Ui.Muted, 1.3f)) g.DrawLines(arrow, new Point[] { new Point(Width - 17, Height / 2 - 2), new Point(Width - 12, Height / 2 + 2), new Point(Width - 7, Height / 2 - 2) });
                using (Pen border = new Pen(Ui.Border)) g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}

/// <summary>
/// Panel with 12px rounded corners. OnResize clips the control to the rounded shape, and the
/// background paint fills and outlines that same shape.
/// </summary>
internal class StudioCard : Panel {
    internal StudioCard() {
        DoubleBuffered = true;
        BackColor = Ui.Panel;
        Padding = new Padding(24);
        Margin = new Padding(0, 0, 0, 20);
    }
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        // Skips degenerate sizes, where a rounded region would be empty or invalid.
        if (Width > 1 && Height > 1) {
            using (GraphicsPath path = PaintKit.Round(new RectangleF(0f, 0f, Width, Height), 12f)) {
                // The new region is assigned before the old one is disposed, so the control never
                // holds a disposed region and no region is leaked on repeated resizes.
                Region old = Region;
                Region = new Region(path);
                if (old != null) old.Dispose();
            }
        }
    }
    protected override void OnPaintBackground(PaintEventArgs e) {
        // Clears to the ancestor colour before filling, so the antialiased corner pixels blend
        // against what is behind the card rather than against the card's own colour.
        e.Graphics.Clear(PaintKit.BackgroundOf(Parent));
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (Width > 1 && Height > 1) {
            PaintKit.Fill(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), BackColor, 12f);
            PaintKit.Stroke(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Ui.Border, 12f, 1f);
        }
    }
}

/// <summary>
/// Panel that hosts one input docked to fill it. The "stretch" tag lets StudioColumn widen the
/// panel, and NaturalHeight sets its height.
/// </summary>
internal sealed class InputSlot : Panel {
    private readonly Control input;
    /// <summary>
    /// Uses the control's preferred height for combos, single-line text boxes and numeric boxes.
    /// Any other input, including a multiline text box, keeps its current height with a minimum of
    /// 28.
    /// </summary>
    internal int NaturalHeight {
        get {
            ComboBox combo = input as ComboBox;
            if (combo != null) return combo.PreferredHeight;
            TextBox text = input as TextBox;
            if (text != null && !text.Multiline) return text.PreferredHeight;
            NumericUpDown number = input as NumericUpDown;
            if (number != null) return number.PreferredHeight;
            return Math.Max(28, input.Height);
        }
    }
    internal InputSlot(Control input) {
        this.input = input;
        Tag = "stretch";
        // The slot takes over the input's margin so spacing in the column stays the same. It then
        // clears the input's margin and size limits so Dock Fill can size the input freely.
        Margin = input.Margin;
        Padding = Padding.Empty;
        Height = NaturalHeight;
        input.Margin = Padding.Empty;
        input.MinimumSize = Size.Empty;
        input.MaximumSize = Size.Empty;
        input.Dock = DockStyle.Fill;
        Controls.Add(input);
    }
}

/// <summary>
/// Scrolling, non-wrapping top-down column. It sets its children's widths itself in OnLayout.
/// </summary>
internal sealed class StudioColumn : FlowLayoutPanel {
    private bool layingOut;
    internal StudioColumn() {
        DoubleBuffered = true;
        Dock = DockStyle.Fill;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoScroll = true;
        Padding = new Padding(26, 20, 26, 18);
        BackColor = Ui.Background;
    }
    protected override void OnControlAdded(ControlEventArgs e) {
        base.OnControlAdded(e);
        // A combo, text box or numeric box added directly is removed and re-added inside an
        // InputSlot at the same child index. The slot is a Panel, so the nested add doesn't wrap
        // it a second time.
        if (e.Control is ComboBox || e.Control is TextBoxBase || e.Control is NumericUpDown) {
            int index = Controls.GetChildIndex(e.Control);
            SuspendLayout();
            try {
                Controls.Remove(e.Control);
                InputSlot slot = new InputSlot(e.Control);
                Controls.Add(slot);
                Controls.SetChildIndex(slot, index);
            } finally { ResumeLayout(true); }
        }
    }
    protected override void OnLayout(LayoutEventArgs e) {
        // Setting child sizes below raises nested layout calls; while the flag is set they go
        // straight to base, which prevents recursion.
        if (layingOut) { base.OnLayout(e); return; }
        layingOut = true;
        try {
            // Inner width is the client width minus horizontal padding, minus the scrollbar width
            // when it is visible, minus 2, with a floor of 100. Client 800 with a visible 17px
            // scrollbar gives 800-52-17-2 = 729.
            int width = Math.Max(100, ClientSize.Width - Padding.Horizontal - (VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0) - 2);
            foreach (Control child in Controls) {
                if (Convert.ToString(child.Tag) == "stretch") {
                    InputSlot slot = child as InputSlot;
                    // A shelf gets height 0, meaning no height bound, so its AutoSize decides. A
                    // slot gets its NaturalHeight. Any other stretched child keeps the larger of
                    // its current height and its minimum height.
                    int height = child is CardShelf ? 0 : slot != null ? slot.NaturalHeight : Math.Max(child.Height, child.MinimumSize.Height);
                    if (slot != null) child.MinimumSize = Size.Empty;
                    // Setting both the maximum and the minimum to the same size pins the child to
                    // exactly that width and height.
                    child.MaximumSize = new Size(width, height);
                    child.MinimumSize = new Size(width, height);
                    child.Width = width;
                }
                Label label = child as Label;
                // Auto-sized labels wrap at the column width; the 0 height leaves their height
                // unbounded.
                if (label != null && label.AutoSize) label.MaximumSize = new Size(width, 0);
                FlowLayoutPanel flow = child as FlowLayoutPanel;
                // Nested flow panels, except shelves, are fixed to the column width with a free
                // height.
                if (flow != null && !(flow is CardShelf)) {
                    flow.MaximumSize = new Size(width, 0);
                    flow.MinimumSize = new Size(width, 0);
                    flow.Width = width;
                }
                // Text boxes and combos are only narrowed to the column width, never widened.
                if (child is TextBox || child is ComboBox) child.Width = Math.Min(child.Width, width);
            }
            base.OnLayout(e);
        } finally { layingOut = false; }
    }
}

/// <summary>
/// Auto-sizing, wrapping card row. Its width comes from StudioColumn through the "stretch" tag, and
/// its cards are resized to fill that width in equal columns.
/// </summary>
internal sealed class CardShelf : FlowLayoutPanel {
    private bool layingOut;
    internal int CardWidth = 300;
    internal int MaxColumns = 4;
    internal CardShelf() {
        DoubleBuffered = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        WrapContents = true;
        FlowDirection = FlowDirection.LeftToRight;
        Margin = new Padding(0, 0, 0, 8);
        Tag = "stretch";
        BackColor = Ui.Background;
    }
    protected override void OnLayout(LayoutEventArgs e) {
        if (layingOut) { base.OnLayout(e); return; }
        layingOut = true;
        try {
            // The column count is how many CardWidth+20 slots fit in Width+20, clamped between 1
            // and MaxColumns. For Width 960 and CardWidth 300, that is 980/320 = 3 columns, and
            // cardWidth = (960-36)/3 = 308.
            int columns = Math.Min(MaxColumns, Math.Max(1, (Width + 20) / (CardWidth + 20)));
            int cardWidth = (Width - (columns - 1) * 18) / columns;
            for (int i = 0; i < Controls.Count; i++) {
                Controls[i].Width = cardWidth;
                // Every card gets an 18px bottom margin. The right margin is 18 except on the last
                // card of each row, so the row adds up to exactly Width.
                Controls[i].Margin = new Padding(0, 0, (i + 1) % columns == 0 ? 0 : 18, 18);
            }
            base.OnLayout(e);
        } finally { layingOut = false; }
    }
}

/// <summary>
/// Fixed-height sidebar header. It draws a cropped band of the logo above a small caption.
/// </summary>
internal sealed class BrandMark : Control {
    /// <summary>
    /// The image is held for the control's lifetime and disposed in Dispose; if it is null, only
    /// the caption is drawn.
    /// </summary>
    private readonly Image logo = Ui.Logo();
    internal BrandMark() {
        Height = 96;
        Dock = DockStyle.Top;
        BackColor = Ui.Sidebar;
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // The source is the full-width band from 27% to 73% of the logo height, scaled into
        // 164x42. For a logo 400 tall, that is rows 108 through 291.
        if (logo != null) e.Graphics.DrawImage(logo, new Rectangle(22, 19, 164, 42), new Rectangle(0, (int)(logo.Height * 0.27), logo.Width, (int)(logo.Height * 0.46)), GraphicsUnit.Pixel);
        using (Font font = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            PaintKit.Text(e.Graphics, "PHOTO BOOTH STUDIO", font, Ui.Muted, new Rectangle(24, 65, 180, 18), ContentAlignment.MiddleLeft);
    }
    protected override void Dispose(bool disposing) {
        if (disposing && logo != null) logo.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Card that shows a caption, a large value, a hint and an icon badge at the top right. The rounded
/// clip and outline come from StudioCard.
/// </summary>
internal sealed class StatTile : StudioCard {
    internal string Caption, Value, Hint, IconName;
    internal StatTile(string caption, string value, string hint, string icon) {
        Caption = caption; Value = value; Hint = hint; IconName = icon;
        Height = 122;
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The 39px badge sits 63px from the right edge, and the 19px icon is offset 10px into it,
        // which centres it. The three fonts are created and disposed on every paint.
        PaintKit.Fill(g, new RectangleF(Width - 63, 22f, 39f, 39f), Ui.GoldSurface, 10f);
        PaintKit.Icon(g, IconName, new RectangleF(Width - 53, 32f, 19f, 19f), Ui.Gold);
        using (Font captionFont = new Font("Segoe UI", 9.5f))
        using (Font valueFont = new Font("Segoe UI", 27f, FontStyle.Bold))
        using (Font hintFont = new Font("Segoe UI", 8.5f)) {
            // The text rectangles are narrowed by the badge width, so long captions end in an
            // ellipsis instead of running under the icon.
            PaintKit.Text(g, Caption, captionFont, Ui.Muted, new Rectangle(23, 15, Width - 95, 27), ContentAlignment.MiddleLeft);
            PaintKit.Text(g, Value, valueFont, Ui.Ink, new Rectangle(21, 41, Width - 60, 43), ContentAlignment.MiddleLeft);
            PaintKit.Text(g, Hint, hintFont, Ui.Dim, new Rectangle(23, 88, Width - 40, 20), ContentAlignment.MiddleLeft);
        }
    }
}
}
