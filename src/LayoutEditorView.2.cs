/*
 * Provides a painted, radio-style tile for picking one of three print layouts, and a dialog that
 * hosts the layout editor. LayoutChoice draws a miniature of its layout plus a name and paper
 * size, and turns Space or Enter into a click. LayoutDialog takes its Value from the editor view
 * when it is built, and closes with OK once the view calls Saved.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TalvoVex.Native
{
    internal sealed class LayoutChoice : Control
    {
        internal readonly string LayoutName;
        internal bool Selected;
        internal LayoutChoice(string layout)
        {
            LayoutName = layout;
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            TabStop = true;
            // Only "strip" and "grid" get their own names; any other layout string is shown and
            // announced as Classic.
            AccessibleName = layout == "strip" ? "Photo Strip" : (layout == "grid" ? "Four-up" : "Classic");
            AccessibleRole = AccessibleRole.RadioButton;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.Clear(Ui.Panel);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The rectangle is inset by one pixel so the rounded outline drawn next is not clipped
            // at the control edges.
            PaintKit.Fill(g, new RectangleF(1, 1, Width - 2, Height - 2), Selected ? Ui.GoldSurface : Ui.FieldColor, 7);
            PaintKit.Stroke(g, new RectangleF(1, 1, Width - 2, Height - 2), Selected ? Ui.Gold : Ui.Border, 7, 1);
            // The strip preview is narrower (23 vs 39) and is centred horizontally, e.g. Width 100
            // with tw 39 gives x = 30.5.
            float tw = LayoutName == "strip" ? 23 : 39, x = (Width - tw) / 2f;
            PaintKit.Fill(g, new RectangleF(x, 12, tw, 52), Color.FromArgb(239, 230, 207), 2);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(153, 139, 102)))
            {
                // The strip draws three stacked 10-pixel bars 13 apart. The grid draws a 2×2 set
                // of 13×15 cells 16 across and 18 down. Classic draws one wide panel above two
                // small ones.
                if (LayoutName == "strip") for (int i = 0; i < 3; i++) g.FillRectangle(b, x + 4, 17 + i * 13, tw - 8, 10);
                else if (LayoutName == "grid") for (int i = 0; i < 4; i++) g.FillRectangle(b, x + 4 + (i % 2) * 16, 17 + (i / 2) * 18, 13, 15);
                else { g.FillRectangle(b, x + 4, 17, tw - 8, 22); g.FillRectangle(b, x + 4, 42, 13, 13); g.FillRectangle(b, x + 20, 42, 15, 13); }
            }
            // The label reuses AccessibleName, so the visible text always matches what assistive
            // tools announce.
            using (Font f = new Font("Segoe UI", 8.5f, FontStyle.Bold)) PaintKit.Text(g, AccessibleName, f, Selected ? Ui.Gold : Ui.Ink, new Rectangle(0, 74, Width, 22), ContentAlignment.MiddleCenter);
            using (Font f = new Font("Segoe UI", 7.5f)) PaintKit.Text(g, LayoutName == "strip" ? "2 × 6 in" : "4 × 6 in", f, Ui.Muted, new Rectangle(0, 97, Width, 18), ContentAlignment.MiddleCenter);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Keyboard activation goes through OnClick, so Space or Enter selects a tile exactly
            // as a mouse click does.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) { OnClick(EventArgs.Empty); e.Handled = true; }
        }
    }

    internal sealed class LayoutDialog : Form
    {
        internal BoothEvent Value;
        internal LayoutDialog(BoothEvent original, NativeStore store, Func<Task<bool>> verify)
        {
            Ui.Style(this, "Print Layout Studio — TalvoVex", 1180, 840); MinimumSize = new Size(950, 650);
            LayoutEditorView view = new LayoutEditorView(original, store, verify);
            // Setting DialogResult on a modally shown form closes it, so the view's Saved callback
            // is what ends the dialog with OK.
            Value = view.Value; view.Saved = () => { DialogResult = DialogResult.OK; }; Controls.Add(view);
        }
    }
}
