/*
 * Tests run the booth form end to end against the virtual webcam and the virtual camera. Each one
 * builds a store, runs the form with a licence through Studio.Run, clicks buttons and reads
 * private fields by name, then awaits the form's capture task before checking the saved records
 * and files. Other tests call the chroma, filter, GIF, AVI and flipbook code directly with small
 * made-up bitmaps and byte arrays. Blocks and Centres build and sample strips of 20-pixel colour
 * squares. GifFrames walks a GIF's block structure, and HeldTransport delays licence answers so a
 * connection stays pending.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalvoVex.Native;
using Xunit;

public class BoothTests
{
    [Fact]
    public void CameraSetupListsTheVirtualWebcamAndTheNextConnectUsesTheChoice()
    {
        var store = Studio.StoreWithEvent();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            // The catalog wraps the form's own private "hardware" object, so the dialog scans the
            // same virtual webcam the booth later opens.
            using (var dialog = new CameraSetupDialog(store.State, new CameraCatalog(Studio.Field<CameraHardware>(form, "hardware")), () => { }))
            {
                dialog.Show(form);
                // The combo boxes are filled only once the scan has finished, so they are read
                // after this await.
                await dialog.ScanOperation;
                var lists = Studio.All(dialog).OfType<ComboBox>().ToList();
                // Lists are taken in control order: index 1 holds the devices, shown as name and
                // device type, and index 2 holds the formats, each shown as its
                // VideoCharacteristics.ToString text, for example "640x480 JPEG 15fps".
                Assert.Equal(new[] { "Virtual Green Screen Webcam · MediaFoundation" }, lists[1].Items.Cast<object>().Select(Convert.ToString));
                Assert.Equal(new[] { "1920x1080 JPEG 15fps", "1280x720 JPEG 15fps", "640x480 JPEG 15fps" }, lists[2].Items.Cast<object>().Select(Convert.ToString));
                lists[2].SelectedItem = "640x480 JPEG 15fps";
                Studio.Button(dialog, "Use selected camera").PerformClick();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                // Applied as ConfigureCamera applies a confirmed dialog.
                store.State.source = dialog.Value.Source; store.State.cameraId = dialog.Value.DeviceId; store.State.cameraFormat = dialog.Value.Format; store.Save();
            }
            // A fresh NativeStore over the same root reads the file on disk, so this proves the
            // choice was saved and not only held in memory.
            Assert.Equal("640x480 JPEG 15fps", new NativeStore(store.Root).State.cameraFormat);
            using (var again = new CameraSetupDialog(store.State, new CameraCatalog(Studio.Field<CameraHardware>(form, "hardware")), () => { }))
            {
                again.Show(form);
                await again.ScanOperation;
                // A second dialog built from the saved state preselects the stored format once its
                // own scan ends.
                Assert.Equal("640x480 JPEG 15fps", Studio.All(again).OfType<ComboBox>().ElementAt(2).SelectedItem);
            }
            await Connect(form);
            // A 640x480 snapshot shows that the saved format reached the device opened on connect.
            using (var frame = Studio.Field<IWebcam>(form, "webcam").Snapshot()) Assert.Equal(new Size(640, 480), frame.Size);
        });
    }

    [Fact]
    public void CapturesWithoutAnActiveLicenceGoToActivationAndSaveNothing()
    {
        var store = Studio.StoreWithEvent();
        Studio.Run(store, Studio.ServiceLicense(store), async form =>
        {
            Studio.Button(form, "Open Booth").PerformClick();
            Studio.Button(form, "Enable camera").PerformClick();
            // Enabling the camera without an active licence ends on the subscription page, and the
            // webcam never becomes ready.
            await Studio.Until(() => Studio.Field<string>(form, "page") == "subscription");
            Assert.False(Studio.Field<IWebcam>(form, "webcam").IsReady);

            Studio.Button(form, "Open Booth").PerformClick();
            Assert.False(Studio.Button(form, "Start capture").Enabled);
            // Space goes straight to OnKeyDown, bypassing the disabled button; the capture task it
            // starts must still leave the user on the subscription page with no record saved.
            Studio.Call<object>(form, "OnKeyDown", new KeyEventArgs(Keys.Space));
            await Studio.Field<Task>(form, "captureTask");
            Assert.Equal("subscription", Studio.Field<string>(form, "page"));
            Assert.Empty(store.State.captures);
            // This passes whether the Photos folder was never created or exists but is empty.
            Assert.False(Directory.Exists(Path.Combine(store.Root, "Photos")) && Directory.EnumerateFiles(Path.Combine(store.Root, "Photos")).Any());
        });
    }

    [Fact]
    public void LiveFramesAreKeyedAndMirroredAndTheCameraDisconnectsOrCancels()
    {
        var store = BoothStore();
        store.Selected.chroma = new ChromaSettings { enabled = true, backgroundColor = "#ff0000" }; store.Save();
        var transport = new HeldTransport();
        var license = new NativeLicense(store, transport);
        // The licence check runs to completion before the form starts, so the booth opens licensed
        // while later checks can still be held through the transport.
        store.Auth.key = Studio.Key; license.Check().GetAwaiter().GetResult();
        Studio.Run(store, license, async form =>
        {
            await Connect(form);
            var preview = Studio.Field<PreviewSurface>(form, "preview");
            await Studio.Until(() => Studio.Field<Bitmap>(preview, "image") != null);
            using (var frame = new Bitmap(Studio.Field<Bitmap>(preview, "image")))
            {
                Assert.Equal(new Size(640, 480), frame.Size);
                // The sampled pixel, 4 pixels in from the bottom-left corner, is backdrop in every
                // frame. At 640x480 the figure's unit is 48, so its body starts no further left
                // than x 160 − 72 = 88 and ends no lower than about y 418, and the mirrored corner
                // (636, 476) is backdrop as well.
                var backdrop = frame.GetPixel(4, frame.Height - 4);
                // A high red and low green show the pure green backdrop was replaced by the red
                // background colour.
                Assert.True(backdrop.R > 200 && backdrop.G < 60, "The green backdrop is keyed to the red background: " + backdrop);
            }
            Assert.True(preview.Mirror);
            // Unchecking the box turns mirroring off at once, and the fresh store below shows the
            // setting was saved immediately.
            Studio.All(form).OfType<CheckBox>().Single(c => c.Text == "Mirror preview").Checked = false;
            Assert.False(preview.Mirror);
            Assert.False(new NativeStore(store.Root).State.mirrorPreview);

            var power = Studio.Field<Button>(form, "cameraPowerButton");
            var status = Studio.Field<Label>(form, "status");
            var webcam = Studio.Field<IWebcam>(form, "webcam");
            // While connected, the power button disconnects the camera.
            power.PerformClick();
            await Studio.Until(() => status.Text == "Camera disconnected.");
            Assert.False(webcam.IsReady);

            // The licence answer is held so the connection is still pending when it is cancelled.
            transport.Hold = new TaskCompletionSource<bool>();
            // The licence answer is held, so the connection stays pending and the power button
            // offers to cancel it.
            power.PerformClick();
            Assert.Equal("Cancel connection", power.Text);
            power.PerformClick();
            // The held answer is released only after the cancel, so the checks below show that a
            // late licence answer does not finish the cancelled connection.
            transport.Hold.SetResult(true);
            await Studio.Until(() => status.Text == "Camera connection cancelled.");
            Assert.False(webcam.IsReady);
            Assert.Equal("Enable camera", power.Text);
        });
    }

    [Fact]
    public void PhotoCaptureSavesTheKeyedFilteredPrintAndOpensReview()
    {
        var store = BoothStore();
        // Two shots, the mono filter and a blue background, so each photo slot on the print should
        // show the backdrop as grey.
        var ev = store.Selected; ev.shots = 2; ev.filter = "mono"; ev.chroma = new ChromaSettings { enabled = true, backgroundColor = "#0000ff" }; store.Save();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            await Connect(form, "Photo");
            Studio.Button(form, "Start capture").PerformClick();
            var preview = Studio.Field<PreviewSurface>(form, "preview");
            // Overlay and caption are read right after the click, before the capture task is
            // awaited, so they show the first countdown state.
            Assert.Equal("1", preview.Overlay);
            Assert.Equal("Photo 1 of 2", preview.SmallText);
            await Studio.Field<Task>(form, "captureTask");

            var record = store.State.captures.Single();
            Assert.Equal("photo", record.type);
            using (var print = new Bitmap(store.Resolve(record.file)))
            {
                Assert.Equal(ImageFormat.Png, print.RawFormat);
                Assert.Equal(Composer.Paper(ev), print.Size);
                // Both frames hold a shot whose green backdrop became blue, then grey under the mono filter.
                foreach (var frame in Composer.Frames(ev))
                {
                    // Frame positions are percentages of the print, and the sample sits 6 pixels
                    // inside each slot's bottom-left corner; a slot at x 10, y 20, h 30 on a
                    // 1000x1500 print is sampled at (106, 744).
                    var pixel = print.GetPixel((int)(frame.x * print.Width / 100) + 6, (int)((frame.y + frame.h) * print.Height / 100) - 6);
                    // 29 is what the common 0.299/0.587/0.114 grey weights give for pure blue
                    // (0.114 × 255 ≈ 29). The same weights give 141 for the (100, 150, 200) used
                    // in the filter test.
                    Assert.True(Math.Abs(pixel.R - 29) <= 3 && pixel.R == pixel.G && pixel.G == pixel.B, "Keyed to blue, then mono: " + pixel);
                }
            }
            Assert.Equal("gallery", Studio.Field<string>(form, "page"));
            Assert.Contains(Studio.All(form).OfType<Label>(), l => l.Text == "Capture saved");
        });
    }

    [Fact]
    public void GifCaptureUsesTheChromaKeySavedForItsEvent()
    {
        var store = BoothStore();
        // The second event keeps its default chroma settings, so it shows whether the dialog's
        // change stays on the selected event.
        var other = new BoothEvent { title = "Other", countdown = 1, shots = 1 };
        store.State.events.Add(other); store.Save();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            await Connect(form, "GIF");
            // The dialog previews through the connected webcam's Preview, so the webcam must be
            // connected first.
            using (var dialog = new ChromaDialog(store.Selected.chroma, store, () => Studio.Field<IWebcam>(form, "webcam").Preview()))
            {
                dialog.Show(form);
                Studio.All(dialog).OfType<CheckBox>().Single(c => c.Text == "Replace screen background").Checked = true;
                Studio.Button(dialog, "Save chroma key").PerformClick();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                // Applied as EditChroma applies a confirmed dialog.
                store.Selected.chroma = dialog.Value; store.Save();
            }
            var saved = new NativeStore(store.Root).State.events;
            // Read back from disk, the chroma setting is enabled only on the selected event, not
            // on the other one.
            Assert.True(saved.Single(e => e.id == store.Selected.id).chroma.enabled);
            Assert.False(saved.Single(e => e.id == other.id).chroma.enabled);

            Studio.Button(form, "Start capture").PerformClick();
            await Studio.Field<Task>(form, "captureTask");
            var record = store.State.captures.Single();
            Assert.Equal("gif", record.type);
            // GifFrames counts image descriptors, so a GIF mode capture holds 6 frames.
            Assert.Equal(6, GifFrames(File.ReadAllBytes(store.Resolve(record.file))).Count);
            using (var gif = new Bitmap(store.Resolve(record.file)))
            {
                Assert.Equal(new Size(480, 320), gif.Size);
                // (4, 314) lies near the bottom-left corner of the 480x320 GIF, where only the
                // green backdrop can be; green below 100 means it was replaced.
                var backdrop = gif.GetPixel(4, 314);
                Assert.True(backdrop.G < 100, "The green backdrop is keyed out: " + backdrop);
            }
            Assert.Equal("gallery", Studio.Field<string>(form, "page"));
        });
    }

    [Fact]
    public void BoomerangPlaysEightFramesForwardAndBack()
    {
        var store = BoothStore();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            await Connect(form, "Boomerang");
            Studio.Button(form, "Start capture").PerformClick();
            await Studio.Field<Task>(form, "captureTask");
            var record = store.State.captures.Single();
            Assert.Equal("boomerang", record.type);
            var frames = GifFrames(File.ReadAllBytes(store.Resolve(record.file)));
            // 14 frames are 8 forward plus 6 on the way back.
            Assert.Equal(14, frames.Count);
            // 0..7 then 6..1: the way back repeats the frames in reverse without either end.
            for (int i = 1; i <= 6; i++) Assert.Equal(frames[i], frames[14 - i]);
            // Frames 7 and 6 differ, so the equal pairs above are not equal just because every
            // frame is the same.
            Assert.NotEqual(frames[7], frames[6]);
        });
    }

    [Fact]
    public void VideoIsSavedAsA1280x720MjpegAviOf70Frames()
    {
        var store = BoothStore();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            await Connect(form, "Video");
            Studio.Button(form, "Start capture").PerformClick();
            await Studio.Field<Task>(form, "captureTask");
            var record = store.State.captures.Single();
            Assert.Equal("video", record.type); Assert.Equal("avi", record.ext);
            var avi = File.ReadAllBytes(store.Resolve(record.file));
            Assert.Equal("RIFF", Encoding.ASCII.GetString(avi, 0, 4));
            // In a standard AVI, the main header (avih) fields start at byte 32: total frames at
            // 48, width at 64 and height at 68.
            Assert.Equal(70, BitConverter.ToInt32(avi, 48));
            Assert.Equal(1280, BitConverter.ToInt32(avi, 64));
            Assert.Equal(720, BitConverter.ToInt32(avi, 68));
            // Byte 112 is the codec handler field of the first stream header, which follows the
            // 56-byte main header.
            Assert.Equal("MJPG", Encoding.ASCII.GetString(avi, 112, 4));
            Assert.Contains(Studio.All(form).OfType<Label>(), l => l.Text == "Video saved");
        });
    }

    [Fact]
    public void FlipbookSavesAGifAndABundleOf48Frames()
    {
        var store = BoothStore();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            await Connect(form, "Flipbook");
            Studio.Button(form, "Start capture").PerformClick();
            await Studio.Field<Task>(form, "captureTask");
            var record = store.State.captures.Single();
            Assert.Equal("flipbook", record.type);
            // The GIF and the zip bundle both hold 48 frames, and the bundle's manifest carries
            // the event title.
            Assert.Equal(48, GifFrames(File.ReadAllBytes(store.Resolve(record.file))).Count);
            using (var archive = ZipFile.OpenRead(store.Resolve(record.bundleFile)))
            {
                var manifest = Flipbook.Manifest(archive);
                Assert.Equal(48, manifest.frames);
                Assert.Equal(store.Selected.title, manifest.title);
            }
            Assert.Contains(Studio.All(form).OfType<Label>(), l => l.Text == "Flipbook saved");
            // A saved flipbook turns on print sheet export.
            Assert.True(Studio.Button(form, "Export print sheets").Enabled);
        });
    }

    [Fact]
    public void FullScreenEscapeAndSpaceDriveTheBooth()
    {
        var store = BoothStore();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            await Connect(form, "Photo");
            // The button has no visible text to search by, so it is found by its accessible name.
            Studio.All(form).OfType<Button>().Single(b => b.AccessibleName == "Full screen").PerformClick();
            // Xvfb runs no window manager, so only the border style shows the full screen state.
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);

            // Escape during the countdown cancels the capture and keeps full screen.
            Studio.Call<object>(form, "OnKeyDown", new KeyEventArgs(Keys.Space));
            // Space starts the capture at once: the button shows the running state before any
            // countdown has passed.
            Assert.Equal("Capturing…", Studio.Field<Button>(form, "startCaptureButton").Text);
            // Escape while a capture runs cancels it instead of leaving full screen.
            Studio.Call<object>(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            await Studio.Field<Task>(form, "captureTask");
            Assert.Equal("Capture cancelled. Previously saved pictures are safe.", Studio.Field<Label>(form, "status").Text);
            Assert.Empty(store.State.captures);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);

            // With nothing running, Escape leaves full screen; Space then takes a photo.
            Studio.Call<object>(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            // With no capture running, Escape leaves full screen and the border style goes back to
            // Sizable.
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
            Studio.Call<object>(form, "OnKeyDown", new KeyEventArgs(Keys.Space));
            await Studio.Field<Task>(form, "captureTask");
            Assert.Equal("photo", store.State.captures.Single().type);
        });
    }

    [Fact]
    public void ACaptureThatFailsShowsItsError()
    {
        var store = BoothStore();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            Studio.Button(form, "Open Booth").PerformClick();
            Studio.Call<object>(form, "OnKeyDown", new KeyEventArgs(Keys.Space));
            await Studio.Field<Task>(form, "captureTask");
            // The camera was never enabled, so the capture fails with the no-image notice and
            // nothing is recorded.
            Assert.Equal("No fresh camera image. Enable the camera and check its connection.", Studio.Notice(form));
            Assert.Empty(store.State.captures);
        });
    }

    [Fact]
    public void PhotosWithoutAnOrientationTagLoadUnrotated()
    {
        // Both a PNG and a JPEG without an orientation tag keep their 320x240 size after loading.
        foreach (var format in new[] { ImageFormat.Png, ImageFormat.Jpeg })
            using (var photo = PhotoImages.Load(Studio.Picture(320, 240, Color.Blue, format)))
                Assert.Equal(new Size(320, 240), photo.Size);
    }

    [Fact]
    public void ChromaKeyFollowsToleranceSoftnessAndBlackKeyAndReloadsOnlyAChangedBackground()
    {
        var store = new NativeStore(Studio.TempDir());
        // Blocks of green at chroma distances 0, 18, 36 and 72 from the green key, then magenta.
        var colors = new[] { Color.FromArgb(0, 255, 0), Color.FromArgb(10, 190, 0), Color.FromArgb(20, 180, 0), Color.FromArgb(40, 160, 0), Color.FromArgb(200, 40, 120) };
        using (var source = Blocks(colors))
        using (var processor = new ChromaProcessor())
        {
            // With tolerance 30 and softness 20, the expected colours show blocks at distance 0
            // and 18 fully replaced by black, the one at 36 blended to (4, 40, 0), and the ones at
            // 72 and magenta kept.
            var settings = new ChromaSettings { enabled = true, backgroundColor = "#000000", tolerance = 30, softness = 20, spill = 0 };
            using (var keyed = processor.Apply(source, settings, store))
                Assert.Equal(new[] { Color.FromArgb(0, 0, 0), Color.FromArgb(0, 0, 0), Color.FromArgb(4, 40, 0), colors[3], colors[4] }, Centres(keyed));
            settings.spill = 100;
            // Full spill removal pulls the blended block's green down from 40 to 12.
            using (var keyed = processor.Apply(source, settings, store)) Assert.Equal(Color.FromArgb(4, 12, 0), Centres(keyed)[2]);
            settings.keyColor = "#000000";
            // None of the blocks is close to a black key, so every colour comes back unchanged.
            using (var keyed = processor.Apply(source, settings, store)) Assert.Equal(colors, Centres(keyed));

            Directory.CreateDirectory(Path.Combine(store.Root, "Templates"));
            // Each template is a single 20-pixel block of that colour, so a keyed block shows it
            // at its centre.
            foreach (var name in new[] { "red", "blue" }) using (var image = Blocks(new[] { Color.FromName(name) })) image.Save(Path.Combine(store.Root, "Templates", name + ".png"), ImageFormat.Png);
            settings.keyColor = "#00ff00";
            // Sets the background file, keys the strip and returns the first block, the pure key
            // green, so the result is the background seen through it.
            Func<string, Color> backdrop = file => { settings.backgroundFile = file; using (var keyed = processor.Apply(source, settings, store)) return Centres(keyed)[0]; };
            Assert.Equal(Color.FromArgb(255, 0, 0), backdrop("Templates/red.png"));
            Assert.Equal(Color.FromArgb(255, 0, 0), backdrop("Templates/red.png"));
            // Keying twice with the same file loads it only once.
            Assert.Equal(1, processor.BackgroundLoads);
            Assert.Equal(Color.FromArgb(0, 0, 255), backdrop("Templates/blue.png"));
            // With no file the background colour (#000000) is used, and the load count stays at 2.
            Assert.Equal(Color.FromArgb(0, 0, 0), backdrop(""));
            Assert.Equal(2, processor.BackgroundLoads);
            // A missing file throws; once the file exists below, the next call loads it, so the
            // failed attempt is not remembered.
            Assert.ThrowsAny<Exception>(() => backdrop("Templates/late.png"));
            File.Copy(Path.Combine(store.Root, "Templates", "red.png"), Path.Combine(store.Root, "Templates", "late.png"));
            Assert.Equal(Color.FromArgb(255, 0, 0), backdrop("Templates/late.png"));
            Assert.Equal(3, processor.BackgroundLoads);
        }
    }

    [Fact]
    public void FiltersApplyTheirColourMatrices()
    {
        using (var source = Blocks(new[] { Color.FromArgb(100, 150, 200) }))
        {
            // An unknown filter name must leave the colour as "original" does; every result is
            // allowed to differ by 1 per channel.
            var expected = new Dictionary<string, Color> { { "original", Color.FromArgb(100, 150, 200) }, { "unknown", Color.FromArgb(100, 150, 200) }, { "mono", Color.FromArgb(141, 141, 141) }, { "warm", Color.FromArgb(109, 153, 176) }, { "cool", Color.FromArgb(90, 153, 220) }, { "vivid", Color.FromArgb(94, 164, 214) } };
            foreach (var pair in expected)
                using (var filtered = Composer.Filter(source, pair.Key))
                {
                    Assert.Equal(PixelFormat.Format24bppRgb, filtered.PixelFormat);
                    Assert.Equal(source.Size, filtered.Size);
                    var pixel = Centres(filtered)[0];
                    Assert.True(Math.Abs(pixel.R - pair.Value.R) <= 1 && Math.Abs(pixel.G - pair.Value.G) <= 1 && Math.Abs(pixel.B - pair.Value.B) <= 1, pair.Key + ": " + pixel);
                }
        }
    }

    [Fact]
    public void GifAndAviWritersProduceWellFormedFiles()
    {
        // A fixed seed keeps the noise the same on every run.
        var random = new Random(7);
        using (var noise = new Bitmap(300, 200, PixelFormat.Format24bppRgb))
        using (var plain = Blocks(new[] { Color.White }))
        {
            for (int y = 0; y < noise.Height; y++) for (int x = 0; x < noise.Width; x++) noise.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            // The GIF's frame size is given separately from the images; the plain frame is only
            // 20x20 against the 300x200 frame size.
            var gif = GifWriter.Encode(new[] { noise, plain }, 300, 200, 145);
            Assert.Equal("GIF89a", Encoding.ASCII.GetString(gif, 0, 6));
            Assert.Equal(300, BitConverter.ToUInt16(gif, 6)); Assert.Equal(200, BitConverter.ToUInt16(gif, 8));
            // The 13-byte header and a 768-byte global colour table (256 colours × 3) come before
            // the looping extension, whose name starts 3 bytes in.
            Assert.Equal("NETSCAPE2.0", Encoding.ASCII.GetString(gif, 13 + 768 + 3, 11));
            // The next block is the first graphic control extension, whose delay sits 4 bytes in;
            // the 145 passed to Encode comes out as 14, counted in hundredths of a second.
            Assert.Equal(14, BitConverter.ToUInt16(gif, 13 + 768 + 19 + 4));
            Assert.Equal(2, GifFrames(gif).Count);
            Assert.Equal(0x3B, gif[gif.Length - 1]);
            // The noise needs more than 4096 codes, so decoding it checks the code widths and the table reset.
            using (var decoded = new Bitmap(new MemoryStream(gif)))
                for (int y = 0; y < 200; y += 7) for (int x = 0; x < 300; x += 3)
                {
                    Color wanted = noise.GetPixel(x, y), got = decoded.GetPixel(x, y);
                    // Only the top 3 bits of red and green and the top 2 bits of blue are
                    // compared, which is as much as an 8 × 8 × 4 = 256 colour palette keeps.
                    Assert.Equal(wanted.R & 0xE0, got.R & 0xE0); Assert.Equal(wanted.G & 0xE0, got.G & 0xE0); Assert.Equal(wanted.B & 0xC0, got.B & 0xC0);
                }
        }
        Assert.Throws<InvalidDataException>(() => GifWriter.Encode(new Bitmap[0], 10, 10, 100));

        var frames = new[] { new byte[] { 1, 2, 3, 4, 5 }, new byte[] { 6, 7, 8, 9, 10, 11 } };
        var avi = AviWriter.Encode(frames, 320, 240, 10);
        Func<int, string> tag = at => Encoding.ASCII.GetString(avi, at, 4);
        // The RIFF size counts everything after its 8-byte header.
        Assert.Equal(avi.Length - 8, BitConverter.ToInt32(avi, 4));
        // 100000 microseconds per frame is 1,000,000 / 10 for the 10 frames per second passed in.
        Assert.Equal(100000, BitConverter.ToInt32(avi, 32));
        Assert.Equal(2, BitConverter.ToInt32(avi, 48));
        // The suggested buffer size is 6, the largest frame's length.
        Assert.Equal(6, BitConverter.ToInt32(avi, 60));
        // Offset 16 is the header list's size; adding the 12-byte RIFF header and 8-byte list
        // header gives the start of the movi list.
        int movi = 20 + BitConverter.ToInt32(avi, 16);
        Assert.Equal("LIST", tag(movi)); Assert.Equal("movi", tag(movi + 8));
        int index = movi + 8 + BitConverter.ToInt32(avi, movi + 4);
        // idx1 holds 16 bytes per frame, so 2 frames give 32, and the file ends right after it.
        Assert.Equal("idx1", tag(index)); Assert.Equal(32, BitConverter.ToInt32(avi, index + 4));
        Assert.Equal(avi.Length, index + 8 + 32);
        for (int i = 0; i < 2; i++)
        {
            // Index entries start at index + 8, and each entry's offset field, 8 bytes in, counts
            // from the "movi" tag at movi + 8.
            int chunk = movi + 8 + BitConverter.ToInt32(avi, index + 16 + i * 16);
            // The first frame is 5 bytes long, so the second chunk only starts on an even offset
            // if a pad byte follows the first.
            Assert.Equal("00dc", tag(chunk)); Assert.Equal(0, chunk % 2);
            Assert.Equal(frames[i].Length, BitConverter.ToInt32(avi, chunk + 4));
            Assert.Equal(frames[i], avi.Skip(chunk + 8).Take(frames[i].Length));
        }
        Assert.Throws<InvalidDataException>(() => AviWriter.Encode(new byte[0][], 320, 240, 10));
    }

    [Fact]
    public void FlipbookBundlesHold4To80FramesAndManifestRefusesDamagedBundles()
    {
        var ev = new BoothEvent { title = "Flip" };
        Func<int, List<byte[]>> frames = count => Enumerable.Range(0, count).Select(i => new byte[] { (byte)i }).ToList();
        // 3 frames is below the range, 81 above it, and 80 still bundles.
        Assert.Equal("A flipbook needs 4–80 frames.", Assert.Throws<InvalidDataException>(() => Flipbook.Bundle(frames(3), ev)).Message);
        Assert.Throws<InvalidDataException>(() => Flipbook.Bundle(frames(81), ev));
        Assert.Equal(80, Manifest(Flipbook.Bundle(frames(80), ev)).frames);

        var entries = Entries(Flipbook.Bundle(frames(4), ev));
        // Re-zipping the unchanged entries still reads as 4 frames, so each failure below comes
        // only from its own change.
        Assert.Equal(4, Manifest(Zip(entries)).frames);
        Func<Action<Dictionary<string, byte[]>>, string> damaged = change =>
        {
            // Each case changes its own copy, so every damaged bundle starts from the intact
            // entries.
            var copy = new Dictionary<string, byte[]>(entries); change(copy);
            return Assert.Throws<InvalidDataException>(() => Manifest(Zip(copy))).Message;
        };
        Assert.Equal("This flipbook bundle is incomplete.", damaged(e => e.Remove("flipbook.json")));
        // Only the manifest's fps value is changed, from 8 to 12.
        Assert.Equal("Unsupported flipbook bundle.", damaged(e => e["flipbook.json"] = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(e["flipbook.json"]).Replace("\"fps\":8", "\"fps\":12"))));
        Assert.Equal("A flipbook frame is missing or too large.", damaged(e => e.Remove("Frames/003.jpg")));
        Assert.Equal("A flipbook frame is missing or too large.", damaged(e => e["Frames/002.jpg"] = new byte[0]));
        // An entry whose name differs only in case from a frame's name is refused as an invalid
        // archive.
        Assert.Equal("Invalid flipbook archive.", damaged(e => e["FRAMES/001.jpg"] = new byte[] { 1 }));
        // 100 extra entries on top of the valid ones are refused as an invalid archive.
        Assert.Equal("Invalid flipbook archive.", damaged(e => { for (int i = 0; i < 100; i++) e["extra/" + i] = new byte[] { 1 }; }));
    }

    static Bitmap Blocks(Color[] colors)
    {
        // Each colour fills a 20x20 square, placed side by side from the left.
        var image = new Bitmap(20 * colors.Length, 20, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(image)) for (int i = 0; i < colors.Length; i++) using (var brush = new SolidBrush(colors[i])) g.FillRectangle(brush, i * 20, 0, 20, 20);
        return image;
    }

    /// <summary>
    /// Samples the centre of each 20-pixel square and rebuilds the colour with FromArgb, so
    /// comparisons ignore alpha and known colour names; Color.Red does not equal FromArgb(255, 0,
    /// 0).
    /// </summary>
    static Color[] Centres(Bitmap image) => Enumerable.Range(0, image.Width / 20).Select(i => { var c = image.GetPixel(i * 20 + 10, 10); return Color.FromArgb(c.R, c.G, c.B); }).ToArray();

    static Dictionary<string, byte[]> Entries(byte[] zip)
    {
        using (var archive = new ZipArchive(new MemoryStream(zip)))
            return archive.Entries.ToDictionary(e => e.FullName, e => { using (var s = e.Open()) using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); } });
    }

    static byte[] Zip(Dictionary<string, byte[]> entries)
    {
        using (var bytes = new MemoryStream())
        {
            // The archive must be disposed to write its central directory before ToArray, and
            // leaveOpen keeps the MemoryStream usable after that.
            using (var archive = new ZipArchive(bytes, ZipArchiveMode.Create, true))
                foreach (var pair in entries) using (var s = archive.CreateEntry(pair.Key).Open()) s.Write(pair.Value, 0, pair.Value.Length);
            return bytes.ToArray();
        }
    }

    static FlipbookManifest Manifest(byte[] zip) { using (var archive = new ZipArchive(new MemoryStream(zip))) return Flipbook.Manifest(archive); }

    /// <summary>A store whose saved camera format is the virtual webcam's smallest, which keeps captures quick under Mono.</summary>
    static NativeStore BoothStore()
    {
        var store = Studio.StoreWithEvent();
        store.State.cameraFormat = "640x480 JPEG 15fps"; store.Save();
        return store;
    }

    /// <summary>
    /// Opens the booth, enables the camera, waits until the first live frame has made the booth
    /// ready to capture and picks the mode.
    /// </summary>
    static async Task Connect(StudioForm form, string mode = null)
    {
        Studio.Button(form, "Open Booth").PerformClick();
        Studio.Button(form, "Enable camera").PerformClick();
        var webcam = Studio.Field<IWebcam>(form, "webcam");
        await Studio.Until(() => webcam.IsReady && Studio.Button(form, "Start capture").Enabled && Studio.Field<PreviewSurface>(form, "preview").Overlay == "");
        if (mode != null) Studio.Button(form, mode).PerformClick();
    }

    /// <summary>The compressed image data of each frame of a GIF file, read block by block.</summary>
    static List<byte[]> GifFrames(byte[] gif)
    {
        var frames = new List<byte[]>();
        // A GIF has a 13-byte header; if bit 0x80 of byte 10 is set, a global colour table of 3 ×
        // 2^(n+1) bytes follows, so n = 7 gives 3 << 8 = 768.
        int at = 13 + ((gif[10] & 0x80) != 0 ? 3 << ((gif[10] & 7) + 1) : 0);
        // Sub-blocks are length-prefixed and end at a zero byte; the shared position moves past
        // the terminator.
        Func<MemoryStream, MemoryStream> blocks = data => { while (gif[at] != 0) { data.Write(gif, at + 1, gif[at]); at += gif[at] + 1; } at++; return data; };
        while (gif[at] != 0x3B)
        {
            // An extension skips its introducer and label, and its data is read and discarded.
            if (gif[at] == 0x21) { at += 2; blocks(new MemoryStream()); }
            else if (gif[at] == 0x2C) { Assert.Equal(0, gif[at + 9] & 0x80); at += 11; frames.Add(blocks(new MemoryStream()).ToArray()); }
            else throw new InvalidDataException("Unexpected GIF block " + gif[at] + " at " + at);
        }
        return frames;
    }
}

/// <summary>The test transport's answer, held back while Hold is pending.</summary>
sealed class HeldTransport : ILicenseTransport
{
    internal TaskCompletionSource<bool> Hold;
    public async Task<LicenseState> Send(string action, string key, string installationId)
    {
        // While Hold is set, the answer waits until the test completes it; the field is never
        // cleared, so later sends wait on the same completed task.
        if (Hold != null) await Hold.Task;
        return await new TestTransport().Send(action, key, installationId);
    }
}
