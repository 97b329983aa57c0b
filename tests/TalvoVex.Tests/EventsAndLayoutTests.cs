/*
 * Drives the studio's Windows Forms window end to end through the Studio helpers. Each interface
 * test builds a store, runs the form under a licence, then clicks buttons, sets fields and reaches
 * private fields and methods by name. It then checks both the controls and a freshly opened
 * NativeStore on the same Root, so the tests confirm what was written to disk and not only what
 * the form holds in memory. The remaining tests call import, validation and Composer frame code
 * directly, without a form. Shared helpers answer the event dialog, replace the unsaved-changes
 * prompt, find controls by accessible name or first item, simulate mouse drags on the layout
 * canvas and write small PNG files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalvoVex.Native;
using Xunit;

public class EventsAndLayoutTests
{
    [Fact]
    public void EventsPageCreatesSearchesSelectsAndEditsEvents()
    {
        // The store starts with one event, which is also the selected one, so garden can later be
        // matched against the stored activeEventId.
        var store = Studio.StoreWithEvent("Garden Party");
        var garden = store.Selected;
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            // Answer is started before the click so it is already polling for the dialog when the
            // click opens it; awaiting created afterwards waits until the dialog has been filled
            // and saved.
            var created = Answer(title => title.Text = "Winter Ball");
            Studio.Button(form, "New Event").PerformClick();
            await created;
            // After a new event is saved, the form's private page field reads "booth", so creating
            // an event moves straight on to the booth page.
            Assert.Equal("booth", Studio.Field<string>(form, "page"));
            // Opening a second NativeStore on the same Root rereads saved data, which shows the
            // new event was persisted and made the selected one.
            Assert.Equal("Winter Ball", new NativeStore(store.Root).Selected.title);

            Studio.Button(form, "Events").PerformClick();
            var hero = Studio.All(form).OfType<EventHero>().Single();
            Assert.Equal("Selected event: Winter Ball", hero.AccessibleName);
            Assert.Equal(new Size(143, 430), Studio.Field<Bitmap>(hero, "preview").Size);

            var search = Studio.All(form).OfType<TextBox>().Single(t => t.AccessibleName == "Search events");
            // The search ignores case: "GARDEN" keeps "Garden Party" and drops "Winter Ball", and
            // the new-event tile is hidden while a search is active.
            search.Text = "GARDEN";
            Assert.Equal(new[] { "Garden Party" }, Studio.All(form).OfType<EventTile>().Select(t => t.AccessibleName));
            Assert.Empty(Studio.All(form).OfType<NewEventTile>());
            // A search with no matches shows a message label instead of an empty grid.
            search.Text = "nothing";
            Assert.Contains(Studio.All(form).OfType<Label>(), l => l.Text == "No events match your search.");

            // Choosing an item in the event combo is enough to make it the active event on disk
            // and to rebuild the hero for it.
            Studio.Field<ComboBox>(form, "eventChoice").SelectedItem = garden;
            Assert.Equal(garden.id, new NativeStore(store.Root).State.activeEventId);
            Assert.Equal("Selected event: Garden Party", Studio.All(form).OfType<EventHero>().Single().AccessibleName);

            var edited = Answer(title => title.Text = "Garden Gala");
            // EditEvent is private, so it is invoked by name; the Answer task started just above
            // fills and saves the dialog it opens.
            Studio.Call<object>(form, "EditEvent", garden);
            await edited;
            // Titles are sorted before comparing because the test does not rely on the order of
            // the stored event list.
            Assert.Equal(new[] { "Garden Gala", "Winter Ball" }, new NativeStore(store.Root).State.events.Select(e => e.title).OrderBy(t => t));
            // The combo text shows the renamed event, so an edit refreshes the combo as well as
            // the store.
            Assert.Equal("Garden Gala", Studio.Field<ComboBox>(form, "eventChoice").Text);
        });
    }

    [Fact]
    public void EventSettingsSaveWithTheButtonWithCtrlSAndWhenLeaving()
    {
        var store = Studio.StoreWithEvent("Garden Party");
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            await Task.Yield();
            // Three save paths are tested in turn: the Save event button, Ctrl+S, and the prompt
            // shown when leaving the page with unsaved edits.
            Studio.Button(form, "Event Settings").PerformClick();
            var view = Studio.All(form).OfType<EventSettingsView>().Single();
            Input(view, "Event name").Text = "Rooftop Party";
            Studio.Button(view, "Save event").PerformClick();
            Assert.Equal("Rooftop Party", new NativeStore(store.Root).Selected.title);
            Assert.Equal("Rooftop Party", Studio.Field<ComboBox>(form, "eventChoice").Text);

            Input(view, "Print caption").Text = "Thanks for coming";
            var message = new Message();
            // ProcessCmdKey is called directly with an empty Message; returning true means the
            // form handled Ctrl+S, which saves the Print caption field into the event's footer.
            Assert.True(Studio.Call<bool>(form, "ProcessCmdKey", message, Keys.Control | Keys.S));
            Assert.Equal("Thanks for coming", new NativeStore(store.Root).Selected.footer);

            var asked = new List<string>();
            // Confirm replaces the form's unsaved-changes prompt; each name it is asked about is
            // recorded and the answer is always Yes.
            Confirm(form, name => { asked.Add(name); return DialogResult.Yes; });
            Input(view, "Event name").Text = "Night Party";
            // Leaving with an unsaved name asks exactly once, naming "event settings"; the Yes
            // answer saves before the page changes to "events".
            Studio.Button(form, "Events").PerformClick();
            Assert.Equal(new[] { "event settings" }, asked);
            Assert.Equal("events", Studio.Field<string>(form, "page"));
            Assert.Equal("Night Party", new NativeStore(store.Root).Selected.title);
        });
    }

    [Fact]
    public void EventSettingsRefuseABlankNameAndKeepOrDiscardEditsOnLeaving()
    {
        var store = Studio.StoreWithEvent("Garden Party");
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            await Task.Yield();
            Studio.Button(form, "Event Settings").PerformClick();
            var view = Studio.All(form).OfType<EventSettingsView>().Single();
            // A name of spaces only counts as blank.
            Input(view, "Event name").Text = "   ";
            Studio.Button(view, "Save event").PerformClick();
            // The refusal is shown as a label inside the view, and the stored title is left
            // unchanged.
            Assert.Contains(Studio.All(view).OfType<Label>(), l => l.Text == "Enter an event name before saving.");
            Assert.Equal("Garden Party", new NativeStore(store.Root).Selected.title);

            var answer = DialogResult.Cancel;
            // The prompt returns whatever answer holds at the time it is called, so changing
            // answer below changes how each next navigation is resolved.
            Confirm(form, name => answer);
            Studio.Button(form, "Events").PerformClick();
            // Cancel keeps the form on the settings page and keeps the same view alive, with its
            // edits.
            Assert.Equal("settings", Studio.Field<string>(form, "page"));
            Assert.False(view.IsDisposed);

            answer = DialogResult.Yes;
            // Yes tries to save, but the blank name is still refused, so the form stays on the
            // settings page.
            Studio.Button(form, "Events").PerformClick();
            Assert.Equal("settings", Studio.Field<string>(form, "page"));

            answer = DialogResult.No;
            // No discards the edits and navigates; the stored title is still the one from before
            // the blank name was typed.
            Studio.Button(form, "Events").PerformClick();
            Assert.Equal("events", Studio.Field<string>(form, "page"));
            Assert.Equal("Garden Party", new NativeStore(store.Root).Selected.title);
        });
    }

    [Fact]
    public void ExportedEventSettingsImportWithArtworkAndChromaBackground()
    {
        var source = Studio.StoreWithEvent("Garden Party");
        var ev = source.Selected;
        // ImportTemplate copies the picture into the store and returns the stored path that later
        // goes through Resolve; red artwork and a blue background make the two files easy to tell
        // apart after import.
        ev.design.templateFile = source.ImportTemplate(Png(Color.Red)); ev.design.customTemplateEnabled = true;
        ev.chroma.backgroundFile = source.ImportTemplate(Png(Color.Blue)); source.Save();
        var file = Path.Combine(Studio.TempDir(), "TalvoVex-events.talvovex.json");
        source.ExportSettings(file);

        var target = Studio.StoreWithEvent("Local Event");
        target.ImportBrowser(file, false);
        // The imported event keeps its source id and is added beside the target's own event rather
        // than replacing it.
        var imported = new NativeStore(target.Root).State.events.Single(e => e.id == ev.id);
        Assert.Equal(new[] { "Garden Party", "Local Event" }, new NativeStore(target.Root).State.events.Select(e => e.title).OrderBy(t => t));
        Assert.True(imported.design.customTemplateEnabled);
        // Reading pixel (1,1) checks that the artwork's content was carried over, not just that a
        // file path was set.
        using (var art = Composer.Load(target.Resolve(imported.design.templateFile))) Assert.Equal(Color.Red.ToArgb(), art.GetPixel(1, 1).ToArgb());
        using (var back = Composer.Load(target.Resolve(imported.chroma.backgroundFile))) Assert.Equal(Color.Blue.ToArgb(), back.GetPixel(1, 1).ToArgb());
    }

    [Fact]
    public void ImportRefusesAnotherFormatAndMissingArtworkWithoutChanges()
    {
        var target = Studio.StoreWithEvent("Local Event");
        var file = Path.Combine(Studio.TempDir(), "events.talvovex.json");
        // The factory returns a fresh, valid export on each call, so each case below changes
        // exactly one thing.
        Func<BrowserExport> export = () => new BrowserExport { format = "talvovex-native-import", version = 1, events = new List<BoothEvent> { new BoothEvent { title = "Imported" } }, media = new List<BrowserMedia>(), layouts = new List<BrowserLayout>() };

        var wrong = export(); wrong.format = "other";
        File.WriteAllText(file, NativeStore.Json().Serialize(wrong));
        // A format string other than the expected one is refused before anything else is checked.
        Assert.Equal("Choose the export from TalvoVex's browser migration tool.", Assert.Throws<InvalidDataException>(() => target.ImportBrowser(file, false)).Message);

        // An event that turns on a custom template while the export's layouts list is empty is
        // refused.
        var noArtwork = export(); noArtwork.events[0].design.customTemplateEnabled = true;
        File.WriteAllText(file, NativeStore.Json().Serialize(noArtwork));
        Assert.Equal("A custom layout is missing from the export.", Assert.Throws<InvalidDataException>(() => target.ImportBrowser(file, false)).Message);

        // An event that names a chroma background with no matching media entry is refused.
        var noBackground = export(); noBackground.events[0].chroma.backgroundFile = "Templates/background.png";
        File.WriteAllText(file, NativeStore.Json().Serialize(noBackground));
        Assert.Equal("A chroma background is missing from the export.", Assert.Throws<InvalidDataException>(() => target.ImportBrowser(file, false)).Message);

        // After all three refusals the target still holds only its own event and its Templates
        // folder is empty, so each import is checked before anything is written.
        Assert.Equal(new[] { "Local Event" }, new NativeStore(target.Root).State.events.Select(e => e.title));
        Assert.Empty(Directory.GetFiles(Path.Combine(target.Root, "Templates")));
    }

    [Fact]
    public void OverviewCountsEventsCapturesAndPhotoPrints()
    {
        var store = Studio.StoreWithEvent("Garden Party");
        var other = new BoothEvent { title = "Winter Ball" }; store.State.events.Add(other); store.Save();
        // Three captures are saved across two events: "photo" and "photoman" count as photo
        // prints, while "gif" counts only toward the capture total, which gives the expected 2, 3
        // and 2.
        store.SaveCapture(new byte[] { 1 }, store.Selected.id, "photo", "png");
        store.SaveCapture(new byte[] { 1 }, other.id, "photoman", "jpg");
        store.SaveCapture(new byte[] { 1 }, other.id, "gif", "gif");
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            await Task.Yield();
            Studio.Call<object>(form, "Navigate", "overview");
            var tiles = Studio.All(form).OfType<StatTile>().ToDictionary(t => t.Caption, t => t.Value);
            Assert.Equal("2", tiles["Events"]);
            Assert.Equal("3", tiles["Captures"]);
            Assert.Equal("2", tiles["Photo prints"]);
        });
    }

    [Fact]
    public void PrintLayoutEditorSavesTheDesignAndReopensIt()
    {
        var store = Studio.StoreWithEvent("Garden Party");
        // Custom artwork is enabled up front so the editor's Remove button has something to turn
        // off.
        store.Selected.design.templateFile = store.ImportTemplate(Png(Color.Red)); store.Selected.design.customTemplateEnabled = true; store.Save();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            await Task.Yield();
            Studio.Button(form, "Print Layout").PerformClick();
            var editor = Studio.All(form).OfType<LayoutEditorView>().Single();
            // Each section button is clicked before its controls are used below.
            foreach (var section in new[] { "Personalize your print", "Frame border", "Move & resize photos", "Custom artwork" }) Studio.Button(editor, section).PerformClick();
            // OnClick on the grid layout choice is invoked by name to pick that layout without a
            // real mouse click.
            Studio.Call<object>(Studio.All(editor).OfType<LayoutChoice>().Single(c => c.LayoutName == "grid"), "OnClick", EventArgs.Empty);
            Studio.Button(editor, "Rotate").PerformClick();
            // Combos are found by their first item. Together with the steps around them, they give
            // the values asserted after saving: Rotate gives "landscape", index 3 gives 4 shots,
            // index 1 gives theme "noir", index 0 gives font "serif", the numeric field gives size
            // 40, one Right key on the border slider gives frame width 6, and Remove sets
            // customTemplateEnabled to false.
            Combo(editor, "1 photo").SelectedIndex = 3;
            Combo(editor, "Ivory").SelectedIndex = 1;
            Combo(editor, "Classic serif").SelectedIndex = 0;
            Studio.All(editor).OfType<TextBox>().Single(t => t.Text == "A MOMENT TO REMEMBER").Text = "See you soon";
            Studio.All(editor).OfType<NumericUpDown>().Single().Value = 40;
            Studio.Call<object>(Slider(editor, "Border width"), "OnKeyDown", new KeyEventArgs(Keys.Right));
            Studio.Button(editor, "Remove").PerformClick();

            // The first frame's position and width are recorded before any drag so the later check
            // can compare against them.
            var canvas = editor.Canvas; var before = Composer.Frames(editor.Value)[0];
            var (x, y, w) = (before.x, before.y, before.w);
            var box = canvas.FrameBounds(0);
            // Dragging from the frame's centre by (20, 10) moves it right and down.
            Drag(canvas, new Point((int)(box.X + box.Width / 2), (int)(box.Y + box.Height / 2)), 20, 10);
            box = canvas.FrameBounds(0);
            // Bounds are reread after the move; dragging the bottom-right corner by 15 then widens
            // the frame.
            Drag(canvas, new Point((int)box.Right, (int)box.Bottom), 15, 0);
            // Adjust image switches the canvas so the next drag pans the photo inside the frame,
            // giving panX > 0.
            Studio.Button(editor, "Adjust image").PerformClick();
            Drag(canvas, new Point((int)(box.X + box.Width / 2), (int)(box.Y + box.Height / 2)), 10, 0);
            var frame = Composer.Frames(editor.Value)[0];
            Assert.True(frame.x > x && frame.y > y && frame.w > w && frame.panX > 0, "frame not moved, resized and panned");
            Assert.True(editor.HasUnsavedChanges);

            Studio.Button(editor, "Save print design").PerformClick();
            Assert.False(editor.HasUnsavedChanges);
            var design = Design(editor.Value);
            Assert.Equal(new object[] { "grid", "landscape", 4, "noir", "#1b1b1b", "See you soon", "serif", 40d, 6d, false }, design.Take(10));
            // The saved design equals the store's selected event field for field, frames included.
            Assert.Equal(design, Design(new NativeStore(store.Root).Selected));

            // Leaving and coming back rebuilds the editor from stored data; it matches the saved
            // design and reports no unsaved changes, so no prompt was needed to leave.
            Studio.Button(form, "Events").PerformClick();
            Studio.Button(form, "Print Layout").PerformClick();
            var reopened = Studio.All(form).OfType<LayoutEditorView>().Single();
            Assert.Equal(design, Design(reopened.Value));
            Assert.False(reopened.HasUnsavedChanges);
        });
    }

    [Fact]
    public void SamplePngStopsQuietlyWithoutLicenceAndRendersThePaperSize()
    {
        var store = Studio.StoreWithEvent("Garden Party");
        // The first run uses ServiceLicense; Sample PNG then sends the user to the subscription
        // page with no extra window and no workflow notice.
        Studio.Run(store, Studio.ServiceLicense(store), async form =>
        {
            await Task.Yield();
            Studio.Button(form, "Print Layout").PerformClick();
            Studio.Button(form, "Sample PNG").PerformClick();
            await Studio.Until(() => Studio.Field<string>(form, "page") == "subscription");
            Assert.DoesNotContain(Application.OpenForms.OfType<Form>(), f => f != form && f.Visible);
            Assert.False(Studio.Field<WorkflowNotice>(form, "workflowNotice").Visible);
        });

        // The second run uses a landscape grid under an active licence, and the rendered sample
        // must come out 1800 by 1200.
        store.Selected.layout = "grid"; store.Selected.design.orientation = "landscape"; store.Save();
        Studio.Run(store, Studio.ActiveLicense(store), async form =>
        {
            await Task.Yield();
            Studio.Button(form, "Print Layout").PerformClick();
            var editor = Studio.All(form).OfType<LayoutEditorView>().Single();
            // VerifyOperation is private and asynchronous, so it is called by name and its Task
            // awaited; it must pass before the sample is rendered.
            Assert.True(await Studio.Call<Task<bool>>(form, "VerifyOperation", CancellationToken.None));
            using (var sample = Composer.Render(editor.Value, null, store, true))
            using (var png = new MemoryStream(Composer.Png(sample)))
            using (var image = Image.FromStream(png))
                Assert.Equal(new Size(1800, 1200), image.Size);
        });
    }

    [Fact]
    public void StoreValidationClampsUpgradesAndRefusesDamage()
    {
        var dir = Studio.TempDir();
        // Old data on disk with version 1, an unknown layout, out-of-range shots, countdown and
        // tolerance, and a null design.
        File.WriteAllText(Path.Combine(dir, "studio.json"), "{\"version\":1,\"events\":[{\"id\":\"e1\",\"title\":\"Old\",\"layout\":\"poster\",\"shots\":9,\"countdown\":0,\"design\":null,\"chroma\":{\"tolerance\":900}}],\"captures\":[]}");
        var loaded = new NativeStore(dir).State; var ev = loaded.events.Single();
        // Loading upgrades the data instead of refusing it: version becomes 2, "poster" becomes
        // "strip", 9 shots drops to 4, countdown 0 rises to 1, tolerance 900 drops to 160, and a
        // design with frame layouts replaces the null.
        Assert.Equal(new object[] { 2, "strip", 4, 1, 160d }, new object[] { loaded.version, ev.layout, ev.shots, ev.countdown, ev.chroma.tolerance });
        Assert.NotNull(ev.design.frameLayouts);

        // Each case starts from a fresh valid state with one event whose id is "e1", and changes
        // one thing.
        Func<NativeState> state = () => { var s = new NativeState(); s.events.Add(new BoothEvent { id = "e1" }); return s; };
        // An id containing a path segment is refused.
        var badId = state(); badId.events[0].id = "../e1";
        Assert.Equal("Invalid event data.", Assert.Throws<InvalidDataException>(() => NativeStore.ValidateState(badId)).Message);
        // A capture whose eventId names no event is refused as gallery damage.
        var orphan = state(); orphan.captures.Add(new CaptureRecord { eventId = "gone", file = "Photos/a.png" });
        Assert.Equal("Invalid gallery data.", Assert.Throws<InvalidDataException>(() => NativeStore.ValidateState(orphan)).Message);
        // Version 3 is newer than the version 2 that loading produces, so it is refused.
        var future = state(); future.version = 3;
        Assert.Equal("Unsupported studio data.", Assert.Throws<InvalidDataException>(() => NativeStore.ValidateState(future)).Message);
    }

    [Fact]
    public void FramesFollowEachLayoutAndKeepToThePaper()
    {
        // Frames are percentages of the paper, from 0 to 100 on each axis, built by
        // Composer.Frames from layout, shot count and orientation.
        Func<string, int, string, List<PhotoFrame>> frames = (layout, shots, orientation) =>
        { var e = new BoothEvent { layout = layout, shots = shots }; e.design.orientation = orientation; return Composer.Frames(e); };
        var strip = frames("strip", 3, "portrait");
        // In a portrait strip, all frames share one x, each is wider than 80 percent, and each one
        // starts below the previous one's bottom.
        Assert.True(strip.All(f => Math.Abs(f.x - strip[0].x) < 1e-9 && f.w > 80) && strip[1].y > strip[0].y + strip[0].h);
        var grid = frames("grid", 4, "portrait");
        // A grid of 4 is two rows of two: frames 0 and 1 share a row, 0 and 2 share a column, and
        // there are gaps between them.
        Assert.Equal(grid[0].y, grid[1].y); Assert.Equal(grid[0].x, grid[2].x); Assert.True(grid[1].x > grid[0].x + grid[0].w && grid[2].y > grid[0].y + grid[0].h);
        // The grid frame width is a fixed share of the paper: 520 of 1200 units, which is about
        // 43.33 percent.
        Assert.Equal(520 / 1200d * 100, grid[0].w, 6);
        var classic = frames("classic", 3, "portrait");
        // Portrait classic has one wide frame above two side by side; the landscape version has
        // one large frame beside two stacked frames.
        Assert.True(classic[0].w > 80 && classic[1].y == classic[2].y && classic[2].x > classic[1].x);
        var wide = frames("classic", 3, "landscape");
        Assert.True(wide[0].h > wide[1].h && wide[1].x == wide[2].x && wide[2].y > wide[1].y);
        var row = frames("strip", 2, "landscape");
        // A landscape strip lays its frames out in a single row.
        Assert.True(row[0].y == row[1].y && row[1].x > row[0].x + row[0].w);
        // Every default frame, including a single-shot grid, stays inside the paper, with 1e-9
        // allowed for floating-point error.
        foreach (var f in strip.Concat(grid).Concat(classic).Concat(wide).Concat(row).Concat(frames("grid", 1, "portrait")))
            Assert.True(f.x >= 0 && f.y >= 0 && f.x + f.w <= 100 + 1e-9 && f.y + f.h <= 100 + 1e-9);

        var ev = new BoothEvent { layout = "grid", shots = 2 };
        // The stored list is kept as the same instance and repaired in place. x 95 with w 10 is
        // pulled back to 90 so it ends at 100, y -5 becomes 0, h 200 becomes 100, zoom 9 becomes
        // 3, a NaN panX becomes -100, and the null entry is replaced by the default second frame.
        ev.design.frameLayouts["grid-2"] = new List<PhotoFrame> { new PhotoFrame(95, -5, 10, 200) { zoom = 9, panX = double.NaN }, null };
        var kept = Composer.Frames(ev);
        Assert.Same(ev.design.frameLayouts["grid-2"], kept);
        Assert.Equal(new[] { 90d, 0, 10, 100, 3, -100 }, new[] { kept[0].x, kept[0].y, kept[0].w, kept[0].h, kept[0].zoom, kept[0].panX });
        Assert.Equal(Composer.DefaultFrames(ev)[1].x, kept[1].x);
        // A stored list whose length does not match the 2 shots is not used, so the default two
        // frames come back.
        ev.design.frameLayouts["grid-2"] = new List<PhotoFrame> { new PhotoFrame(1, 1, 50, 50) };
        Assert.Equal(2, Composer.Frames(ev).Count);
    }

    /// <summary>Answers the next event dialog with the given title, as a person typing and choosing Save event.</summary>
    static async Task Answer(Action<TextBox> title)
    {
        // Polls until an event dialog is visible; the dialog's title box is the one text box whose
        // MaxLength is 80.
        await Studio.Until(() => Application.OpenForms.OfType<EventDialog>().Any(d => d.Visible));
        var dialog = Application.OpenForms.OfType<EventDialog>().Single();
        title(Studio.All(dialog).OfType<TextBox>().First(t => t.MaxLength == 80));
        Studio.Button(dialog, "Save event").PerformClick();
    }

    /// <summary>
    /// Replaces the form's private confirmUnsaved delegate by reflection, so tests answer the
    /// unsaved-changes prompt without a message box.
    /// </summary>
    static void Confirm(StudioForm form, Func<string, DialogResult> answer) =>
        typeof(StudioForm).GetField("confirmUnsaved", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, answer);

    /// <summary>
    /// Labels are skipped because a label can carry the same accessible name as the input it
    /// describes.
    /// </summary>
    static Control Input(Control view, string name) => Studio.All(view).First(c => c.AccessibleName == name && !(c is Label));

    static ComboBox Combo(Control root, string first) => Studio.All(root).OfType<ComboBox>().Single(c => c.Items.Count > 0 && (string)c.Items[0] == first);

    static DesignSlider Slider(Control root, string caption) => Studio.All(root).OfType<DesignSlider>().Single(s => s.Text == caption);

    /// <summary>The design fields the editor sets, frames rounded past the serializer's last digit.</summary>
    static object[] Design(BoothEvent e) =>
        new object[] { e.layout, e.design.orientation, e.shots, e.theme, e.design.background, e.footer, e.design.font, e.design.size, e.design.frameWidth, e.design.customTemplateEnabled }
            .Concat(Composer.Frames(e).SelectMany(f => new[] { f.x, f.y, f.w, f.h, f.zoom, f.panX, f.panY }).Select(v => (object)Math.Round(v, 9))).ToArray();

    /// <summary>
    /// Sends a left-button press, a single move by (dx, dy) and a release at the same point, which
    /// is enough for the canvas to apply the whole offset.
    /// </summary>
    static void Drag(LayoutCanvas canvas, Point from, int dx, int dy)
    {
        Studio.Call<object>(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
        Studio.Call<object>(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, from.X + dx, from.Y + dy, 0));
        Studio.Call<object>(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, from.X + dx, from.Y + dy, 0));
    }

    /// <summary>
    /// Writes a 40 by 60 picture of one colour as PNG and returns its path, for use with
    /// ImportTemplate.
    /// </summary>
    static string Png(Color color)
    {
        var file = Path.Combine(Studio.TempDir(), "art.png");
        File.WriteAllBytes(file, Studio.Picture(40, 60, color, System.Drawing.Imaging.ImageFormat.Png));
        return file;
    }
}
