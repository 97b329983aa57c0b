/*
 * Runs the studio window's lifecycle and camera connection: a license check when the form is
 * shown, a guarded close, connecting a webcam or another source, applying camera setup changes,
 * and the capture countdown. The shared flags busy and cameraTransition block overlapping work.
 * ConnectCamera holds cameraTransition and a cancellation source while it runs. VerifyOperation
 * defers the jump to the subscription page through activationRequested until that transition ends.
 * ConfigureCamera saves the dialog's choices, restores the previous state if saving fails, and
 * then reconnects with rebuilt hardware.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using FlashCap;
using System.Web.Script.Serialization;
namespace TalvoVex.Native
{
    internal sealed partial class StudioForm : Form
    {
        async void Shown_(EventArgs e)
        {
            // The form may be disposed while the license check is awaited, so the UI update and
            // the timer start are skipped in that case.
            await license.Check(); if (!IsDisposed) { UpdateSubscription(); licenseTimer.Start(); }
        }
        async void Closing_(FormClosingEventArgs e)
        {
            // closing is set before the final Close() call, so that re-entrant call returns here
            // without cancelling and the window actually closes.
            if (closing) return;
            if (busy || cameraTransition) { e.Cancel = true; if (busy) MessageBox.Show(this, "Cancel the capture and wait for it to finish before closing.", "TalvoVex"); return; }
            // The close is cancelled first because the cleanup below awaits. The form closes later
            // through the Close() call at the end.
            e.Cancel = true;
            if (!CanLeaveEditor()) return;
            closing = true; StopPhotoman(); previewTimer.Stop(); licenseTimer.Stop(); wakeTimer.Stop();
            // An error while stopping the webcam or saving is shown to the user but still lets the
            // window close.
            try { await webcam.Stop(); store.Save(); } catch (Exception ex) { Ui.Error(this, ex); }
            Close();
        }

        async Task RunSafely(Func<Task> operation)
        {
            // Errors are reported only while the form still exists, so a failing operation never
            // shows a dialog on a disposed window.
            try { await operation(); }
            catch (Exception ex) { if (!IsDisposed) Ui.Error(this, ex); }
        }

        async Task ConnectCamera()
        {
            if (busy || cameraTransition) return;
            bool cancelled = false;
            cameraTransition = true;
            // The source lives in a field only for the duration of this attempt. The finally block
            // disposes it and sets it back to null.
            connectionCancellation = new CancellationTokenSource();
            var token = connectionCancellation.Token;
            eventChoice.Enabled = false;
            RefreshBoothReadiness();
            try
            {
                // When the license check fails, the method returns. The finally block still clears
                // the flags, and cancelled stays false, so nothing is disconnected.
                if (!await VerifyOperation(token)) return;
                if (store.State.source == "webcam")
                {
                    var cams = await Task.Run(() => EnumerateCameras());
                    // Uses the device saved in camera setup while it is still present, else prefers a
                    // device whose name contains "webcam" or "camera", ignoring case, and otherwise takes
                    // the first device found. Null only when no device exists.
                    var webcamDevice = cams.FirstOrDefault(IsSavedCamera) ?? cams.FirstOrDefault(d => d.Name.IndexOf("webcam", StringComparison.OrdinalIgnoreCase) >= 0 || d.Name.IndexOf("camera", StringComparison.OrdinalIgnoreCase) >= 0) ?? cams.FirstOrDefault();
                    if (webcamDevice == null) throw new InvalidOperationException("No webcam detected. Connect a camera and allow desktop camera access in Windows Settings.");
                    // Takes the saved format while the device offers it, then the first JPEG mode of at
                    // least 1280x720, then the largest JPEG mode by pixel count, then an RGB24 or BGR24
                    // mode. First throws when none of these exist.
                    var ch = webcamDevice.Characteristics.FirstOrDefault(IsSavedFormat) ?? webcamDevice.Characteristics.FirstOrDefault(c => c.PixelFormat == PixelFormats.JPEG && c.Width >= 1280 && c.Height >= 720) ?? 
                        webcamDevice.Characteristics.Where(c => c.PixelFormat == PixelFormats.JPEG).OrderByDescending(c => c.Width * c.Height).FirstOrDefault() ??
                        webcamDevice.Characteristics.First(c => c.PixelFormat == PixelFormats.RGB24 || c.PixelFormat == PixelFormats.BGR24);
                    // Stores the device identity and format string, then persists them, so they
                    // become the saved camera and format for later connections.
                    await webcam.Start(webcamDevice, ch, token); store.State.cameraId = Convert.ToString(webcamDevice.Identity); store.State.cameraFormat = ch.ToString(); store.Save();
                    if (preview != null) { preview.Overlay = ""; preview.SmallText = webcamDevice.Name + " · " + ch; preview.Invalidate(); }
                    status.Text = "Camera connected. Wait for the live preview, then start a capture.";
                }
                else
                {
                    // With a folder source the user must take the photo in other software; other
                    // sources take the test photo themselves.
                    if (preview != null) { preview.Overlay = store.State.source == "folder" ? "Take a test photo in your camera software now" : "Taking a test photo…"; preview.Invalidate(); }
                    // The test photo; digiCamControl cameras are listed first so the saved camera id is known.
                    var t = await Task.Run(() => { if (store.State.source == "dcc") hardware.Status(); return CaptureHardwarePreview(); });
                    // hardwareTested becomes true only after a sample has actually been captured.
                    var sample = (CameraPhoto)t; hardwareTested = true;
                    // The preview receives its own Bitmap copy, so the decoded image can be
                    // disposed at the end of the using block.
                    using (var img = DecodePhoto(sample.image)) { if (preview != null) { preview.SetFrame(new Bitmap(img)); preview.Overlay = "Camera test passed"; preview.SmallText = "Ready for photo capture"; preview.Invalidate(); } }
                    if (!string.IsNullOrEmpty(sample.warning)) MessageBox.Show(this, sample.warning, "Camera driver");
                }
            }
            catch (OperationCanceledException) { hardwareTested = false; cancelled = true; }
            catch { hardwareTested = false; throw; }
            finally
            {
                // This runs on success, failure and cancellation alike. A subscription request
                // that VerifyOperation deferred during the transition is acted on here, after
                // cameraTransition is cleared.
                connectionCancellation.Dispose(); connectionCancellation = null; cameraTransition = false; eventChoice.Enabled = true; RefreshBoothReadiness();
                if (activationRequested) { activationRequested = false; Navigate("subscription"); }
            }
            // Only cancellation leads to a disconnect. Other exceptions were rethrown and never
            // reach this point.
            if (!cancelled) return;
            await DisconnectCamera();
            status.Text = "Camera connection cancelled.";
        }
        async Task<bool> VerifyOperation(CancellationToken token = default(CancellationToken))
        {
            if (await license.Check()) { UpdateSubscription(); return true; }
            UpdateSubscription();
            // Navigation during a capture or connection is deferred, and the method that finishes
            // that work navigates afterwards.
            if (busy || cameraTransition) activationRequested = true;
            else Navigate("subscription");
            return false;
        }
        async Task ConfigureCamera()
        {
            if (busy || cameraTransition) return;
            CameraSetupDialog dialog;
            using (dialog = new CameraSetupDialog(store.State, new CameraCatalog(hardware), OpenHardwareDriver))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // A JSON round-trip makes a deep copy, so a failed save can restore every previous
                // value.
                NativeState previous = NativeStore.Json().Deserialize<NativeState>(NativeStore.Json().Serialize(store.State));
                store.State.source = dialog.Value.Source; store.State.watchFolder = dialog.Value.Folder;
                if (dialog.Value.Source == "webcam") { store.State.cameraId = dialog.Value.DeviceId; store.State.cameraFormat = dialog.Value.Format; }
                else if (dialog.Value.Source == "dcc") { store.State.tetheredId = dialog.Value.DeviceId; }
                // A failed save restores the state and rethrows before the webcam is stopped,
                // which leaves the current connection untouched.
                try { store.Save(); } catch { store.State = previous; throw; }
                await webcam.Stop();
                hardwareTested = false;
                // Any source other than the webcam is switched to photo mode.
                if (store.State.source != "webcam") mode = "photo";
                // The hardware is rebuilt so it uses the newly saved watch folder.
                hardware = new CameraHardware(new DccTransport(), Path.Combine(store.Root, "Originals"), store.State.watchFolder, 85000);
                Navigate("booth"); await ConnectCamera();
            }
        }

        async Task WaitCountdown(int seconds, string label, CancellationToken token)
        {
            // For example, with seconds=3 the overlay shows 3, 2 and 1 with a beep each, for about
            // three seconds. A cancel during a delay throws OperationCanceledException.
            for (; seconds > 0; seconds--) { token.ThrowIfCancellationRequested(); if (preview != null) { preview.Overlay = seconds.ToString(); preview.SmallText = label; preview.Invalidate(); } SystemSounds.Beep.Play(); await Task.Delay(1000, token); }
            if (preview != null) { preview.Overlay = ""; preview.Invalidate(); }
        }

    }
}
