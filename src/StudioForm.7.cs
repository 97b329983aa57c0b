/*
 * Runs one capture session for the selected event and saves the result as a still print, an
 * animated GIF, a flipbook or a silent AVI clip, depending on the mode read at the start. Re-entry
 * is refused while busy, and the capture controls stay locked until the finally block restores
 * them. One cancellation source serves every countdown, delay and checkpoint in the session. Each
 * branch produces encoded bytes that go through store.SaveCapture. The review is shown only after
 * the UI has been reset and a record exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;

namespace TalvoVex.Native {
    internal sealed partial class StudioForm : System.Windows.Forms.Form {
        async System.Threading.Tasks.Task BeginCaptureAsync() {
            // Returning early here stops a second capture from starting and replacing the
            // cancellation source that a running capture still uses.
            if(busy || cameraTransition || store.Selected == null) {
                return;
            }
            busy = true;
            SetCaptureUi(true);
            eventChoice.Enabled = false;
            cancellation = new System.Threading.CancellationTokenSource();
            var token = cancellation.Token;
            CaptureRecord record = null;
            var frames = new List<System.Drawing.Bitmap>();
            try {
                if(!await VerifyOperation(token)) {
                    return;
                }
                token.ThrowIfCancellationRequested();
                // Serializing and then deserializing gives an independent copy of the event, so
                // changes to the selected event during the capture cannot alter this session's
                // layout, shot count or countdown.
                var evt = NativeStore.Json().Deserialize<BoothEvent>(NativeStore.Json().Serialize(store.Selected));
                // The mode is read once, so switching modes mid-capture does not change which
                // branch runs.
                var captureMode = mode;
                // Sources other than the webcam are only allowed to take stills, and only after a
                // successful hardware test.
                if(store.State.source != "webcam" && captureMode != "photo") {
                    throw new InvalidOperationException("GIF, boomerang, video and flipbook require a webcam or USB capture card.");
                }
                if(store.State.source != "webcam" && !hardwareTested) {
                    throw new InvalidOperationException("Run Enable / reconnect camera to take a successful test photo first.");
                }
                // One webcam frame is taken and discarded before the countdown starts; a using
                // block over null is legal, so other sources skip this step.
                using(var warm = store.State.source == "webcam" ? webcam.Snapshot() : null) { }
                if(captureMode == "photo") {
                    for(var i = 0; i < evt.shots; i++) {
                        // The first shot gets the full countdown and later shots get at most three
                        // seconds: a countdown of 5 gives 5, 3, 3 and a countdown of 2 gives 2, 2,
                        // 2.
                        await WaitCountdown(i == 0 ? evt.countdown : Math.Min(3, evt.countdown), "Photo " + (i + 1) + " of " + evt.shots, token);
                        System.Drawing.Bitmap raw;
                        if(store.State.source == "webcam") {
                            raw = webcam.Snapshot();
                        }
                        else {
                            if(preview != null) {
                                preview.Overlay = "Waiting for the camera…";
                                preview.Invalidate();
                            }
                            // Hardware capture runs on the thread pool so the form keeps
                            // repainting; a warning is shown in the status bar but does not stop
                            // the shot.
                            var photo = (CameraPhoto)await System.Threading.Tasks.Task.Run(() => CaptureHardwarePhoto());
                            raw = DecodePhoto(photo.image);
                            if(!string.IsNullOrEmpty(photo.warning)) {
                                status.Text = photo.warning;
                            }
                        }
                        // The raw frame is disposed here. Only the processed photo stays in
                        // frames, and the finally block disposes it.
                        using(raw) {
                            frames.Add(await System.Threading.Tasks.Task.Run(() => ProcessPhoto(raw, evt, captureChroma)));
                        }
                        token.ThrowIfCancellationRequested();
                        if(preview != null) {
                            // The preview gets its own copy because the finally block disposes
                            // every bitmap in frames.
                            preview.SetFrame(new System.Drawing.Bitmap(frames.Last()));
                            preview.Overlay = "";
                            preview.Invalidate();
                        }
                        await System.Threading.Tasks.Task.Delay(300, token);
                    }
                    token.ThrowIfCancellationRequested();
                    // The event's print, with the processed shots in its frames, is encoded and saved.
                    var png = await System.Threading.Tasks.Task.Run(() => {
                        using(var ms = new MemoryStream()) {
                            using(var print = Composer.Render(evt, frames, store, false)) print.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            return ms.ToArray();
                        }
                    });
                    token.ThrowIfCancellationRequested();
                    record = store.SaveCapture(png, evt.id, "photo", "png");
                }
                else if(captureMode == "gif" || captureMode == "boomerang") {
                    await WaitCountdown(evt.countdown, "Move a little. Make a memory.", token);
                    // A GIF is 6 frames at 320 ms each; a boomerang is 8 frames at 145 ms each.
                    var count = captureMode == "gif" ? 6 : 8;
                    var delay = captureMode == "gif" ? 320 : 145;
                    for(var i = 0; i < count; i++) {
                        token.ThrowIfCancellationRequested();
                        using(var raw = webcam.Snapshot()) {
                            frames.Add(await System.Threading.Tasks.Task.Run(() => ProcessPhoto(raw, evt, captureChroma)));
                        }
                        await System.Threading.Tasks.Task.Delay(delay, token);
                    }
                    // A boomerang plays forward and then backward without repeating its ends:
                    // frames 0 to 7 followed by 6 down to 1 gives 14 frames. The list reuses the
                    // same bitmaps, so they are still disposed only once.
                    var output = captureMode == "boomerang" ? frames.Concat(frames.Skip(1).Take(frames.Count - 2).Reverse()).ToList() : frames;
                    var animation = await System.Threading.Tasks.Task.Run(() => GifWriter.Encode(output, 480, 320, delay));
                    token.ThrowIfCancellationRequested();
                    record = store.SaveCapture(animation, evt.id, captureMode, "gif");
                }
                else if(captureMode == "flipbook") {
                    record = await RecordFlipbook(evt, token);
                }
                else {
                    await WaitCountdown(evt.countdown, "Video starts now · no audio", token);
                    var jpeg = new List<byte[]>();
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // 70 frames at 10 frames per second make the seven-second clip that the
                    // countdown text below assumes.
                    for(var i = 0; i < 70; i++) {
                        token.ThrowIfCancellationRequested();
                        byte[] data;
                        using(var raw = webcam.Snapshot()) {
                            // Only the JPEG bytes are kept, so each processed bitmap and card is
                            // disposed as soon as it is encoded.
                            data = await System.Threading.Tasks.Task.Run(() => { using(var processed = ProcessPhoto(raw, evt, captureChroma)) using(var frame = PhotoImages.Card(processed, 1280, 720)) { return PhotoImages.Jpeg(frame); } });
                        }
                        token.ThrowIfCancellationRequested();
                        jpeg.Add(data);
                        if(preview != null) {
                            // Remaining time is rounded for display: 4.6 seconds left shows as
                            // "5s".
                            preview.SmallText = "Recording · " + (7 - sw.Elapsed.TotalSeconds).ToString("0") + "s · no audio";
                            preview.Invalidate();
                        }
                        // Frame i is due at (i+1)×100 ms from the start, not 100 ms after the
                        // previous frame. At i=4 with 430 ms elapsed the wait is 70 ms. When
                        // processing falls behind, no wait is added, so the clip catches up
                        // instead of stretching out.
                        var due = (int)((i + 1) * 1000 / 10 - sw.ElapsedMilliseconds);
                        if(due > 0) {
                            await System.Threading.Tasks.Task.Delay(due, token);
                        }
                    }
                    // The frame rate passed here has to match the 100 ms spacing used above, or
                    // playback speed will differ from real time.
                    var avi = await System.Threading.Tasks.Task.Run(() => AviWriter.Encode(jpeg, 1280, 720, 10));
                    token.ThrowIfCancellationRequested();
                    record = store.SaveCapture(avi, evt.id, "video", "avi");
                }
            }
            catch(OperationCanceledException) {
                // Cancellation is handled here. Other exceptions pass through after finally has
                // reset the UI, to the callers' RunSafely, which reports them; record stays null
                // so no review is shown.
                status.Text = "Capture cancelled. Previously saved pictures are safe.";
            }
            finally {
                // Processed frames are disposed on every path: after success, after cancellation
                // and after any other exception.
                foreach(var img in frames) {
                    img.Dispose();
                }
                busy = false;
                SetCaptureUi(false);
                RefreshBoothReadiness();
                eventChoice.Enabled = true;
                cancellation.Dispose();
                cancellation = null;
                if(preview != null && !preview.IsDisposed) {
                    preview.Overlay = "";
                    preview.SmallText = store.Selected == null ? "Ready" : store.Selected.title;
                    preview.Invalidate();
                }
                // An activation request made during the capture waits until this point, and only
                // navigates if the form still exists.
                if(activationRequested) {
                    activationRequested = false;
                    if(!IsDisposed) {
                        Navigate("subscription");
                    }
                }
            }
            // Cancellation leaves record null, and other exceptions leave the method before
            // reaching this line, so only a saved capture opens the review.
            if(record != null) {
                ShowReview(record);
            }
        }
    }
}
