/*
 * Two painted cards present booth events: EventHero features one event with its details, two
 * action buttons and a tilted print preview, and EventTile shows an event as a themed cover with
 * details, a selected marker and buttons that run the actions passed in. Each card creates its
 * buttons in the constructor, places them in OnResize from its current size, and draws all its
 * text and shapes in OnPaint through PaintKit. A date appears as "MMM d, yyyy" when
 * DateTime.TryParse accepts the stored string, and raw otherwise. EventHero renders its preview
 * bitmap once at construction and disposes it with the card.
 */
namespace TalvoVex.Native;

using System.Windows.Forms;
using System.Drawing;

/// <summary>Featured current event with a print preview and booth and layout actions.</summary>
internal sealed class EventHero : StudioCard
{
    private readonly BoothEvent item;
    private readonly Bitmap preview;
    private readonly Button start;
    private readonly Button edit;

    internal EventHero(BoothEvent item, NativeStore store, Action launch, Action layout)
    {
        this.item = item;
        this.Height = 198;
        this.Padding = Padding.Empty;
        this.AccessibleName = "Selected event: " + item.title;
        this.start = Ui.Button("Open Booth", launch, true);
        this.edit = Ui.Button("Print Layout", layout);
        // AutoSize is turned off so the bounds OnResize assigns stay as set instead of following
        // the button text.
        this.start.AutoSize = this.edit.AutoSize = false;
        this.start.Size = new Size(171, 40);
        this.edit.Size = new Size(160, 40);
        this.Controls.Add(this.start);
        this.Controls.Add(this.edit);
        // The preview is rendered once, its longer side scaled to 430 pixels with the sheet's
        // proportions kept; a 1200 × 1800 sheet gives a scale of about 0.239 and a 286 × 430
        // bitmap. Any failure leaves preview null, and OnPaint then leaves it out.
        try
        {
            var sheet = Composer.Paper(item);
            var scale = 430d / Math.Max(sheet.Width, sheet.Height);
            this.preview = Composer.RenderPreview(item, store, new Size((int)(sheet.Width * scale), (int)(sheet.Height * scale)), null);
        }
        catch
        {
            this.preview = null;
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Setting Height in the constructor raises a resize before the buttons exist, so layout
        // waits until they are assigned.
        if (this.start is null)
        {
            return;
        }
        // Both buttons share the text column, about 63% of the width less 40, each taking half of
        // it less 5 pixels but never more than its designed width; at 800 pixels wide left is 464,
        // so the caps of 171 and 160 apply, while at 400 wide each button shrinks to 101.
        var left = (int)(this.Width * 0.63) - 40;
        this.start.SetBounds(25, this.Height - 66, Math.Min(171, left / 2 - 5), 40);
        this.edit.SetBounds(this.start.Right + 9, this.Height - 66, Math.Min(160, left / 2 - 5), 40);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The right 36% of the card is the preview zone, and the text columns use the remaining
        // width less 45 pixels.
        var w = (int)(this.Width * 0.36);
        var previewZone = new RectangleF(this.Width - w, 1, w - 1, this.Height - 2);
        using (var backdrop = new System.Drawing.Drawing2D.LinearGradientBrush(previewZone,
            Color.FromArgb(65, 47, 24), Color.FromArgb(37, 31, 22), 20))
        {
            g.FillRectangle(backdrop, previewZone);
        }
        using var kicker = new Font("Segoe UI", 8, FontStyle.Bold);
        PaintKit.Text(g, "CURRENT EVENT", kicker, Ui.Gold, new Rectangle(25, 20, this.Width - w - 45, 23), ContentAlignment.MiddleLeft);
        using var title = new Font("Segoe UI", 19, FontStyle.Bold);
        PaintKit.Text(g, this.item.title, title, Ui.Ink, new Rectangle(23, 45, this.Width - w - 45, 38), ContentAlignment.MiddleLeft);
        using var copy = new Font("Segoe UI", 9);
        PaintKit.Text(g, "Ready to capture with this event.", copy, Ui.Muted, new Rectangle(25, 83, this.Width - w - 45, 23), ContentAlignment.MiddleLeft);
        var date = DateTime.TryParse(this.item.date, out var parsed) ? parsed.ToString("MMM d, yyyy") : this.item.date;
        PaintKit.Text(g, date + "  ·  " + this.item.shots + " photos  ·  " + this.item.countdown + "s countdown", copy, Ui.Muted, new Rectangle(25, 109, this.Width - w - 45, 23), ContentAlignment.MiddleLeft);
        if (this.preview is not null)
        {
            // Saving and restoring the graphics state keeps the clip and the rotated transform
            // from affecting anything painted after the preview.
            var state = g.Save();
            g.SetClip(previewZone);
            g.TranslateTransform(this.Width - w / 2f, this.Height / 2f);
            g.RotateTransform(5);
            // With the origin at the zone's centre and a 5-degree clockwise tilt, the preview is
            // fitted with 54 pixels of horizontal and 27 of vertical slack; on an 800 by 198 card
            // w is 288, so a 286 × 430 preview scales by min(0.818, 0.398) to about 114 × 171,
            // centred on the origin.
            var scale = Math.Min((w - 54f) / this.preview.Width, (this.Height - 27f) / this.preview.Height);
            var box = new RectangleF(-this.preview.Width * scale / 2, -this.preview.Height * scale / 2, this.preview.Width * scale, this.preview.Height * scale);
            // A translucent black copy offset by 8 pixels is drawn first as a drop shadow.
            PaintKit.Fill(g, new RectangleF(box.X + 8, box.Y + 8, box.Width, box.Height), Color.FromArgb(80, 0, 0, 0), 2);
            g.DrawImage(this.preview, box);
            g.Restore(state);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { this.preview?.Dispose(); }
        base.Dispose(disposing);
    }
}

/// <summary>Event card with a themed cover, event details and booth actions.</summary>
internal sealed class EventTile : StudioCard
{
    private readonly BoothEvent item;
    private readonly int captures;
    private readonly bool selected;
    private readonly Button start;
    private readonly Button setup;
    private readonly Button more;

    internal EventTile(BoothEvent item, int captures, int index, bool selected, Action launch, Action edit, Action layout, Action gallery, Action remove)
    {
        this.item = item;
        this.captures = captures;
        this.selected = selected;
        this.Height = 290;
        this.Padding = Padding.Empty;
        this.AccessibleName = item.title;
        this.start = Ui.Button("Start Booth", launch, true);
        this.setup = Ui.Button("Set up", layout);
        this.start.Font = this.setup.Font = new Font("Segoe UI", 8.5f);
        this.start.AutoSize = this.setup.AutoSize = false;
        this.Controls.Add(this.start);
        this.Controls.Add(this.setup);
        // The overflow menu is built fresh on each click, shown just below the "···" button and
        // disposed when it closes; each entry only forwards to the action the tile was given.
        this.more = Ui.Button("···", () =>
        {
            var menu = new ContextMenuStrip
            {
                BackColor = Ui.Panel,
                ForeColor = Ui.Ink,
                ShowImageMargin = false
            };
            menu.Items.Add("Event settings", null, (_, _) => edit());
            menu.Items.Add("Print layout", null, (_, _) => layout());
            menu.Items.Add("View gallery", null, (_, _) => gallery());
            menu.Items.Add("Remove event", null, (_, _) => remove());
            menu.Closed += (_, _) => menu.Dispose();
            menu.Show(this, new Point(this.Width - 40, 180));
        });
        this.more.AutoSize = false;
        this.more.Size = new Size(29, 27);
        this.Controls.Add(this.more);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // As with the hero card, the constructor's Height assignment triggers a resize before the
        // buttons exist.
        if (this.start is null) { return; }
        // The button row spans the width less 38, split 58% and 42% with a 7-pixel gap using
        // integer division; a 300-pixel tile gives 262, so Start gets 151 and Set up gets 109. The
        // floor of 20 keeps the widths positive on a tiny tile.
        var width = Math.Max(20, this.Width - 38);
        this.start.SetBounds(16, this.Height - 53, width * 58 / 100, 36);
        this.setup.SetBounds(this.start.Right + 7, this.Height - 53, width * 42 / 100 - 1, 36);
        this.more.Location = new Point(this.Width - 45, 158);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Known theme names pick the cover colour; any other value, including null, falls back to
        // the light default.
        var background = this.item.theme == "noir"
            ? Color.FromArgb(43, 42, 39)
            : this.item.theme == "rose"
                ? Color.FromArgb(227, 199, 193)
                : this.item.theme == "ocean"
                    ? Color.FromArgb(179, 207, 212)
                    : this.item.theme == "sage"
                        ? Color.FromArgb(199, 208, 184)
                        : Color.FromArgb(231, 222, 203);
        // Only the noir cover gets light ink; every other theme uses dark brown.
        var ink = this.item.theme == "noir" ? Color.FromArgb(238, 222, 170) : Color.FromArgb(87, 69, 43);
        PaintKit.Fill(g, new RectangleF(9, 9, this.Width - 18, 134), background, 7);
        using (var frame = new Pen(Color.FromArgb(65, ink)))
        {
            g.DrawRectangle(frame, 20, 20, this.Width - 40, 112);
            g.DrawRectangle(frame, 24, 24, this.Width - 48, 104);
        }
        using var headline = new Font("Georgia", 16, FontStyle.Regular);
        PaintKit.Text(g, this.item.title, headline, ink, new Rectangle(30, 36, this.Width - 60, 45), ContentAlignment.MiddleCenter);
        using var label = new Font("Segoe UI", 7.5f);
        // A null theme is labelled IVORY to match the default cover, while an unrecognised name is
        // shown uppercased on that same default cover.
        PaintKit.Text(g, (this.item.theme ?? "ivory").ToUpperInvariant() + " COLLECTION", label, ink, new Rectangle(25, 86, this.Width - 50, 20), ContentAlignment.MiddleCenter);
        using var badge = new Font("Segoe UI", 8, FontStyle.Bold);

        // Selection is marked twice: a gold badge at the cover's bottom-left here and a rounded
        // outline around the whole tile at the end of painting.
        if (this.selected)
        {
            PaintKit.Fill(g, new RectangleF(18, 114, 84, 20), Ui.Gold, 4);
            PaintKit.Text(g, "SELECTED", badge, Ui.Dark, new Rectangle(26, 114, 73, 20), ContentAlignment.MiddleLeft);
        }
        PaintKit.Text(g, this.item.layout == "strip" ? "PHOTO STRIP" : "4 × 6 PRINT", badge, Ui.Muted, new Rectangle(17, 213, this.Width - 34, 23), ContentAlignment.MiddleLeft);
        using var name = new Font("Segoe UI", 12, FontStyle.Bold);
        PaintKit.Text(g, this.item.title, name, Ui.Ink, new Rectangle(16, 155, this.Width - 65, 28), ContentAlignment.MiddleLeft);
        var date = DateTime.TryParse(this.item.date, out var parsed) ? parsed.ToString("MMM d, yyyy") : this.item.date;
        using var meta = new Font("Segoe UI", 8.5f);
        PaintKit.Text(g, date + "  ·  " + this.captures + " captures", meta, Ui.Muted, new Rectangle(17, 187, this.Width - 34, 23), ContentAlignment.MiddleLeft);
        if (this.selected)
        {
            PaintKit.Stroke(g, new RectangleF(0.5f, 0.5f, this.Width - 1, this.Height - 1), Color.FromArgb(128, 105, 38), 12, 1);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The two action buttons share a font that this tile made; controls do not dispose the
        // font they are given.
        if (disposing) { this.start.Font.Dispose(); }
        base.Dispose(disposing);
    }
}
