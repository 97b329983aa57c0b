/*
 * A WinForms control for the Photoman workspace: a left card holds the folder, start, stop and
 * import options, and a right area shows the latest photo above a status footer and print/review
 * actions. The host wires behaviour through the public delegate fields; each button invokes its
 * delegate only when one is assigned. The host then pushes state back through RefreshState, which
 * enables or disables controls and replaces the preview image only when the latest capture
 * changes.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using FlashCap;

namespace TalvoVex.Native
{
    /// <summary>
    /// Holds no receive logic of its own; the host supplies it through the delegates and feeds back
    /// status through RefreshState.
    /// </summary>
    internal sealed class PhotomanView : UserControl
    {
        /// <summary>
        /// Read by the host when starting, so the checkbox state at start time decides whether
        /// photos already in the folder are imported.
        /// </summary>
        internal bool IncludeExisting { get { return existing.Checked; } }
        /// <summary>
        /// Left null until the host assigns them; every button lambda checks for null, so an
        /// unwired button click does nothing.
        /// </summary>
        internal Action Choose, Stop, Chroma, Review, Gallery, Print;
        internal Action<bool> LayoutChanged;
        /// <summary>
        /// Returns a Task so the start button can await the host's start work; an unset handler
        /// falls back to an already completed task.
        /// </summary>
        internal Func<Task> Start;
        private readonly Label folder = Ui.Label("", 9, false),
                               state = Ui.Label("", 9, false), count = Ui.Label("", 10, true);
        private readonly CheckBox existing = new CheckBox { Text = "Include existing photos", AutoSize = false, Width = 222, Height = 30, Font = new Font("Segoe UI", 9), ForeColor = Ui.Muted };
        private readonly CheckBox layout = new CheckBox { Text = "Use event print layout", AutoSize = false, Width = 222, Height = 30, Font = new Font("Segoe UI", 9), ForeColor = Ui.Muted };
        private readonly PictureBox picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ui.Stage, AccessibleName = "Latest Photoman photo" };
        private readonly StudioButton start, stop, choose, review, print;
        /// <summary>
        /// Id of the capture now shown, compared in RefreshState so the image file is loaded once
        /// per new capture rather than on every refresh.
        /// </summary>
        private string latestId;
        /// <summary>
        /// Copies of the last watching and starting flags, read by the start button's lambda.
        /// </summary>
        private bool receiving, checking;
        /// <summary>
        /// The useLayout argument only seeds the layout checkbox; later changes reach the host
        /// through LayoutChanged.
        /// </summary>
        internal PhotomanView(bool useLayout)
        {
            Dock = DockStyle.Fill; Padding = new Padding(26, 20, 26, 0); BackColor = Ui.Background;
            var top = new WorkspaceHeader("Photoman", "Receive photos from your roaming photographer, then review and print.", new Control[0]) { Dock = DockStyle.Top };
            var left = new Panel { Dock = DockStyle.Left, Width = 278, Padding = new Padding(0, 0, 16, 0) };
            var receive = new StudioCard { Dock = DockStyle.Fill, Padding = Padding.Empty };
            var controls = Ui.Column(); controls.Padding = new Padding(16); controls.BackColor = Ui.Panel;
            receive.Controls.Add(controls); left.Controls.Add(receive);
            controls.Controls.Add(Ui.Label("Receive photos", 14, true));
            controls.Controls.Add(Ui.Label("Camera / Wi-Fi transfer folder", 9, false));
            choose = (StudioButton)Ui.Button("1. Choose folder", () => { if (Choose != null) Choose(); }, false);
            controls.Controls.Add(choose);
            folder.Tag = "stretch"; folder.AutoSize = false; folder.AutoEllipsis = true; folder.Height = 42;
            folder.AccessibleName = "Camera transfer folder"; controls.Controls.Add(folder);
            // The last lambda reads the receiving and checking flags that RefreshState keeps
            // current.
            start = (StudioButton)Ui.AsyncButton("2. Start receiving", () => Start != null ? Start() : Task.FromResult(0), true, () => !receiving && !checking);
            controls.Controls.Add(start);
            stop = (StudioButton)Ui.Button("Stop receiving", () => { if (Stop != null) Stop(); }, false);
            controls.Controls.Add(stop);
            controls.Controls.Add(Ui.Label("Import options", 9, true));
            controls.Controls.Add(existing);
            // Set Checked before attaching the handler so the initial value does not raise
            // LayoutChanged.
            layout.Checked = useLayout; layout.CheckedChanged += (s, e) => { if (LayoutChanged != null) LayoutChanged(layout.Checked); };
            controls.Controls.Add(layout);
            controls.Controls.Add(Ui.Button("Chroma key", () => { if (Chroma != null) Chroma(); }, false));
            // Gives every button in the column the same 222 by 40 size and the "stretch" tag used
            // by the other stretched controls.
            foreach (Control c in controls.Controls)
                if (c is Button) { c.AutoSize = false; c.Height = 40; c.Width = 222; c.Tag = "stretch"; }
            var rightHost = new Panel { Dock = DockStyle.Fill };
            var preview = new StudioCard { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Ui.Stage };
            preview.Controls.Add(picture);
            picture.Paint += (s, e) => {
                // Placeholder drawing only while no photo is loaded; once an image is set the
                // PictureBox paints it unaided.
                if (picture.Image != null) return;
                // Placeholder elements are placed relative to the vertical centre: icon 74 px
                // above it, title just above, hint 30 px below.
                int y = picture.Height / 2;
                PaintKit.Icon(e.Graphics, "gallery", new RectangleF(picture.Width / 2 - 20, y - 74, 40, 40), Ui.Dim);
                using (Font title = new Font("Segoe UI", 17, FontStyle.Bold)) using (Font sub = new Font("Segoe UI", 9)) {
                    PaintKit.Text(e.Graphics, "Waiting for a photo", title, Ui.Ink, new Rectangle(10, y - 13, picture.Width - 20, 36), ContentAlignment.MiddleCenter);
                    PaintKit.Text(e.Graphics, "Choose a folder and start receiving.", sub, Ui.Muted, new Rectangle(10, y + 30, picture.Width - 20, 28), ContentAlignment.MiddleCenter);
                }
            };
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 72, Padding = new Padding(0, 8, 0, 0) };
            count.AutoSize = false; count.Dock = DockStyle.Top; count.Height = 24;
            state.AutoSize = false; state.AutoEllipsis = true; state.Dock = DockStyle.Fill;
            footer.Controls.Add(state); footer.Controls.Add(count);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, WrapContents = false, Padding = new Padding(0, 9, 0, 0), BackColor = Ui.Background };
            print = (StudioButton)Ui.Button("Print latest", () => { if (Print != null) Print(); }, true); print.IconName = "print";
            review = (StudioButton)Ui.Button("Review latest", () => { if (Review != null) Review(); }, false);
            actions.Controls.Add(print); actions.Controls.Add(review); actions.Controls.Add(Ui.Button("Gallery", () => { if (Gallery != null) Gallery(); }, false));
            rightHost.Controls.Add(preview); rightHost.Controls.Add(footer); rightHost.Controls.Add(actions);
            Controls.Add(rightHost); Controls.Add(left); Controls.Add(top);
        }
        /// <summary>
        /// Called by the host after each state change; watching and starting together decide which
        /// controls are usable.
        /// </summary>
        internal void RefreshState(bool watching, bool starting, string path, string message,
                                   int imported, int skipped, CaptureRecord latest, NativeStore store)
        {
            receiving = watching; checking = starting;
            folder.Text = string.IsNullOrEmpty(path) ? "No folder selected" : path;
            state.Text = message;
            count.Text = (watching ? "Receiving  ·  " : "Stopped  ·  ") + imported + " imported  ·  " + skipped + " skipped";
            count.ForeColor = watching ? Ui.Success : Ui.Muted;
            // While starting or receiving, only stop stays usable, so folder and import options
            // cannot change mid-session.
            start.Enabled = !watching && !starting; stop.Enabled = watching || starting;
            stop.Visible = watching || starting; choose.Enabled = !watching && !starting;
            existing.Enabled = layout.Enabled = !watching && !starting;
            review.Enabled = print.Enabled = latest != null;
            string id = latest == null ? null : latest.id;
            // Compares ids, not objects, so a new record for the same capture keeps the current
            // image; null to null also skips the reload.
            if (id != latestId)
            {
                latestId = id;
                // The old image is disposed only after the new one is assigned, so the PictureBox
                // never holds a disposed image.
                Image old = picture.Image;
                picture.Image = latest == null ? null : Composer.Load(store.Resolve(latest.file));
                if (old != null) old.Dispose();
                picture.Invalidate();
            }
        }
        protected override void Dispose(bool disposing)
        {
            // The displayed image is owned by this control, so it is released here and the
            // reference cleared before base disposal.
            if (disposing && picture.Image != null) { picture.Image.Dispose(); picture.Image = null; }
            base.Dispose(disposing);
        }
    }
}
