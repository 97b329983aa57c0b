/*
 * Provides the dark-themed WinForms front end for chroma-key setup and camera preview.
 * ChromaDialog edits a copy of ChromaSettings. Every 160 ms it takes a frame, either a copy of a
 * loaded sample photo or one from the live callback, runs it through ChromaProcessor and shows the
 * result. Ui is a static factory for styled controls, and it routes errors either to a StudioForm
 * or to a message box. PreviewSurface paints a letterboxed, optionally mirrored frame with overlay
 * text, corner brackets and a status badge. Each holder of a Bitmap disposes the image it
 * replaces, so images passed in become owned by the receiver.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TalvoVex.Native
{
    internal sealed class ChromaDialog : Form
    {
        /// <summary>
        /// Working copy of the settings that the controls write into. Callers read it after the
        /// dialog closes.
        /// </summary>
        internal ChromaSettings Value;
        private readonly NativeStore store;
        private readonly Func<Bitmap> live;
        private Bitmap sample;
        private readonly ChromaProcessor processor = new ChromaProcessor();
        private readonly Timer timer = new Timer { Interval = 160 }; private readonly PictureBox picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Ui.Stage }; private readonly Label hint = Ui.Label("Enable the booth camera, or open a sample photo to preview.", 9);
        internal ChromaDialog(ChromaSettings settings, NativeStore store, Func<Bitmap> live)
        {
            // The JSON serialize/deserialize round trip builds a separate ChromaSettings object,
            // so the controls never write into the instance passed in. A null argument starts from
            // default settings.
            this.store = store; this.live = live; Value = NativeStore.Json().Deserialize<ChromaSettings>(NativeStore.Json().Serialize(settings ?? new ChromaSettings())); Ui.Style(this, "Chroma key - TalvoVex", 1050, 740); MinimumSize = new Size(900, 680);
            var controls = new Panel { Dock = DockStyle.Right, Width = 330 };
            var panel = Ui.Column(); panel.Padding = new Padding(20); controls.Controls.Add(panel);
            panel.Controls.Add(Ui.Label("Chroma key", 23, true));
            panel.Controls.Add(Ui.Label("Use a plain, evenly lit green or blue screen behind your guests.", 10));
            var enabled = new CheckBox { Text = "Replace screen background", AutoSize = true, Checked = Value.enabled, ForeColor = Ui.Muted }; enabled.CheckedChanged += (s, e) => Value.enabled = enabled.Checked; panel.Controls.Add(enabled);
            // Only the exact strings "#00ff00" and "#0000ff" map to the green and blue entries;
            // any other key color selects the custom entry. The index is set before the change
            // handler is attached, so opening the dialog does not pop up the color picker.
            var colors = Ui.Choices("Green screen", "Blue screen", "Custom screen color"); colors.Width = 270; colors.SelectedIndex = Value.keyColor == "#00ff00" ? 0 : Value.keyColor == "#0000ff" ? 1 : 2;
            // Choosing the custom entry opens the picker. If the picker is cancelled, keyColor
            // keeps its old value even though the custom entry stays selected. Any selection turns
            // replacement on.
            colors.SelectedIndexChanged += (s, e) => { if (colors.SelectedIndex == 2) PickColor(Value.keyColor, c => Value.keyColor = c); else Value.keyColor = colors.SelectedIndex == 0 ? "#00ff00" : "#0000ff"; enabled.Checked = true; }; panel.Controls.Add(colors);
            var key = Ui.Label("Screen: " + Value.keyColor, 9); panel.Controls.Add(key);
            // The tolerance slider runs from 5 to 160. Slider clamps the stored value into that
            // range for display.
            Slider(panel, "Tolerance", 5, 160, Value.tolerance, v => Value.tolerance = v);
            var advanced = new CheckBox { Text = "Fine-tune edges", AutoSize = true, ForeColor = Ui.Muted }; panel.Controls.Add(advanced);
            // The soft-edge and spill sliders sit in their own column, which is hidden until
            // "Fine-tune edges" is checked.
            var edges = Ui.Column(); edges.Dock = DockStyle.None; edges.AutoSize = true; edges.AutoSizeMode = AutoSizeMode.GrowAndShrink; edges.Padding = Padding.Empty; edges.Visible = false;
            Slider(edges, "Soft edges", 1, 100, Value.softness, v => Value.softness = v); Slider(edges, "Spill removal", 0, 100, Value.spill, v => Value.spill = v); panel.Controls.Add(edges);
            advanced.CheckedChanged += (s, e) => edges.Visible = advanced.Checked;
            // The chosen file goes through store.ImportTemplate, and the string it returns is
            // stored as backgroundFile. If the import fails, the error is shown and the previous
            // background is kept.
            panel.Controls.Add(Ui.Button("Choose background image", () => { using (var d = new OpenFileDialog { Filter = "Background image|*.jpg;*.jpeg;*.png" }) if (d.ShowDialog(this) == DialogResult.OK) try { Value.backgroundFile = store.ImportTemplate(d.FileName); enabled.Checked = true; } catch (Exception error) { Ui.Error(this, error); } }));
            var backdrop = Ui.Label("", 9); panel.Controls.Add(backdrop);
            // Clearing backgroundFile makes the solid color take effect, and refresh then labels
            // the backdrop as a solid color.
            panel.Controls.Add(Ui.Button("Solid background color", () => PickColor(Value.backgroundColor, c => { Value.backgroundColor = c; Value.backgroundFile = ""; enabled.Checked = true; })));
            // The new image is loaded, limited by the 960 argument, before the old sample is
            // disposed. A failed load therefore leaves the previous sample in place.
            panel.Controls.Add(Ui.Button("Preview a photo", () => { using (var d = new OpenFileDialog { Filter = "Photo|*.jpg;*.jpeg;*.png" }) if (d.ShowDialog(this) == DialogResult.OK) try { var image = PhotoImages.Load(PhotomanInbox.Read(d.FileName), 960); if (sample != null) sample.Dispose(); sample = image; } catch (Exception error) { Ui.Error(this, error); } }, false));
            // With sample null, refresh falls back to frames from the live callback.
            panel.Controls.Add(Ui.Button("Use live camera preview", () => { if (sample != null) { sample.Dispose(); sample = null; } }, false));
            // Setting DialogResult on a modal form closes it with that result.
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 76, Padding = new Padding(20) }; var ok = Ui.Button("Save chroma key", () => DialogResult = DialogResult.OK, true); ok.Dock = DockStyle.Right; footer.Controls.Add(ok); var cancel = Ui.Button("Cancel", () => DialogResult = DialogResult.Cancel); cancel.Dock = DockStyle.Left; footer.Controls.Add(cancel);
            // WinForms docks controls in reverse order of addition. The hint (top), footer
            // (bottom) and control column (right) claim their edges first, and the Fill picture
            // takes the space that remains.
            Controls.Add(picture); Controls.Add(controls); Controls.Add(footer); hint.Dock = DockStyle.Top; hint.Height = 52; hint.AutoSize = false; hint.Padding = new Padding(18); Controls.Add(hint);
            // Runs on every timer tick and once when the dialog is first shown. It refreshes the
            // labels first, so they stay current even when no frame is available.
            Action refresh = () =>
            {
                key.Text = "Screen: " + Value.keyColor;
                backdrop.Text = string.IsNullOrEmpty(Value.backgroundFile) ? "Solid color: " + Value.backgroundColor : "Background image selected";
                try
                {
                    // The sample is copied with new Bitmap(sample) because the using block
                    // disposes the frame, and the sample must survive for later ticks. The live
                    // callback's bitmap is disposed here as well. The new preview is assigned
                    // before the old image is disposed, so the PictureBox never holds a disposed
                    // image.
                    using (var frame = sample == null ? (live == null ? null : live()) : new Bitmap(sample)) { if (frame == null) return; var preview = processor.Apply(frame, Value, store, 640); Image old = picture.Image; picture.Image = preview; if (old != null) old.Dispose(); hint.Text = Value.enabled ? "Preview - saved photos use these settings for this event." : "Chroma key is off. Enable background replacement to see the result."; }
                }
                catch (Exception error) { hint.Text = error.Message; }
            };
            // The timer starts only once the dialog is shown, so no tick runs against an unshown
            // form.
            timer.Tick += (s, e) => refresh(); Shown += (s, e) => { refresh(); timer.Start(); };
        }
        /// <summary>
        /// The current color string is converted with Composer.ColorOf, with Lime given as the
        /// fallback, to seed the picker. apply receives the HTML form of the chosen color and is
        /// called only when the user confirms with OK.
        /// </summary>
        private void PickColor(string original, Action<string> apply) { using (var dialog = new ColorDialog { Color = Composer.ColorOf(original, Color.Lime), FullOpen = true }) if (dialog.ShowDialog(this) == DialogResult.OK) apply(ColorTranslator.ToHtml(dialog.Color)); }
        /// <summary>
        /// Builds a captioned TrackBar. For example, a stored tolerance of 200 displays as 160, and
        /// 3.7 displays as 3. changed fires only when the slider moves, because the handler is
        /// attached after Value is set, so a clamped starting value is not written back.
        /// </summary>
        private static void Slider(FlowLayoutPanel col, string name, int min, int max, double value, Action<int> changed)
        {
            var title = Ui.Label(name + ": " + (int)value, 9); col.Controls.Add(title);
            var slider = new TrackBar { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, (int)value)), TickStyle = TickStyle.None, Width = 270, Height = 32, AutoSize = false, AccessibleName = name };
            slider.ValueChanged += (s, e) => { title.Text = name + ": " + slider.Value; changed(slider.Value); }; col.Controls.Add(slider);
        }
        /// <summary>
        /// The timer is disposed first so no further refresh touches the disposed sample or
        /// picture. The picture's image is released and cleared because the dialog created it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { timer.Dispose(); processor.Dispose(); if (sample != null) sample.Dispose(); if (picture.Image != null) { picture.Image.Dispose(); picture.Image = null; } } base.Dispose(disposing); }
    }
    /// <summary>
    /// Shared palette and factory methods that give every form and control the same dark styling.
    /// </summary>
    internal static class Ui
    {
        // Dark mode
        internal static readonly Color Background = Color.FromArgb(22, 24, 28);
        internal static readonly Color Panel = Color.FromArgb(31, 34, 40);
        internal static readonly Color FieldColor = Color.FromArgb(39, 43, 50);
        internal static readonly Color Hover = Color.FromArgb(48, 53, 62);
        internal static readonly Color Sidebar = Color.FromArgb(16, 18, 22);
        internal static readonly Color Border = Color.FromArgb(57, 63, 73);
        internal static readonly Color Stage = Color.FromArgb(12, 14, 18);
        internal static readonly Color Ink = Color.FromArgb(244, 246, 249);
        internal static readonly Color Muted = Color.FromArgb(183, 192, 205);
        internal static readonly Color Dim = Color.FromArgb(140, 151, 168);
        /// <summary>
        /// Gold is the accent color, used for eyebrow labels and for the live-preview badge and
        /// camera icon.
        /// </summary>
        internal static readonly Color Gold = Color.FromArgb(255, 211, 61);
        internal static readonly Color GoldHover = Color.FromArgb(255, 224, 112);
        internal static readonly Color GoldSurface = Color.FromArgb(58, 50, 26);
        internal static readonly Color Dark = Color.FromArgb(35, 29, 12);
        internal static readonly Color Success = Color.FromArgb(128, 211, 170);

        internal static Button Button(string text, Action action, bool primary = false)
        {
            // Exceptions from the click action are caught and reported against the button's form
            // through Error, so a failing handler never escapes into the message loop.
            var b = new StudioButton { Text = text, Primary = primary, AutoSize = true, MinimumSize = Size.Empty, Height = 42, Padding = new Padding(14, 5, 14, 5), Margin = new Padding(0, 0, 8, 8), AccessibleName = text }; b.Click += (s, e) => { try { action(); } catch (Exception error) { Error(b.FindForm(), error); } }; return b;
        }
        internal static Button AsyncButton(string text, Func<System.Threading.Tasks.Task> action, bool primary = false, Func<bool> enabledAfter = null)
        {
            // button is declared before the lambda is built so the lambda can capture it. The
            // button stays disabled while the task runs, which blocks repeat clicks. Afterward it
            // is re-enabled, or enabledAfter decides, unless the form disposed it during the
            // await.
            Button button = null; button = Button(text, async () => { button.Enabled = false; try { await action(); } catch (Exception error) { Error(button.FindForm(), error); } finally { if (!button.IsDisposed) button.Enabled = enabledAfter == null || enabledAfter(); } }, primary); return button;
        }
        /// <summary>
        /// Large or bold text uses Ink, and everything else uses Muted. UseMnemonic is off so an
        /// ampersand shows as written. The 850-pixel maximum width with zero height makes
        /// auto-sized labels wrap rather than grow wider.
        /// </summary>
        internal static Label Label(string text, int size = 11, bool bold = false) { return new Label { Text = text, UseMnemonic = false, AutoSize = true, BackColor = Color.Transparent, ForeColor = size >= 16 || bold ? Ink : Muted, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), Margin = new Padding(0, 2, 0, 10), MaximumSize = new Size(850, 0) }; }
        internal static Label Eyebrow(string text)
        {
            var label = Label(text.ToUpperInvariant(), 8, true); label.ForeColor = Gold; label.Margin = new Padding(0, 0, 0, 8); return label;
        }
        internal static TextBox Text(string value) { return new TextBox { Text = value, Width = 300, BorderStyle = BorderStyle.FixedSingle, BackColor = FieldColor, ForeColor = Ink, Font = new Font("Segoe UI", 11), Margin = new Padding(0, 0, 0, 16) }; }
        internal static ComboBox Choices(params string[] choices)
        {
            // Selects the first item when there is one, so callers can read SelectedIndex without
            // handling -1.
            var combo = new StudioCombo { Width = 300, Margin = new Padding(0, 0, 0, 16) }; combo.Items.AddRange(choices); if (combo.Items.Count > 0) combo.SelectedIndex = 0; return combo;
        }
        internal static FlowLayoutPanel Column()
        {
            return new StudioColumn();
        }
        internal static void InputVisible(Control input, bool visible)
        {
            // When the input sits inside an InputSlot wrapper, the wrapper is hidden as well, so
            // its label and spacing disappear with the input.
            if (input.Parent is InputSlot slot) slot.Visible = visible; input.Visible = visible;
        }
        internal static FlowLayoutPanel Row() { return new FlowLayoutPanel { AutoSize = true, WrapContents = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 10), MaximumSize = new Size(1000, 0), BackColor = Color.Transparent }; }
        internal static NumericUpDown Number(decimal value, decimal min, decimal max, int decimals = 0)
        {
            // The value is clamped because NumericUpDown throws when Value lies outside Minimum
            // and Maximum. The initializer sets those two before Value. Fields with decimals step
            // by 0.5, and whole-number fields step by 1.
            return new NumericUpDown { Width = 118, Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = decimals > 0 ? 0.5m : 1, Value = Math.Min(max, Math.Max(min, value)), BackColor = FieldColor, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 11), Margin = new Padding(0, 0, 10, 12) };
        }
        internal static void Field(FlowLayoutPanel panel, string label, Control input)
        { var text = Label(label, 9, true); text.ForeColor = Muted; text.Margin = new Padding(0, 3, 0, 9); panel.Controls.Add(text); panel.Controls.Add(input); }
        internal static void Error(IWin32Window owner, Exception error)
        {
            // A StudioForm owner handles the error itself. Any other owner, including null, gets a
            // plain message box with the exception text.
            var studio = owner as StudioForm; if (studio != null) studio.ReportError(error); else MessageBox.Show(owner, error.Message, "TalvoVex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        internal static void Clear(Control panel)
        {
            // The controls are copied to an array before removal, because removing them while
            // enumerating the live collection would change it underneath the loop.
            foreach (Control control in panel.Controls.Cast<Control>().ToArray()) { panel.Controls.Remove(control); control.Dispose(); }
        }
        /// <summary>
        /// The minimum size is capped at 700×540 but never exceeds the requested size. A 1050×740
        /// form gets 700×540, which ChromaDialog then raises to 900×680.
        /// </summary>
        internal static void Style(Form form, string title, int width, int height) { form.Text = title; form.Font = new Font("Segoe UI", 10); form.ForeColor = Ink; form.BackColor = Background; form.StartPosition = FormStartPosition.CenterParent; form.Size = new Size(width, height); form.MinimumSize = new Size(Math.Min(700, width), Math.Min(540, height)); form.AutoScaleMode = AutoScaleMode.Dpi; NativeChrome.DarkTitle(form); }
        /// <summary>
        /// Shell execution lets a path or URL open in its registered default application rather
        /// than being run as a program.
        /// </summary>
        internal static void Open(string fileOrUrl) { Process.Start(new ProcessStartInfo(fileOrUrl) { UseShellExecute = true }); }
        internal static Image Logo()
        {
            // Returns null when the resource is missing. The decoded image is copied into a new
            // Bitmap while the stream is still open, because GDI+ reads from a stream for the whole
            // life of an image made from it.
            using (var stream = typeof(Ui).Assembly.GetManifestResourceStream("TalvoVex.logo.png")) { if (stream == null) return null; using (var image = Image.FromStream(stream)) return new Bitmap(image); }
        }
    }
    /// <summary>
    /// Shows the latest frame given to SetFrame. Status text is painted over the frame or, when no
    /// frame is set, over an empty stage.
    /// </summary>
    internal sealed class PreviewSurface : Control
    {
        private Bitmap image;
        internal string Overlay, SmallText; internal bool Mirror;
        internal PreviewSurface() { DoubleBuffered = true; BackColor = Ui.Stage; Dock = DockStyle.Fill; TabStop = true; AccessibleName = "Camera preview"; Overlay = "Enable your camera to start"; SmallText = "Your photos stay on this Windows device."; Click += (s, e) => Focus(); }
        /// <summary>
        /// Takes ownership of frame and disposes the previous one only after the swap, so painting
        /// never sees a disposed bitmap.
        /// </summary>
        internal void SetFrame(Bitmap frame) { var old = image; image = frame; if (old != null) old.Dispose(); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics; g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            if (image != null)
            {
                // Scale to fit while keeping the aspect ratio. A 1280×720 frame in a 640×480
                // control gives min(0.5, 0.667) = 0.5, so it is drawn at 640×360 with 60-pixel
                // bands above and below.
                var scale = Math.Min(Width / (double)image.Width, Height / (double)image.Height);
                var bounds = new RectangleF((float)(Width - image.Width * scale) / 2, (float)(Height - image.Height * scale) / 2, (float)(image.Width * scale), (float)(image.Height * scale));
                // The flip mirrors around the control's vertical center, and the bounds are
                // centered horizontally, so the image stays in place. Restoring the saved state
                // keeps the overlays below from being mirrored.
                var old = g.Save(); if (Mirror) { g.TranslateTransform(Width, 0); g.ScaleTransform(-1, 1); } g.DrawImage(image, bounds); g.Restore(old);
            }
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            if (!string.IsNullOrEmpty(Overlay))
            {
                // A translucent black layer dims the frame so the overlay text stays readable on
                // top of it.
                if (image != null) using (var dim = new SolidBrush(Color.FromArgb(130, 0, 0, 0))) g.FillRectangle(dim, ClientRectangle);
                // Text longer than two characters with no frame gets the icon-and-title layout.
                // Text of one or two characters is drawn at 88 pt, and longer text over a frame at
                // 21 pt.
                if (Overlay.Length > 2 && image == null)
                {
                    var compact = Height < 320; var ultraCompact = Height < 220; var iconSize = compact ? 42 : 64;
                    // At a height of 480, the icon is 64 pixels and iconTop = (480 − 112 − 46) / 2
                    // = 161. At 300 the layout is compact, so the icon is 42 pixels and iconTop =
                    // 82. The value never goes below 54.
                    var iconTop = Math.Max(54, (Height - (iconSize + 48) - 46) / 2); // center icon+title as one group
                    if (!ultraCompact) { PaintKit.Fill(g, new RectangleF(Width / 2 - iconSize / 2, iconTop, iconSize, iconSize), Ui.Panel, 12); PaintKit.Icon(g, "camera", new RectangleF(Width / 2 - 15, iconTop + (iconSize - 30) / 2, 30, 30), Ui.Gold); }
                    // At a height of 200 there is no icon, and the title sits at max(52, 55) = 55.
                    var titleY = ultraCompact ? Math.Max(52, (Height - 90) / 2) : iconTop + iconSize + 12; // ultra-compact: title centered solo
                    using (var f = new Font("Segoe UI", compact ? 16 : 20, FontStyle.Bold)) PaintKit.Text(g, Overlay, f, Ui.Ink, new Rectangle(16, titleY, Math.Max(1, Width - 32), 34), ContentAlignment.MiddleCenter);
                }
                else using (var f = new Font("Segoe UI", Overlay.Length <= 2 ? 88 : 21, FontStyle.Bold))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) g.DrawString(Overlay, f, Brushes.White, new RectangleF(20, 20, Math.Max(1, Width - 40), Math.Max(1, Height - 40)), format);
            }
            // The status badge is always drawn in the top-left corner. It reads CAMERA PREVIEW
            // when there is no frame and LIVE PREVIEW in gold when there is one.
            PaintKit.Fill(g, new RectangleF(18, 18, 132, 29), Ui.Panel, 6);
            using (var f = new Font("Segoe UI", 8, FontStyle.Bold)) PaintKit.Text(g, image == null ? "CAMERA PREVIEW" : "LIVE PREVIEW", f, image == null ? Ui.Muted : Ui.Gold, new Rectangle(29, 19, 115, 27), ContentAlignment.MiddleLeft);
            // Draws four faint L-shaped corner brackets, each 18 pixels long and inset 25 pixels
            // from its corner.
            using (var p = new Pen(Color.FromArgb(45, Ui.Muted), 1.5f)) { int m = 25, len = 18; g.DrawLines(p, new[] { new Point(m, m + len), new Point(m, m), new Point(m + len, m) }); g.DrawLines(p, new[] { new Point(Width - m - len, m), new Point(Width - m, m), new Point(Width - m, m + len) }); g.DrawLines(p, new[] { new Point(m, Height - m - len), new Point(m, Height - m), new Point(m + len, Height - m) }); g.DrawLines(p, new[] { new Point(Width - m - len, Height - m), new Point(Width - m, Height - m), new Point(Width - m, Height - m - len) }); }
            // The footer line sits 57 pixels above the bottom edge. Setting SmallText to null or
            // empty hides it.
            if (!string.IsNullOrEmpty(SmallText)) using (var f = new Font("Segoe UI", 9)) PaintKit.Text(g, SmallText, f, Ui.Muted, new Rectangle(20, Height - 57, Math.Max(1, Width - 40), 32), ContentAlignment.MiddleCenter);
        }
        /// <summary>
        /// Releases the frame the control owns, which came from the last SetFrame call.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && image != null) { image.Dispose(); image = null; } base.Dispose(disposing); }
    }
}
