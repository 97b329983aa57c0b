/*
 * Shows one capture as a focusable card that calls the open action on click, Enter or Space. When
 * the handle is first created for a non-video item, LoadThumbnail decodes the file on the thread
 * pool into a 480×340 bitmap that OnPaint draws into a rounded frame. A static two-slot semaphore
 * limits decoding across all tiles, and Dispose cancels pending loads and frees the bitmap.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalvoVex.Native {
    internal sealed class MediaTile : StudioCard {
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly Action open;
        private readonly string file;
        private readonly CaptureRecord item;
        private bool hover, thumbnailStarted, unavailable, released;
        /// <summary>
        /// Starts as a completed task, so awaiting it is safe for video tiles and for tiles whose
        /// handle was never created.
        /// </summary>
        internal Task ThumbnailOperation = Task.FromResult(0);
        /// <summary>
        /// Static, so at most two thumbnails decode at once across every tile.
        /// </summary>
        private static readonly SemaphoreSlim loaders = new SemaphoreSlim(2);
        private Bitmap thumbnail;
        internal MediaTile(CaptureRecord item, string file, Action open) {
            this.item = item; this.open = open; Height = 255; Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleName = item.type + " captured " + Clock.Date(item.createdAt).ToString("f");
            AccessibleRole = AccessibleRole.PushButton;
            this.file = file;
            MouseEnter += (s, e) => { hover = true; Invalidate(); };
            MouseLeave += (s, e) => { hover = false; Invalidate(); };
        }
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // thumbnailStarted keeps a re-created handle from starting a second load.
            if (!thumbnailStarted && item.type != "video") { thumbnailStarted = true; ThumbnailOperation = LoadThumbnail(); }
        }
        private async Task LoadThumbnail() {
            Func<Bitmap> create = null;
            Bitmap produced = null;
            CancellationToken token = lifetime.Token;
            try {
                // The wait sits outside the try whose finally releases, so a wait cancelled by
                // Dispose never releases a slot it did not take.
                await loaders.WaitAsync(token);
                try {
                    create = () => {
                        token.ThrowIfCancellationRequested();
                        using (FileStream stream = File.OpenRead(file))
                        using (Image source = Image.FromStream(stream)) {
                            Bitmap resized = new Bitmap(480, 340);
                            // If scaling fails, the new bitmap is disposed before the error
                            // propagates.
                            try {
                                using (Graphics g = Graphics.FromImage(resized)) {
                                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                    Composer.Fit(g, source, new RectangleF(0, 0, 480, 340), null);
                                }
                                return resized;
                            } catch { resized.Dispose(); throw; }
                        }
                    };
                    produced = await Task.Run(create);
                } finally { loaders.Release(); }
                // A tile disposed or cancelled during decoding keeps nothing; the outer finally
                // disposes the unused bitmap.
                if (IsDisposed || Disposing || token.IsCancellationRequested) return;
                // Clearing produced hands ownership to the field, so the finally does not dispose
                // the bitmap now being shown.
                thumbnail = produced; produced = null; Invalidate();
            } catch (OperationCanceledException) {
            } catch {
                // Any other failure, such as a missing or undecodable file, switches the caption
                // to the unavailable text instead of throwing.
                if (!IsDisposed && !Disposing) { unavailable = true; Invalidate(); }
            } finally { if (produced != null) produced.Dispose(); }
        }
        protected override void OnClick(EventArgs e) { base.OnClick(e); open(); }
        protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { open(); e.Handled = true; } }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            RectangleF mediaFrame = new RectangleF(10, 10, Width - 20, 175);
            // Saving the state lets Restore remove the rounded clip before the badge and text are
            // drawn.
            var state = g.Save();
            using (System.Drawing.Drawing2D.GraphicsPath mask = PaintKit.Round(mediaFrame, 7)) {
                g.SetClip(mask);
                using (SolidBrush fill = new SolidBrush(Ui.Stage)) g.FillRectangle(fill, mediaFrame);
            if (thumbnail != null) Composer.Fit(g, thumbnail, mediaFrame, null);
                else PaintKit.Icon(g, item.type == "video" ? "play" : "gallery", new RectangleF(Width / 2 - 21, 75, 42, 42), Ui.Gold);
            }
            g.Restore(state);
            // Badge width follows the type name length: a 5-letter type gets 65 pixels, an
            // 8-letter one 100.
            PaintKit.Fill(g, new RectangleF(20, 21, item.type.Length > 7 ? 100 : 65, 23), Color.FromArgb(220, 24, 26, 28), 5);
            using (Font small = new Font("Segoe UI", 7.5f, FontStyle.Bold), title = new Font("Segoe UI", 10, FontStyle.Bold), caption = new Font("Segoe UI", 8.5f)) {
                PaintKit.Text(g, item.type.ToUpperInvariant(), small, Ui.Gold, new Rectangle(28, 22, 110, 22), ContentAlignment.MiddleLeft);
                PaintKit.Text(g, Clock.Date(item.createdAt).ToString("MMM d · h:mm tt"), title, Ui.Ink, new Rectangle(20, 194, Width - 52, 28), ContentAlignment.MiddleLeft);
                PaintKit.Text(g, unavailable ? "Photo file unavailable" : "Open memory", caption, Ui.Muted, new Rectangle(20, 223, Width - 40, 20), ContentAlignment.MiddleLeft);
                PaintKit.Icon(g, "arrow", new RectangleF(Width - 38, 207, 17, 17), Ui.Gold);
            }
            if (hover || Focused) PaintKit.Stroke(g, new RectangleF(.5f, .5f, Width - 1, Height - 1), Ui.Gold, 12, 1);
        }
        protected override void Dispose(bool disposing) {
            if (disposing && !released) {
                released = true;
                // Cancelling before the bitmap is disposed stops a pending wait or decode, and the
                // released flag keeps a second Dispose from touching the already disposed token
                // source.
                lifetime.Cancel();
                if (thumbnail != null) { thumbnail.Dispose(); thumbnail = null; }
                lifetime.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
