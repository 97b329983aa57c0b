/*
 * Uploads a capture to a local QR bridge and shows the returned code, imports a browser export,
 * switches the camera connection, and runs a license check that can be cancelled. The camera
 * methods share the busy and cameraTransition flags. DisconnectCamera sets cameraTransition while
 * it runs, and ToggleCamera treats a call during a transition as a request to cancel. After an
 * import, and in CheckLicense, license.Check is followed by UpdateSubscription so the shown
 * subscription matches the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using WinForms = System.Windows.Forms;
using FlashCap;

namespace TalvoVex.Native
{
    internal sealed partial class StudioForm : WinForms.Form {
        private async Task ShareQr(CaptureRecord record) {
            // AVI and MP4 are refused before the consent prompt, so the guest is never asked about
            // a file that cannot be sent.
            if (record.ext == "avi" || record.ext == "mp4") throw new InvalidOperationException("Save this video file to share it. QR sharing supports photos, GIFs and WebM.");
            if (WinForms.MessageBox.Show(this, "Upload this capture through your configured Cloud QR bridge? Continue only with the guest's consent. The link lasts 24 hours.", "Share softcopy", WinForms.MessageBoxButtons.YesNo, WinForms.MessageBoxIcon.Question) != WinForms.DialogResult.Yes) return;
            if (string.IsNullOrEmpty(cloudToken)) throw new InvalidOperationException("Set up QR sharing from Local workspace first.");
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:43188/share");
            // The content type follows the extension; any extension other than gif, webm or png,
            // such as jpg, is sent as image/jpeg.
            request.Method = "POST"; request.ContentType = record.ext == "gif" ? "image/gif" : record.ext == "webm" ? "video/webm" : (record.ext == "png" ? "image/png" : "image/jpeg");
            request.Headers["Authorization"] = "Bearer " + cloudToken; request.Headers["Origin"] = "http://localhost:8000"; request.Headers["X-Event-Id"] = record.eventId; request.Proxy = null; request.Timeout = 20000;
            // HttpWebRequest.Timeout does not apply to the async calls below, so a 20-second token
            // aborts the request instead. The abort surfaces as a WebException.
            using var shareTimeout = new System.Threading.CancellationTokenSource(20000); using var shareAbort = shareTimeout.Token.Register(request.Abort);
            var bytes = File.ReadAllBytes(store.Resolve(record.file));
            using (var stream = await request.GetRequestStreamAsync()) await stream.WriteAsync(bytes, 0, bytes.Length);
            Dictionary<string,object> payload;
            // The bridge must answer with a JSON object holding qrDataUrl and url. If either key
            // is missing, the lookups below throw.
            try { using var response = await request.GetResponseAsync(); using var reader = new StreamReader(response.GetResponseStream()); var serializer = NativeStore.Json(); payload = serializer.Deserialize<Dictionary<string,object>>(await reader.ReadToEndAsync()); }
            catch (WebException error) { if (error.Response != null) error.Response.Dispose(); throw new InvalidOperationException("Cloud QR bridge could not be reached or rejected the request. Check its configuration and token."); }
            // The QR bitmap is disposed when the method returns, after the modal dialog has
            // closed. The copy button puts the guest URL on the clipboard.
            using var dialog = new WinForms.Form(); Ui.Style(dialog, "Scan for your softcopy", 570, 640); var panel = Ui.Column(); dialog.Controls.Add(panel); panel.Controls.Add(Ui.Label("Scan. Save. Keep the memory.", 21, true)); using var qr = DecodePhoto(Convert.ToString(payload["qrDataUrl"])); var pic = new WinForms.PictureBox { Image = qr, Size = new Size(350, 350), SizeMode = WinForms.PictureBoxSizeMode.Zoom }; panel.Controls.Add(pic); panel.Controls.Add(Ui.Label("Scan with your phone, then save the image. Link expires in 24 hours.", 10, false)); var url = Convert.ToString(payload["url"]); panel.Controls.Add(Ui.Button("Copy guest link", () => WinForms.Clipboard.SetText(url))); panel.Controls.Add(Ui.Button("Close", () => dialog.Close())); dialog.ShowDialog(this); }

        private async Task ImportBrowserExport() {
            using (var dialog = new WinForms.OpenFileDialog { Filter = "TalvoVex browser export|*.talvovex.json;*.json" }) {
                if (dialog.ShowDialog(this) != WinForms.DialogResult.OK) return;
                var includeActivation = WinForms.MessageBox.Show(this, "Also import the original browser activation? Choose No to keep this desktop installation's ID and key.", "Import activation", WinForms.MessageBoxButtons.YesNo, WinForms.MessageBoxIcon.Question) == WinForms.DialogResult.Yes;
                // The photo session is stopped before the store is changed, and the event list is
                // refreshed afterwards so it shows the imported captures.
                StopPhotoman(); var imported = store.ImportBrowser(dialog.FileName, includeActivation); RefreshEvents();
                // Importing the activation can change the ID and key, so the license is checked
                // again.
                await license.Check(); UpdateSubscription();
                WinForms.MessageBox.Show(this, "Imported " + imported + " captures. Browser originals have been kept.", "Import complete"); } }

        private async Task ToggleCamera() {
            if (busy) return;
            // A toggle during a connect or disconnect cancels that transition instead of starting
            // another.
            if (cameraTransition) { if (connectionCancellation != null) connectionCancellation.Cancel(); hardware.Cancel(); return; }
            // A camera that is ready or hardware-tested counts as connected.
            if (webcam.IsReady || hardwareTested) await DisconnectCamera(); else await ConnectCamera(); }

        private async Task DisconnectCamera() {
            if (busy || cameraTransition) return;
            cameraTransition = true; RefreshBoothReadiness();
            // The preview is cleared only while it still exists, since the window may be closing.
            try { await webcam.Stop(); hardwareTested = false; if (preview != null && !preview.IsDisposed) preview.SetFrame(null); status.Text = "Camera disconnected."; }
            finally { cameraTransition = false; RefreshBoothReadiness(); } }

        private async Task<bool> CheckLicense(System.Threading.CancellationToken token) {
            var cancelled = new TaskCompletionSource<bool>();
            using (token.Register(() => cancelled.TrySetCanceled())) {
                // The TaskCompletionSource lets the token end the wait even though license.Check
                // takes no token. If the token fires first, the check keeps running in the
                // background.
                var check = license.Check(); await Task.WhenAny(check, cancelled.Task); token.ThrowIfCancellationRequested();
                // Awaiting the finished check returns its result or rethrows its exception. An
                // inactive license sets activationRequested.
                var active = await check; UpdateSubscription(); if (!active) activationRequested = true; return active; } } }
}
