using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalvoVex.Native;
using Xunit;

/// <summary>
/// End-to-end and unit tests for tethered camera capture, the watched-folder source and the
/// Photoman transfer inbox, driving the real form through the Studio helpers and checking stored
/// state and files afterwards.
/// </summary>
public class TetheredAndPhotomanTests
{
    /// <summary>
    /// The serial the virtual DCC driver is expected to report; tests compare against its hash,
    /// never the raw value.
    /// </summary>
    const string Serial = "VIRTUAL-DSLR-0001";

    [Fact]
    public async Task ScanListsTheDriversCameraByHashedSerialAndName()
    {
        var hardware = new CameraHardware(new DccTransport(), Path.Combine(Studio.TempDir(), "Originals"), null, 85000);
        // Assert.Single also fails if the scan finds zero cameras or more than one, so the virtual
        // driver must expose exactly one.
        var camera = Assert.Single(await new CameraCatalog(hardware).Scan("dcc"));
        Assert.Equal(Hash(Serial), camera.Id);
        Assert.Equal("Virtual DSLR", camera.Name);
    }

    [Fact]
    public void TetheredTestPhotoThenCaptureSavesPrintKeepsOriginalsAndRestoresSession()
    {
        var store = Studio.StoreWithEvent();
        // Source and tethered id are saved before the form starts so the booth opens with the
        // virtual camera already selected.
        store.State.source = "dcc"; store.State.tetheredId = Hash(Serial); store.Save();
        // Snapshot of the driver's session settings, compared after the run to prove capture puts
        // them back.
        var before = Session();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            Studio.Button(form, "Open Booth").PerformClick();
            // Capture before any successful test photo must throw and leave the capture list
            // untouched.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Studio.Call<Task>(form, "BeginCaptureAsync"));
            Assert.Equal("Run Enable / reconnect camera to take a successful test photo first.", refused.Message);
            Assert.Empty(store.State.captures);

            Studio.Button(form, "Enable camera").PerformClick();
            // Waiting on either flag or a notice lets a failed test photo end the wait early; the
            // next assert then surfaces the notice text instead of a silent hang.
            await Studio.Until(() => Studio.Field<bool>(form, "hardwareTested") || Studio.Notice(form) != "", 60);
            Assert.Equal("", Studio.Notice(form));
            Studio.Button(form, "Start capture").PerformClick();
            // Awaiting the form's own capture task keeps the check below from racing the save.
            await Studio.Field<Task>(form, "captureTask");
        });
        var capture = Assert.Single(store.State.captures);
        Assert.Equal("png", capture.ext);
        // The saved print is composed onto the selected layout's paper size, not the camera frame
        // size.
        using (var print = Image.FromFile(store.Resolve(capture.file))) Assert.Equal(Composer.Paper(store.Selected), print.Size);
        // Two originals are expected: one from the test photo and one from the real capture.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(store.Root, "Originals"), "TalvoVex_*.jpg").Length);
        Assert.Equal(before, Session());
    }

    [Fact]
    public void DriverSerialWithSpaceAndUntestedCaptureAreRefused()
    {
        // A serial containing a space is rejected by the hardware layer even though it still
        // hashes normally.
        var driver = new FakeDriver { Serial = "CAM 01" };
        var hardware = new CameraHardware(driver, Path.Combine(Studio.TempDir(), "Originals"), null, 5000);
        // Status is round-tripped through JSON so its fields can be read as a plain dictionary;
        // the cameras array comes back as an ArrayList.
        var status = NativeStore.Json().Deserialize<Dictionary<string, object>>(NativeStore.Json().Serialize(hardware.Status()));
        Assert.Equal("The camera driver returned an unsupported camera identifier.", status["supportHint"]);
        Assert.Empty((System.Collections.ArrayList)status["cameras"]);
        // With the camera never listed, even a test capture (third argument true) is refused.
        Assert.Equal("Scan cameras and select a connected camera first.",
            Assert.Throws<InvalidOperationException>(() => hardware.Capture("dcc", Hash("CAM 01"), true)).Message);

        driver.Serial = "CAM-01";
        // Calling Status again with a valid serial lets the camera be listed, so the next refusal
        // is about the missing test, not the selection.
        hardware.Status();
        Assert.Equal("Run a successful test capture before using this camera.",
            Assert.Throws<InvalidOperationException>(() => hardware.Capture("dcc", Hash("CAM-01"), false)).Message);
        // Neither refusal may reach the driver with a capture command.
        Assert.DoesNotContain(driver.Commands, c => c.StartsWith("capture "));
    }

    [Fact]
    public void FolderSourceTakesOnlyPhotosWrittenAfterItStarted()
    {
        var folder = Studio.TempDir();
        // A photo that already exists before the source starts must never count as a test photo or
        // capture.
        File.WriteAllBytes(Path.Combine(folder, "old.jpg"), Studio.Picture(320, 240, Color.Red, ImageFormat.Jpeg));
        var store = Studio.StoreWithEvent();
        store.State.source = "folder"; store.State.watchFolder = folder; store.Save();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            Studio.Button(form, "Open Booth").PerformClick();
            Studio.Button(form, "Enable camera").PerformClick();
            // After a short wait with only the old photo present, the test must still be pending.
            await Task.Delay(800);
            Assert.False(Studio.Field<bool>(form, "hardwareTested"));
            File.WriteAllBytes(Path.Combine(folder, "test.png"), Studio.Picture(640, 480, Color.Blue, ImageFormat.Png));
            await Studio.Until(() => Studio.Field<bool>(form, "hardwareTested") || Studio.Notice(form) != "");
            Assert.Equal("", Studio.Notice(form));
            // The preview shows the newly written test image, proven by its 640x480 size.
            Assert.Equal(new Size(640, 480), Studio.Field<Bitmap>(Studio.Field<PreviewSurface>(form, "preview"), "image").Size);

            Studio.Button(form, "Start capture").PerformClick();
            // Capture keeps waiting for a new file; nothing is recorded until one arrives.
            await Task.Delay(2500);
            Assert.Empty(store.State.captures);
            File.WriteAllBytes(Path.Combine(folder, "shot.jpg"), Studio.Picture(800, 600, Color.Green, ImageFormat.Jpeg));
            await Studio.Field<Task>(form, "captureTask");
            Assert.Single(store.State.captures);
        });
    }

    [Fact]
    public async Task FolderCaptureRefusesMissingFolderAndTimesOutWithoutNewCompletePhoto()
    {
        // The watch folder points at a path that was never created, so capture is refused up
        // front.
        var missing = new CameraHardware(new DccTransport(), Studio.TempDir(), Path.Combine(Studio.TempDir(), "gone"), 1500);
        Assert.Equal("Choose an existing photo folder first.", Assert.Throws<InvalidOperationException>(() => missing.Capture("folder", null, true)).Message);

        var folder = Studio.TempDir();
        File.WriteAllBytes(Path.Combine(folder, "old.jpg"), Studio.Picture(320, 240, Color.Red, ImageFormat.Jpeg));
        var hardware = new CameraHardware(new DccTransport(), Studio.TempDir(), folder, 1500);
        // Capture blocks while polling, so it runs on a worker thread while the test writes files.
        var capture = Task.Run(() => hardware.Capture("folder", null, false));
        await Task.Delay(300);
        // Neither a non-photo file nor a .jpg with unreadable contents counts, so the capture ends
        // in a timeout.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a photo");
        File.WriteAllText(Path.Combine(folder, "broken.jpg"), "not a photo either");
        var error = await Assert.ThrowsAsync<TimeoutException>(() => capture);
        Assert.Equal("No new complete JPEG/PNG photo arrived. Set your camera to JPEG or RAW+JPEG, check its connection, and try a test capture again.", error.Message);
    }

    [Fact]
    public void PhotomanStartSendsTheUserToActivationWithoutLicence()
    {
        var store = Studio.StoreWithEvent();
        store.State.photomanFolder = Studio.TempDir(); store.Save();
        // ServiceLicense, unlike ActiveLicense, does not allow receiving; starting sends the user
        // to the subscription page and no inbox is created.
        Studio.Run(store, Studio.ServiceLicense(store), async form =>
        {
            Studio.Button(form, "Photoman").PerformClick();
            Studio.Button(form, "2. Start receiving").PerformClick();
            await Studio.Until(() => Studio.Field<string>(form, "page") == "subscription");
            Assert.Null(Studio.Field<PhotomanInbox>(form, "photomanInbox"));
        });
    }

    [Fact]
    public void PhotomanImportsNewSettledPhotosOnceWithOrWithoutTheLayoutUntilStopped()
    {
        var folder = Studio.TempDir();
        File.WriteAllBytes(Path.Combine(folder, "old.jpg"), Studio.Picture(320, 240, Color.Red, ImageFormat.Jpeg));
        var store = Studio.StoreWithEvent();
        // A transfer folder inside the studio root is refused so the app cannot re-import its own
        // outputs.
        store.State.photomanFolder = Directory.CreateDirectory(Path.Combine(store.Root, "Transfer")).FullName; store.Save();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            Studio.Button(form, "Photoman").PerformClick();
            var start = Studio.Button(form, "2. Start receiving");
            start.PerformClick();
            Assert.Equal("Choose the camera's transfer folder outside the TalvoVex studio folder to avoid importing your own outputs.", Studio.Notice(form));
            Assert.Null(Studio.Field<PhotomanInbox>(form, "photomanInbox"));

            store.State.photomanFolder = folder;
            start.PerformClick();
            await Studio.Until(() => Studio.Field<PhotomanInbox>(form, "photomanInbox") != null);
            var photo = Studio.Picture(300, 200, Color.Blue, ImageFormat.Png);
            var written = Stopwatch.StartNew();
            File.WriteAllBytes(Path.Combine(folder, "a.png"), photo);
            await Studio.Until(() => store.State.captures.Count == 1);
            // Import is held back until the file has settled, so it cannot happen sooner than 700
            // ms after writing.
            Assert.True(written.ElapsedMilliseconds >= 700);
            // Identical bytes under a new name are skipped and counted instead of imported twice.
            File.WriteAllBytes(Path.Combine(folder, "a-copy.png"), photo);
            await Studio.Until(() => Studio.Field<int>(form, "photomanSkipped") == 1);

            Studio.Button(form, "Stop receiving").PerformClick();
            File.WriteAllBytes(Path.Combine(folder, "b.png"), Studio.Picture(300, 200, Color.Yellow, ImageFormat.Png));
            // After stopping, a new file must stay unimported even after a generous wait.
            await Task.Delay(2000);
            Assert.Single(store.State.captures);

            // With the layout option on, the next import is composed onto paper rather than kept
            // at its own size.
            Studio.All(form).OfType<CheckBox>().Single(c => c.Text == "Use event print layout").Checked = true;
            start.PerformClick();
            await Studio.Until(() => Studio.Field<PhotomanInbox>(form, "photomanInbox") != null);
            File.WriteAllBytes(Path.Combine(folder, "c.png"), Studio.Picture(300, 200, Color.Green, ImageFormat.Png));
            await Studio.Until(() => store.State.captures.Count == 2);
            // Extra wait confirms the imported file is not picked up a second time.
            await Task.Delay(1500);
        });
        Assert.Equal(2, store.State.captures.Count);
        Assert.All(store.State.captures, c => Assert.Equal("photoman", c.type));
        using (var own = Image.FromFile(store.Resolve(store.State.captures[0].file))) Assert.Equal(new Size(300, 200), own.Size);
        using (var laidOut = Image.FromFile(store.Resolve(store.State.captures[1].file))) Assert.Equal(Composer.Paper(store.Selected), laidOut.Size);
    }

    [Fact]
    public void PhotomanInboxReportsSettledPhotosUntilCompletedWithinTheSizeLimit()
    {
        // The inbox reads time from this variable in milliseconds, so settling is tested without
        // real delays.
        var folder = Studio.TempDir(); long now = 0;
        var old = Path.Combine(folder, "old.jpg"); File.WriteAllBytes(old, new byte[] { 1 });
        // With the second argument false, files present at creation (old.jpg) are ignored.
        var inbox = new PhotomanInbox(folder, false, () => now);
        var photo = Path.Combine(folder, "new.JPG");
        File.WriteAllBytes(photo, new byte[] { 1, 2 });
        File.WriteAllBytes(Path.Combine(folder, "notes.txt"), new byte[] { 1 });
        // Non-photo extensions and zero-length photos are never reported.
        File.WriteAllBytes(Path.Combine(folder, "empty.png"), new byte[0]);
        Assert.Empty(inbox.Ready());
        now = 699; Assert.Empty(inbox.Ready());
        // Rewriting at 699 changes the size, restarting the settle window: 699 + 700 = 1399, so
        // 1398 is too early and 1399 is ready.
        File.WriteAllBytes(photo, new byte[] { 1, 2, 3 });
        Assert.Empty(inbox.Ready());
        now = 1398; Assert.Empty(inbox.Ready());
        now = 1399; Assert.Equal(new[] { photo }, inbox.Ready());
        // A ready photo keeps being reported until Complete is called for it.
        Assert.Equal(new[] { photo }, inbox.Ready());
        // Completing a path the inbox never saw must not throw.
        inbox.Complete(photo); inbox.Complete(Path.Combine(folder, "unknown.jpg"));
        Assert.Empty(inbox.Ready());

        // With the second argument true, existing files are included, and completion state from
        // the first inbox does not carry over.
        var existing = new PhotomanInbox(folder, true, () => now);
        now += 700;
        Assert.Equal(new[] { old, photo }.OrderBy(p => p), existing.Ready().OrderBy(p => p));

        var large = Path.Combine(folder, "large.jpg");
        File.WriteAllBytes(large, new byte[10000000]);
        // Exactly 10,000,000 bytes is the largest accepted size; one more byte is rejected.
        Assert.Equal(10000000, PhotomanInbox.Read(large).Length);
        File.WriteAllBytes(large, new byte[10000001]);
        Assert.Equal("Photoman supports JPEG/PNG photos up to 10 MB.", Assert.Throws<InvalidDataException>(() => PhotomanInbox.Read(large)).Message);
        // An empty file is rejected too.
        Assert.Throws<InvalidDataException>(() => PhotomanInbox.Read(Path.Combine(folder, "empty.png")));
    }

    /// <summary>
    /// Driver stub that records every command and answers the few queries CameraHardware needs.
    /// </summary>
    sealed class FakeDriver : ICameraTransport
    {
        internal string Serial;
        internal readonly List<string> Commands = new List<string>();
        public object Command(string command, int timeout)
        {
            Commands.Add(command);
            if (command == "list cameras") return new object[] { Serial };
            if (command == "get property.devicename") return "Studio Cam";
            // Any other property query returns the serial; every non-query command answers "OK".
            return command.StartsWith("get ") ? Serial : "OK";
        }
    }

    static string Hash(string serial)
    {
        // Lowercase hex SHA-256 of the UTF-8 serial, 64 characters, matching the ids the catalog
        // and hardware report.
        using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(serial)).Select(b => b.ToString("x2")));
    }

    static string[] Session()
    {
        var driver = new DccTransport();
        // Reads the three session properties as strings so two snapshots can be compared element
        // by element.
        return new[] { "session.folder", "session.filenametemplate", "session.useoriginalfilename" }.Select(k => Convert.ToString(driver.Command("get " + k, 4000))).ToArray();
    }
}
