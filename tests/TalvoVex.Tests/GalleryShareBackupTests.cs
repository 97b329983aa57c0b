/*
 * Tests the gallery, printing, flipbook bundles, QR sharing, backup and restore, browser import
 * and the About dialog. Interface tests run StudioForm through the Studio helpers. Buttons that
 * open modal windows are clicked through BeginInvoke, and the test then polls for the window by
 * title. Print tests send jobs to the printer named "PDF" and count the pages of the newly written
 * PDF file. QR tests connect to a bridge whose token file and upload folder come from environment
 * variables, with fixed fallbacks. Helpers build browser export files, change flipbook zips in
 * memory and hash files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalvoVex.Native;
using Xunit;

public class GalleryShareBackupTests
{
    /// <summary>
    /// The token is read once for the whole class and trimmed, so a trailing newline in the file
    /// does not become part of it.
    /// </summary>
    static readonly string Token = File.ReadAllText(Environment.GetEnvironmentVariable("TALVOVEX_QR_TOKEN_FILE") ?? "/tmp/talvovex-stubs/qr-token").Trim();
    /// <summary>
    /// The number of files in this folder is compared before and after a test to show that nothing
    /// was uploaded.
    /// </summary>
    static readonly string Uploads = Path.Combine(Environment.GetEnvironmentVariable("TALVOVEX_STUBS") ?? "/tmp/talvovex-stubs", "qr-uploads");

    [Fact]
    public void GalleryPagesTwentyFourAtATimeAndThisEventFilters()
    {
        var store = Studio.StoreWithEvent("Garden Party");
        var other = new BoothEvent { title = "Office Party" }; store.State.events.Add(other); store.Save();
        // Twenty-five captures go to the selected event and one to another event. Moving its
        // createdAt 60000 later makes that one the newest, so it becomes the first tile once all
        // events are shown.
        for (int i = 0; i < 25; i++) store.SaveCapture(Studio.Picture(60, 40, Color.Teal, ImageFormat.Png), store.Selected.id, "photo", "png");
        var latest = store.SaveCapture(Studio.Picture(60, 40, Color.Teal, ImageFormat.Png), other.id, "photo", "png");
        latest.createdAt += 60000; store.Save();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            Studio.Button(form, "Gallery").PerformClick();
            // At 24 tiles per page, 25 captures fill page 1 and leave one tile on page 2, where
            // Next is disabled.
            Assert.Equal(24, Tiles(form).Count); Assert.True(HasLabel(form, "25 saved captures")); Assert.True(HasLabel(form, "Page 1 of 2"));
            Studio.Button(form, "Next").PerformClick();
            Assert.Single(Tiles(form)); Assert.True(HasLabel(form, "Page 2 of 2")); Assert.False(Studio.Button(form, "Next").Enabled);
            Studio.Button(form, "All events").PerformClick();
            // All events counts the 26th capture, and its first page shows the newest capture,
            // which belongs to Office Party.
            Assert.True(HasLabel(form, "26 saved captures")); Assert.Equal(24, Tiles(form).Count);
            Studio.Call<object>(Tiles(form).First(), "OnClick", EventArgs.Empty);
            Assert.True(HasLabel(form, "Capture saved")); Assert.True(HasLabel(form, "Office Party"));
            // New session makes the capture's event active on disk and moves to the Photo Booth
            // page.
            Studio.Button(form, "New session").PerformClick();
            await Task.Yield();
            Assert.Equal(other.id, new NativeStore(store.Root).State.activeEventId);
            Assert.Equal("Photo Booth", Studio.Field<Label>(form, "breadcrumb").Text);
        });
    }

    [Fact]
    public void PrintPhotoSendsOnePageToThePdfPrinterAndRemembersPrinterAndPaper()
    {
        var store = Studio.StoreWithEvent();
        var record = store.SaveCapture(Studio.Picture(1800, 1200, Color.SteelBlue, ImageFormat.Png), store.Selected.id, "photo", "png");
        // A printer saved earlier and removed since gives way to the default printer.
        store.State.printer = "Removed printer"; store.Save();
        // Existing PDFs are listed before the print so the new file can be found afterwards.
        var before = Pdfs();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            form.ShowReview(record);
            Click(form, "Print photo");
            (await Window("Page Setup")).AcceptButton.PerformClick();
            (await Window("Print")).AcceptButton.PerformClick();
            // The status text confirms the job was sent; the printer and paper are checked only
            // after the form has closed and the store has been reopened.
            await Studio.Until(() => Studio.Field<Label>(form, "status").Text.StartsWith("Print job sent to PDF."));
        });
        var saved = new NativeStore(store.Root).State;
        // The form falls back from the missing printer to "PDF" and remembers it together with A4
        // paper and its size.
        Assert.Equal("PDF", saved.printer); Assert.Equal("A4", saved.paperName); Assert.True(saved.paperWidth > 0 && saved.paperHeight > 0);
        Assert.Equal(1, PagesOfNewPdf(before));
    }

    [Fact]
    public void PrintPhotoTakesRememberedOrGuessedPaperAndKeepsSettingsOnCancel()
    {
        var store = Studio.StoreWithEvent();
        // 2480 x 1754 px at 300 dpi is A5 landscape.
        var photo = store.SaveCapture(Studio.Picture(2480, 1754, Color.Olive, ImageFormat.Png), store.Selected.id, "photo", "png");
        // The Executive size is taken from the PDF printer's own list so its width and height
        // match exactly what that printer reports.
        var executive = new PrinterSettings { PrinterName = "PDF" }.PaperSizes.Cast<PaperSize>().Single(p => p.PaperName == "Executive");
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            // Each round opens Page Setup from the review. It either cancels there, or accepts and
            // then cancels the Print dialog, then waits for the windows to close and returns the
            // stored paper name.
            async Task<string> PageSetup(bool ok)
            {
                form.ShowReview(photo); Click(form, "Print photo");
                var setup = await Window("Page Setup");
                if (!ok) setup.CancelButton.PerformClick(); else { setup.AcceptButton.PerformClick(); (await Window("Print")).CancelButton.PerformClick(); }
                await Studio.Until(() => !Application.OpenForms.Cast<Form>().Any(f => f != form && f.Visible));
                return new NativeStore(store.Root).State.paperName;
            }
            // Cancelling Page Setup saves no paper.
            Assert.Equal("", await PageSetup(false));
            // Accepting Page Setup and then cancelling Print still saves the paper that was
            // guessed from the photo's size.
            Assert.Equal("A5", await PageSetup(true));
            // A remembered paper whose name and size match the printer's list is offered again;
            // the form reads the same store object that is changed here.
            store.State.paperName = "Executive"; store.State.paperWidth = executive.Width; store.State.paperHeight = executive.Height;
            Assert.Equal("Executive", await PageSetup(true));
            // A width 20 units off means the remembered paper no longer matches any printer size,
            // so the guess is used again.
            store.State.paperName = "Executive"; store.State.paperWidth = executive.Width + 20;
            Assert.Equal("A5", await PageSetup(true));
        });
    }

    [Fact]
    public void FlipbookExportWritesFramesTwelveSheetsAndInstructions()
    {
        var store = Studio.StoreWithEvent("Flip Night");
        var frame = Studio.Picture(900, 600, Color.Crimson, ImageFormat.Jpeg);
        // Forty-eight identical JPEG frames are bundled with the event and saved as a flipbook
        // capture that has a bundle file.
        var record = store.SaveCapture(Studio.Picture(480, 320, Color.Crimson, ImageFormat.Gif), store.Selected.id, "flipbook", "gif", Flipbook.Bundle(Enumerable.Repeat(frame, 48).ToList(), store.Selected));
        var bundle = store.Resolve(record.bundleFile); var kit = Path.Combine(Studio.TempDir(), "kit.zip");
        Flipbook.Export(bundle, kit);
        using (var zip = ZipFile.OpenRead(kit))
        {
            // Frames are exported unchanged, numbered 001 to 048.
            Assert.All(Enumerable.Range(1, 48), i => Assert.Equal(frame, Bytes(zip, "Frames/" + i.ToString("000") + ".jpg")));
            // 48 frames fill exactly 12 sheets, four cards each, named 01 to 12 and all at 1800 by
            // 1200.
            Assert.Equal(Enumerable.Range(1, 12).Select(p => "PrintSheets/" + p.ToString("00") + ".png"), zip.Entries.Select(e => e.FullName).Where(n => n.StartsWith("PrintSheets/")));
            using (var sheet = Image.FromStream(new MemoryStream(Bytes(zip, "PrintSheets/12.png")))) Assert.Equal(new Size(1800, 1200), sheet.Size);
            Assert.Contains("stack frames 01 through 48", System.Text.Encoding.UTF8.GetString(Bytes(zip, "PRINT-ME.txt")));
        }
        var original = File.ReadAllBytes(bundle);
        // Exporting over the bundle itself is refused, and the bundle's bytes are left unchanged.
        Assert.Equal("Choose a separate export file.", Assert.Throws<InvalidOperationException>(() => Flipbook.Export(bundle, bundle)).Message);
        Assert.Equal(original, File.ReadAllBytes(bundle));
    }

    [Fact]
    public void PrintFlipbookSendsTwelveSheetsToThePdfPrinter()
    {
        var store = Studio.StoreWithEvent("Flip Night");
        var record = store.SaveCapture(Studio.Picture(480, 320, Color.Crimson, ImageFormat.Gif), store.Selected.id, "flipbook", "gif", Flipbook.Bundle(Enumerable.Repeat(Studio.Picture(900, 600, Color.Crimson, ImageFormat.Jpeg), 48).ToList(), store.Selected));
        var before = Pdfs();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            form.ShowReview(record);
            Click(form, "Print flipbook");
            (await Window("Page Setup")).AcceptButton.PerformClick();
            (await Window("Print")).AcceptButton.PerformClick();
            // Waiting until the printer is remembered and every other window has closed means the
            // print job has finished; the longer wait allows for twelve pages.
            await Studio.Until(() => store.State.printer == "PDF" && !Application.OpenForms.Cast<Form>().Any(f => f != form && f.Visible), 120);
        });
        Assert.Equal(12, PagesOfNewPdf(before));
    }

    [Fact]
    public void FlipbookManifestRejectsDamagedBundles()
    {
        var ev = new BoothEvent { title = "Flip" };
        var good = Flipbook.Bundle(Enumerable.Repeat(Studio.Picture(900, 600, Color.Crimson, ImageFormat.Jpeg), 4).ToList(), ev);
        // Each case copies the good bundle, damages it, and returns the message of the
        // InvalidDataException that Manifest throws.
        string Refusal(Action<ZipArchive> damage) => Assert.Throws<InvalidDataException>(() => { using (var zip = new ZipArchive(new MemoryStream(Changed(good, damage)))) Flipbook.Manifest(zip); }).Message;
        // Adding 97 extra entries makes the archive too large to accept.
        Assert.Equal("Invalid flipbook archive.", Refusal(z => { for (int i = 0; i < 97; i++) z.CreateEntry("extra" + i); }));
        // An entry that differs from the frame paths only in letter case is refused.
        Assert.Equal("Invalid flipbook archive.", Refusal(z => z.CreateEntry("FRAMES/001.JPG")));
        // Replacing the manifest with this content is refused as an unsupported bundle.
        Assert.Equal("Unsupported flipbook bundle.", Refusal(z => Write(z, "flipbook.json", "{\"format\":\"talvovex-flipbook\",\"version\":1,\"frames\":4,\"fps\":8,\"width\":1800,\"height\":1200,\"title\":\"Flip\"}")));
        // A bundle missing its last frame is refused.
        Assert.Equal("A flipbook frame is missing or too large.", Refusal(z => z.GetEntry("Frames/004.jpg").Delete()));
        // A bundle without its manifest is refused.
        Assert.Equal("This flipbook bundle is incomplete.", Refusal(z => z.GetEntry("flipbook.json").Delete()));
    }

    [Fact]
    public void FlipbookLastSheetLeavesSpareCardsBlank()
    {
        // Five frames need two sheets; the second sheet, index 1, holds only frame 5.
        var bundle = Flipbook.Bundle(Enumerable.Repeat(Studio.Picture(900, 600, Color.Crimson, ImageFormat.Jpeg), 5).ToList(), new BoothEvent { title = "Flip" });
        using (var zip = new ZipArchive(new MemoryStream(bundle)))
        {
            var manifest = Flipbook.Manifest(zip);
            Assert.Equal(2, Flipbook.Pages(manifest));
            using (var last = Flipbook.Sheet(zip, manifest, 1))
            {
                // On an 1800 by 1200 sheet the four cards are 900 by 600, with centres at (450,
                // 300), (1350, 300), (450, 900) and (1350, 900). Only the first card holds a
                // photo; the other three stay white.
                Assert.NotEqual(Color.White.ToArgb(), last.GetPixel(450, 300).ToArgb());
                foreach (var card in new[] { new Point(1350, 300), new Point(450, 900), new Point(1350, 900) }) Assert.Equal(Color.White.ToArgb(), last.GetPixel(card.X, card.Y).ToArgb());
            }
        }
    }

    [Fact]
    public void QrSetupConnectsOnlyWithTheBridgeToken()
    {
        var store = Studio.StoreWithEvent();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            Studio.Button(form, "Local workspace").PerformClick();
            Click(form, "Set up QR sharing");
            var dialog = await Window("QR sharing setup - TalvoVex");
            var token = Studio.All(dialog).OfType<TextBox>().Single(t => t.AccessibleName == "QR connection token");
            var message = Studio.All(dialog).OfType<Label>().Single(l => l.AccessibleName == "QR setup message");
            // A wrong token fails and leaves the dialog open so the user can try again.
            token.Text = "wrong-" + Token; Studio.Button(dialog, "Connect").PerformClick();
            await Studio.Until(() => message.Text.StartsWith("Could not connect."));
            Assert.True(dialog.Visible);
            // Spaces around the right token are trimmed; the stored token equals the file's token
            // exactly.
            token.Text = " " + Token + " "; Studio.Button(dialog, "Connect").PerformClick();
            await Studio.Until(() => !dialog.Visible);
            Assert.Equal("QR sharing connected. Photos are uploaded only after you choose Share with QR and confirm.", Notice(form));
        });
        Assert.Equal(Token, new NativeStore(store.Root).Auth.cloudToken);
    }

    [Fact]
    public void SharedPhotoIsStoredAtTheBridgeBehindTheGuestLink()
    {
        var store = Studio.StoreWithEvent();
        // The right token is saved before the form starts, so sharing needs no setup.
        store.Auth.cloudToken = Token; store.SaveAuth();
        var record = store.SaveCapture(Studio.Picture(300, 200, Color.Orange, ImageFormat.Png), store.Selected.id, "photo", "png");
        string link = null;
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            form.ShowReview(record);
            Click(form, "Share with QR");
            Answer(await Window("Share softcopy"), "Yes");
            var dialog = await Window("Scan for your softcopy");
            // The guest link comes from the clipboard. Downloading it afterwards, with no proxy,
            // must return the capture's exact bytes.
            Studio.Button(dialog, "Copy guest link").PerformClick(); link = Clipboard.GetText();
            Studio.Button(dialog, "Close").PerformClick();
            await Studio.Until(() => !dialog.Visible);
        });
        using (var client = new WebClient { Proxy = null }) Assert.Equal(File.ReadAllBytes(store.Resolve(record.file)), client.DownloadData(link));
    }

    [Fact]
    public void QrSharingRefusesVideoDeclinedConsentAndAWrongToken()
    {
        var store = Studio.StoreWithEvent();
        // A wrong token is stored so that an upload attempt fails at the bridge.
        store.Auth.cloudToken = "wrong-" + Token; store.SaveAuth();
        var video = store.SaveCapture(new byte[] { 1, 2, 3 }, store.Selected.id, "video", "avi");
        var photo = store.SaveCapture(Studio.Picture(300, 200, Color.Orange, ImageFormat.Png), store.Selected.id, "photo", "png");
        var uploads = Directory.GetFiles(Uploads).Length;
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            // Sharing a video is refused even when ShareQr is called directly, and the review
            // shows no Share with QR button for it.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Studio.Call<Task>(form, "ShareQr", video));
            Assert.StartsWith("Save this video file to share it.", refused.Message);
            form.ShowReview(video); Assert.DoesNotContain(Studio.All(form).OfType<Button>(), b => b.Text == "Share with QR");
            form.ShowReview(photo);
            // Declining consent uploads nothing and re-enables the button.
            Click(form, "Share with QR"); Answer(await Window("Share softcopy"), "No");
            await Studio.Until(() => Studio.Button(form, "Share with QR").Enabled);
            // Accepting with the wrong token ends in the bridge error notice, and the upload
            // folder's file count is unchanged.
            Click(form, "Share with QR"); Answer(await Window("Share softcopy"), "Yes");
            await Studio.Until(() => Notice(form) != "");
            Assert.Equal("Cloud QR bridge could not be reached or rejected the request. Check its configuration and token.", Notice(form));
        });
        Assert.Equal(uploads, Directory.GetFiles(Uploads).Length);
    }

    [Fact]
    public void BackupRestoresEventsCapturesAndFilesIntoANewStudioOnce()
    {
        var store = Studio.StoreWithEvent("Gala");
        var photo = store.SaveCapture(Studio.Picture(300, 200, Color.Orange, ImageFormat.Png), store.Selected.id, "photo", "png");
        var flip = store.SaveCapture(Studio.Picture(480, 320, Color.Crimson, ImageFormat.Gif), store.Selected.id, "flipbook", "gif", Flipbook.Bundle(Enumerable.Repeat(Studio.Picture(900, 600, Color.Crimson, ImageFormat.Jpeg), 4).ToList(), store.Selected));
        // Artwork and backdrop are imported so that the backup must also carry Templates files.
        var art = Path.Combine(Studio.TempDir(), "art.png"); File.WriteAllBytes(art, Studio.Picture(600, 1800, Color.Ivory, ImageFormat.Png));
        store.Selected.design.templateFile = store.ImportTemplate(art); store.Selected.design.customTemplateEnabled = true;
        // A BMP backdrop is stored as PNG, a format the studio's paths accept.
        var backdrop = Path.Combine(Studio.TempDir(), "backdrop.bmp"); File.WriteAllBytes(backdrop, Studio.Picture(64, 48, Color.Blue, ImageFormat.Bmp));
        store.Selected.chroma.backgroundFile = store.ImportTemplate(backdrop); store.Save();
        var backup = Path.Combine(Studio.TempDir(), "studio.talvovex.zip");
        store.Backup(backup);

        var restored = new NativeStore(Studio.TempDir());
        // The first restore into an empty studio returns 2, matching the two captures; a second
        // restore of the same backup returns 0 and adds no duplicates.
        Assert.Equal(2, restored.Restore(backup));
        Assert.Equal(0, restored.Restore(backup));
        var reopened = new NativeStore(restored.Root);
        Assert.Equal(new[] { "Gala" }, reopened.State.events.Select(e => e.title));
        Assert.Equal(new[] { photo.id, flip.id }, reopened.State.captures.Select(c => c.id));
        // Every referenced file, including the flipbook bundle and both template files, is
        // restored byte for byte under the same stored path.
        foreach (var file in new[] { photo.file, flip.file, flip.bundleFile, store.Selected.design.templateFile, store.Selected.chroma.backgroundFile })
            Assert.Equal(File.ReadAllBytes(store.Resolve(file)), File.ReadAllBytes(reopened.Resolve(file)));
    }

    [Fact]
    public void RestoreRefusesAZipWithoutStudioDataAndPathsOutsideTheFolder()
    {
        var store = Studio.StoreWithEvent("Kept");
        var dir = Studio.TempDir();
        var plain = Path.Combine(dir, "plain.zip");
        using (var zip = ZipFile.Open(plain, ZipArchiveMode.Create)) Write(zip, "notes.txt", "hello");
        // A zip without studio data is refused.
        Assert.Equal("This is not a TalvoVex studio backup.", Assert.Throws<InvalidDataException>(() => store.Restore(plain)).Message);

        // The state's template path and a zip entry both point one folder above the studio root.
        var state = new NativeState(); var ev = new BoothEvent { title = "Escape" }; ev.design.customTemplateEnabled = true; ev.design.templateFile = "../escape.png"; state.events.Add(ev);
        var outside = Path.Combine(dir, "outside.zip");
        using (var zip = ZipFile.Open(outside, ZipArchiveMode.Create)) { Write(zip, "studio.json", NativeStore.Json().Serialize(state)); Write(zip, "../escape.png", "x"); }
        // The escaping entry is refused, no file appears beside the studio folder, and the studio
        // keeps its original event.
        Assert.Equal("A file is outside the studio folder.", Assert.Throws<InvalidDataException>(() => store.Restore(outside)).Message);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(store.Root), "escape.png")));
        Assert.Equal(new[] { "Kept" }, new NativeStore(store.Root).State.events.Select(e => e.title));
    }

    [Fact]
    public void BrowserImportAddsMediaReencodesArtworkAndKeepsActivation()
    {
        var store = Studio.StoreWithEvent();
        // An existing key and installation id are recorded; importing with false must leave both
        // as they were.
        store.Auth.key = Studio.Key; store.SaveAuth(); var installation = store.Auth.installationId;
        var photo = Studio.Picture(300, 200, Color.Orange, ImageFormat.Jpeg);
        var source = Export(e => e.installationId = "SB-" + Guid.NewGuid().ToString().ToUpperInvariant(), photo);
        // One event is imported. Its JPEG layout is stored as PNG under a 32-hex-digit name, while
        // the photo's bytes are kept unchanged.
        Assert.Equal(1, store.ImportBrowser(source, false));
        var reopened = new NativeStore(store.Root);
        var ev = reopened.State.events.Single(e => e.title == "Browser Event");
        Assert.Matches("^Templates/[0-9a-f]{32}\\.png$", ev.design.templateFile);
        using (var art = Image.FromFile(reopened.Resolve(ev.design.templateFile))) Assert.Equal(ImageFormat.Png.Guid, art.RawFormat.Guid);
        var capture = reopened.State.captures.Single(c => c.eventId == ev.id);
        Assert.Equal(photo, File.ReadAllBytes(reopened.Resolve(capture.file)));
        Assert.Equal(Studio.Key, reopened.Auth.key); Assert.Equal(installation, reopened.Auth.installationId);
    }

    [Fact]
    public void BrowserImportRefusesWrongVersionAndInvalidActivationWritingNothing()
    {
        var photo = Studio.Picture(300, 200, Color.Orange, ImageFormat.Jpeg);
        var store = new NativeStore(Studio.TempDir());
        var installation = store.Auth.installationId;
        // Version 2 is refused with the same message as a wrong format.
        Assert.Equal("Choose the export from TalvoVex's browser migration tool.", Assert.Throws<InvalidDataException>(() => store.ImportBrowser(Export(e => e.version = 2, photo), false)).Message);
        // With true, the export's activation is checked: an installation id that is not a GUID, or
        // a license key that is too short, is refused.
        Assert.Equal("Invalid activation in the export.", Assert.Throws<InvalidDataException>(() => store.ImportBrowser(Export(e => e.installationId = "SB-not-an-id", photo), true)).Message);
        Assert.Equal("Invalid activation in the export.", Assert.Throws<InvalidDataException>(() => store.ImportBrowser(Export(e => { e.installationId = "SB-" + Guid.NewGuid().ToString().ToUpperInvariant(); e.licenseKey = "SB2.short"; }, photo), true)).Message);
        store.Auth.key = Studio.Key; store.SaveAuth();
        // With true, an installation that already has a key refuses any activation from the
        // export.
        Assert.StartsWith("This desktop installation already has an activation key.", Assert.Throws<InvalidOperationException>(() => store.ImportBrowser(Export(e => e.installationId = "SB-" + Guid.NewGuid().ToString().ToUpperInvariant(), photo), true)).Message);
        var reopened = new NativeStore(store.Root);
        // After all four refusals no events, captures or files have been written, and the
        // activation is unchanged.
        Assert.Empty(reopened.State.events); Assert.Empty(reopened.State.captures);
        Assert.Empty(Directory.GetFiles(Path.Combine(store.Root, "Photos"))); Assert.Empty(Directory.GetFiles(Path.Combine(store.Root, "Templates")));
        Assert.Equal(installation, reopened.Auth.installationId); Assert.Equal(Studio.Key, reopened.Auth.key);
    }

    [Fact]
    public void AboutShowsTheExecutableHashUnsignedAndTheNotices()
    {
        var program = typeof(StudioForm).Assembly.Location;
        var identity = ReleaseIdentity.Read(program);
        // The hash read from the program equals an independent SHA-256 of the same file, and the
        // status reports that the file is not signed.
        Assert.Equal(Sha256(program), identity.Hash); Assert.Equal("NotSigned", identity.Status);
        string notices;
        using (var reader = new StreamReader(typeof(StudioForm).Assembly.GetManifestResourceStream("TalvoVex.NOTICES.txt"))) notices = reader.ReadToEnd();
        Assert.False(string.IsNullOrWhiteSpace(notices));
        var store = Studio.StoreWithEvent();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            Studio.Button(form, "Local workspace").PerformClick();
            Click(form, "About, privacy & payments");
            var about = await Window("About TalvoVex");
            var hash = Studio.All(about).OfType<TextBox>().Single(t => t.AccessibleName == "Executable SHA-256");
            // The About dialog fills in the hash after it opens, so the test waits for the text
            // before comparing it with a hash of Application.ExecutablePath.
            await Studio.Until(() => hash.Text != "");
            Assert.Equal(Sha256(Application.ExecutablePath), hash.Text);
            Assert.Equal("This release is not digitally signed.", Studio.All(about).OfType<Label>().Single(l => l.AccessibleName == "Release signature").Text);
            Studio.Button(about, "Close").PerformClick(); await Studio.Until(() => !about.Visible);
            Click(form, "Third-party notices");
            var dialog = await Window("Third-party notices");
            // The notices dialog shows the embedded text exactly.
            Assert.Equal(notices, Studio.All(dialog).OfType<TextBox>().Single().Text);
            dialog.Close(); await Studio.Until(() => !dialog.Visible);
        });
    }

    // Clicks after the current step, as a person would, so a modal window it opens leaves the test running.
    static void Click(Control root, string text) { var button = Studio.Button(root, text); button.BeginInvoke((Action)button.PerformClick); }

    /// <summary>
    /// Polls until a visible form with this exact title exists, and returns it.
    /// </summary>
    static async Task<Form> Window(string title)
    {
        Form found = null;
        await Studio.Until(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == title)) != null);
        return found;
    }

    /// <summary>
    /// Ampersands are removed before matching because button text can contain mnemonic markers.
    /// </summary>
    static void Answer(Form box, string choice) => Studio.All(box).OfType<Button>().First(b => b.Text.Replace("&", "") == choice).PerformClick();

    /// <summary>
    /// Reads the text of the workflow notice's "Workspace message" label; an empty string means no
    /// notice is shown.
    /// </summary>
    static string Notice(StudioForm form) => Studio.All(Studio.Field<WorkflowNotice>(form, "workflowNotice")).OfType<Label>().Single(l => l.AccessibleName == "Workspace message").Text;

    static List<MediaTile> Tiles(StudioForm form) => Studio.All(form).OfType<MediaTile>().ToList();

    static bool HasLabel(Control root, string text) => Studio.All(root).OfType<Label>().Any(l => l.Text == text);

    /// <summary>
    /// Builds a valid one-event export with a custom template, one JPEG photo and one JPEG layout,
    /// both given as base64 data URLs. It applies change, then writes the export to a new JSON
    /// file.
    /// </summary>
    static string Export(Action<BrowserExport> change, byte[] photo)
    {
        var ev = new BoothEvent { title = "Browser Event" }; ev.design.customTemplateEnabled = true;
        var export = new BrowserExport { format = "talvovex-native-import", version = 1, events = new List<BoothEvent> { ev },
            media = new List<BrowserMedia> { new BrowserMedia { id = "media1", eventId = ev.id, type = "photo", ext = "jpg", createdAt = 1, data = "data:image/jpeg;base64," + Convert.ToBase64String(photo) } },
            layouts = new List<BrowserLayout> { new BrowserLayout { eventId = ev.id, data = "data:image/jpeg;base64," + Convert.ToBase64String(Studio.Picture(600, 1800, Color.Ivory, ImageFormat.Jpeg)) } } };
        change(export);
        var file = Path.Combine(Studio.TempDir(), "export.talvovex.json"); File.WriteAllText(file, NativeStore.Json().Serialize(export)); return file;
    }

    static byte[] Changed(byte[] bundle, Action<ZipArchive> change)
    {
        // The bundle is copied into a growable stream, and Update mode is opened with leaveOpen
        // set. Disposing the archive writes the changes while keeping the stream readable for
        // ToArray.
        var stream = new MemoryStream(); stream.Write(bundle, 0, bundle.Length);
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Update, true)) change(zip);
        return stream.ToArray();
    }

    static void Write(ZipArchive zip, string name, string text)
    {
        // In Update mode an existing entry is deleted first so the archive never holds two entries
        // with the same name.
        if (zip.Mode == ZipArchiveMode.Update) zip.GetEntry(name)?.Delete();
        using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
    }

    static byte[] Bytes(ZipArchive zip, string name)
    {
        using (var input = zip.GetEntry(name).Open()) using (var copy = new MemoryStream()) { input.CopyTo(copy); return copy.ToArray(); }
    }

    static string Sha256(string file)
    {
        // Produces lowercase hex with no separators, the form compared against the program's own
        // hash text.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
    }

    // cups-pdf writes to ~/PDF for a known user and to /var/spool/cups-pdf/ANONYMOUS otherwise.
    static string[] Pdfs() => new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF"), "/var/spool/cups-pdf/ANONYMOUS" }
        .Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, "*.pdf")).ToArray();

    /// <summary>
    /// Waits for a PDF that was not in the earlier list, then waits for the file to contain %%EOF
    /// so it is read only once fully written.
    /// </summary>
    static int PagesOfNewPdf(string[] before)
    {
        string pdf = null;
        Studio.Until(() => (pdf = Pdfs().Except(before).FirstOrDefault()) != null, 120).GetAwaiter().GetResult();
        string text = null;
        // ISO-8859-1 maps each byte to one character, so the binary file can be searched as text.
        Studio.Until(() => { text = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(pdf)); return text.Contains("%%EOF"); }).GetAwaiter().GetResult();
        // Counts /Type /Page objects; the lookahead excludes /Pages, the page-tree node, so the
        // count is the number of pages.
        return Regex.Matches(text, @"/Type\s*/Page(?!s)").Count;
    }
}
