/*
 * A fixed-height banner paints a rounded status bar with an icon and a title, and hosts one button
 * that runs the action given at construction. SetStatus replaces the title, switches the button
 * caption between "Manage subscription" and "Get started", and repaints in a green or gold scheme
 * to match.
 */
namespace TalvoVex.Native;

using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

internal sealed class SubscriptionBanner : Control
{
    private readonly Button manage;
    private bool active;
    private string title = "Subscription";

    internal SubscriptionBanner(Action action)
    {
        this.DoubleBuffered = true;
        this.Height = 58;
        this.Tag = "stretch";
        this.Margin = new Padding(0, 0, 0, 22);
        this.manage = Ui.Button("Manage subscription", action);
        this.manage.AutoSize = false;
        this.manage.Height = 33;
        this.manage.Width = 171;
        this.manage.Font = new Font("Segoe UI", 8.5f);
        this.Controls.Add(this.manage);
    }

    internal void SetStatus(string title, bool active)
    {
        this.title = title;
        this.active = active;
        // Only the caption changes; the button runs the same action in both states.
        this.manage.Text = active ? "Manage subscription" : "Get started";
        this.Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Height is set in the constructor before the button exists, so the first resize finds it
        // null.
        if (this.manage is not null)
        {
            // The button sits 14 pixels from the right edge and is centred vertically, 12 pixels
            // down at the default 58 height; its x position never drops below 0 on a narrow
            // banner.
            this.manage.Location = new Point(Math.Max(0, this.Width - this.manage.Width - 14), (this.Height - this.manage.Height) / 2);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        PaintKit.Fill(g, new RectangleF(0, 0, this.Width - 1, this.Height - 1), this.active ? Color.FromArgb(33, 39, 25) : Ui.GoldSurface, 9);
        PaintKit.Stroke(g, new RectangleF(0.5f, 0.5f, this.Width - 1, this.Height - 1), this.active ? Color.FromArgb(65, 76, 42) : Color.FromArgb(94, 76, 20), 9, 1);
        PaintKit.Icon(g, "subscription", new RectangleF(17, this.Height / 2 - 10, 20, 20), this.active ? Color.FromArgb(191, 211, 137) : Ui.Gold);
        using var font = new Font("Segoe UI", 9, FontStyle.Bold);
        // The title box stops 260 pixels short of the right edge to clear the button, and is kept
        // at least 1 pixel wide.
        PaintKit.Text(g, this.title, font, Ui.Ink, new Rectangle(48, 0, Math.Max(1, this.Width - 260), this.Height), ContentAlignment.MiddleLeft);
    }
}
