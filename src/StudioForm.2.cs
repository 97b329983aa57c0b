/*
 * Prints a capture, builds the window frame (header, sidebar navigation, status bar) and fills the
 * content area with the events, overview and event settings pages. NavButton records each sidebar
 * button in the navigation dictionary under its page key. UpdateNavigation reads that dictionary
 * together with the current page and selected event to set highlight, visibility and breadcrumb
 * text. Each page builder adds its own panel to content. Chosen printer, paper and edited events
 * are written to store.State and persisted with store.Save. Dispose stops Photoman and releases
 * the timers, webcam and picture box images.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace TalvoVex.Native
{
    internal sealed partial class StudioForm : Form
    {
        /// <summary>
        /// Loads the capture, picks a printer and paper, and lets the user adjust them in page
        /// setup. It saves those choices, then either previews the page or prints it. Cancelling
        /// page setup returns before anything is saved. The using blocks release the image and
        /// document on every exit, including exceptions.
        /// </summary>
        private void PrintPhoto(CaptureRecord record, bool previewOnly)
        {
            using (var image = Composer.Load(store.Resolve(record.file)))
            using (var doc = new PrintDocument())
            {
                doc.DocumentName = "TalvoVex photo";
                // The saved printer is applied only while it is still installed; one removed since
                // leaves the default printer selected, and page setup then stores the printer in
                // use in place of the stale name. With no printer at all this stops with an error
                // before any dialog opens.
                if (!string.IsNullOrEmpty(store.State.printer) && PrinterSettings.InstalledPrinters.Cast<string>().Contains(store.State.printer)) doc.PrinterSettings.PrinterName = store.State.printer;
                if (!doc.PrinterSettings.IsValid) throw new InvalidOperationException("No Windows printer is available. Install your printer, then try again.");
                // Only a strictly wider image turns the page to landscape; square images stay
                // portrait.
                doc.DefaultPageSettings.Landscape = image.Width > image.Height;
                doc.DefaultPageSettings.Margins = new Margins(10, 10, 10, 10);
                // These values are the targets for the paper match below. For example, a 1200×1800
                // image gives shortSide 400 and longSide 600.
                int shortSide = (int)Math.Round(Math.Min(image.Width, image.Height) / 3.0d);
                int longSide = (int)Math.Round(Math.Max(image.Width, image.Height) / 3.0d);
                var sizes = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().ToArray();
                // The saved paper wins only when its name, width and height all match exactly.
                // Otherwise the first size within 5 units of both targets is taken, comparing
                // width to the short side as in portrait. With no match, the driver's default
                // paper stays selected.
                var desired = sizes.FirstOrDefault(p => p.PaperName == store.State.paperName && p.Width == store.State.paperWidth && p.Height == store.State.paperHeight)
                    ?? sizes.FirstOrDefault(p => Math.Abs(p.Width - shortSide) <= 5 && Math.Abs(p.Height - longSide) <= 5);
                if (desired != null) doc.DefaultPageSettings.PaperSize = desired;
                // The dialog edits doc's settings in place, so the values read below are whatever
                // the user confirmed.
                using (var pageSetup = new PageSetupDialog { Document = doc, AllowPrinter = true, AllowMargins = true, EnableMetric = true })
                { if (pageSetup.ShowDialog(this) != DialogResult.OK) return; }
                // These saved values feed the exact match above on the next print.
                store.State.printer = doc.PrinterSettings.PrinterName;
                store.State.paperName = doc.DefaultPageSettings.PaperSize.PaperName;
                store.State.paperWidth = doc.DefaultPageSettings.PaperSize.Width;
                store.State.paperHeight = doc.DefaultPageSettings.PaperSize.Height;
                store.Save();
                // Fits the whole image inside the margins at the largest scale that keeps its
                // aspect ratio, then centres it. For example, margins of 800×600 and an image of
                // 1200×1800 give scale min(0.667, 0.333) = 0.333, a 400×600 drawing and a 200
                // offset on the left. Each job is one page.
                doc.PrintPage += (s, e) =>
                {
                    double scale = Math.Min((double)e.MarginBounds.Width / image.Width, (double)e.MarginBounds.Height / image.Height);
                    e.Graphics.DrawImage(image, e.MarginBounds.X + (float)(e.MarginBounds.Width - image.Width * scale) / 2f, e.MarginBounds.Y + (float)(e.MarginBounds.Height - image.Height * scale) / 2f, (float)(image.Width * scale), (float)(image.Height * scale));
                    e.HasMorePages = false;
                };
                // Preview runs the same PrintPage handler but sends nothing to the printer.
                if (previewOnly)
                {
                    using (var preview = new PrintPreviewDialog { Document = doc, Width = 1000, Height = 750 }) preview.ShowDialog(this);
                }
                else
                {
                    // The user can still switch printers here, so the printer name is saved again
                    // before printing.
                    using (var dialog = new PrintDialog { Document = doc, UseEXDialog = true, AllowSomePages = false })
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                        {
                            store.State.printer = doc.PrinterSettings.PrinterName;
                            store.Save();
                            doc.Print();
                            status.Text = "Print job sent to " + store.State.printer + ". Check paper size in your printer settings.";
                        }
                }
            }
        }

        /// <summary>
        /// The configured name is used only if it starts with a letter and has 5 to 32 letters,
        /// digits or underscores in total. Anything else, including null, which becomes an empty
        /// string, falls back to the built-in name.
        /// </summary>
        private string Bot()
        {
            string value = config.telegramBot ?? "";
            return Regex.IsMatch(value, "^[A-Za-z][A-Za-z0-9_]{4,31}$") ? value : "TalvoVexBot";
        }

        /// <summary>
        /// Opens a Telegram start link. "annual" maps to "a_" and any other plan value to "m_". The
        /// installation id from its fourth character onward is appended, so an id shorter than
        /// three characters makes Substring throw.
        /// </summary>
        private void RequestPlan(string plan)
        {
            string code = plan == "annual" ? "a_" : "m_";
            Ui.Open("https://t.me/" + Bot() + "?start=" + code + store.Auth.installationId.Substring(3));
        }

        /// <summary>
        /// Photoman is stopped before its timer is disposed. The image loop only looks at picture
        /// boxes that are direct children of the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopPhotoman();
                photomanTimer.Dispose();
                chromaPreview.Dispose(); captureChroma.Dispose();
                previewTimer.Dispose();
                licenseTimer.Dispose();
                wakeTimer.Dispose();
                webcam.Dispose();
                foreach (Control control in Controls) if (control is PictureBox && ((PictureBox)control).Image != null) ((PictureBox)control).Image.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Docked controls are laid out in reverse order of addition. The sidebar, added last,
        /// therefore takes the full height on the left. The header then takes the top of the
        /// remaining area, the status bar the bottom, and body fills what is left.
        /// </summary>
        private void BuildShell()
        {
            content.BackColor = Ui.Background;
            status.BackColor = Ui.Background;
            status.Font = new Font("Segoe UI", 8f); status.ForeColor = Ui.Dim; status.Height = 25;
            status.Padding = new Padding(26, 4, 0, 0);
            var body = new Panel { Dock = DockStyle.Fill }; body.Controls.Add(content); body.Controls.Add(workflowNotice); Controls.Add(body);
            Controls.Add(status);

            var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Ui.Sidebar, Padding = new Padding(26, 12, 26, 12) };
            // Draws a one-pixel border along the header's bottom edge.
            header.Paint += (s, ev) => { using (var pen = new Pen(Ui.Border)) ev.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1); };
            breadcrumb = Ui.Label("Events", 11, true); breadcrumb.AutoSize = false; breadcrumb.Dock = DockStyle.Fill; breadcrumb.TextAlign = ContentAlignment.MiddleLeft;
            var eventContext = new Panel { Dock = DockStyle.Right, Width = 260 };
            var eventLabel = Ui.Label("ACTIVE EVENT", 7, true); eventLabel.Dock = DockStyle.Top; eventLabel.Height = 18; eventLabel.AutoSize = false; eventLabel.ForeColor = Ui.Dim;
            eventChoice.Dock = DockStyle.Bottom;
            eventChoice.AccessibleName = "Current event";
            eventContext.Controls.Add(eventChoice); eventContext.Controls.Add(eventLabel);
            // Starts hidden; clicking it runs DisconnectCamera.
            cameraIndicator = (StudioButton)Ui.AsyncButton("Camera on", DisconnectCamera, false, null);
            cameraIndicator.IconName = "camera"; cameraIndicator.AutoSize = false; cameraIndicator.Width = 125; cameraIndicator.Dock = DockStyle.Right;
            cameraIndicator.AccessibleName = "Disconnect active camera"; cameraIndicator.Visible = false;
            header.Controls.Add(breadcrumb); header.Controls.Add(cameraIndicator); header.Controls.Add(eventContext);
            Controls.Add(header);

            var sidebar = new Panel { Dock = DockStyle.Left, Width = 208, BackColor = Ui.Sidebar };
            sidebar.Paint += (s, ev) => { using (var pen = new Pen(Ui.Border)) ev.Graphics.DrawLine(pen, sidebar.Width - 1, 0, sidebar.Width - 1, sidebar.Height); };
            var menu = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12, 8, 12, 0), BackColor = Ui.Sidebar };
            // Each pair is display text and page key. An empty key makes a heading rather than a
            // button. Only the EVENT SETUP heading is tagged, so UpdateNavigation can hide it. The
            // first heading gets no top margin because the menu is still empty when it is added.
            foreach (var item in new[] { new[] { "WORKSPACE", "" }, new[] { "Events", "events" }, new[] { "Open Booth", "booth" }, new[] { "Photoman", "photoman" }, new[] { "Gallery", "gallery" }, new[] { "EVENT SETUP", "" }, new[] { "Print Layout", "layout" }, new[] { "Event Settings", "settings" } })
                if (item[1] == "") { var heading = Ui.Label(item[0], 7, true); heading.Tag = item[0] == "EVENT SETUP" ? "event-setup" : ""; heading.ForeColor = Ui.Dim; heading.Margin = new Padding(14, menu.Controls.Count == 0 ? 0 : 20, 0, 10); menu.Controls.Add(heading); }
                else { string target = item[1]; var button = NavButton(item[0], target, () => Navigate(target)); menu.Controls.Add(button); }
            // The utility panel places its children at fixed coordinates with SetBounds and does
            // not flow them.
            var utility = new Panel { Dock = DockStyle.Bottom, Height = 177, Padding = new Padding(12, 0, 12, 0), BackColor = Ui.Sidebar };
            var trial = NavButton("Activation", "subscription", () => Navigate("subscription"));
            trial.SetBounds(12, 0, 184, 38); utility.Controls.Add(trial);
            subscription.Dock = DockStyle.None; subscription.AutoSize = false; subscription.SetBounds(28, 40, 171, 20); subscription.Padding = Padding.Empty;
            subscription.Font = new Font("Segoe UI", 8f); subscription.ForeColor = Ui.Muted; subscription.AccessibleName = "Activation status"; utility.Controls.Add(subscription);
            var storage = NavButton("Local workspace", "storage", () => Navigate("storage"));
            storage.SetBounds(12, 67, 184, 38); utility.Controls.Add(storage);
            var help = (StudioButton)Ui.Button("Help & about", () => { using (var dialog = new TrustDialog("about")) dialog.ShowDialog(this); }, false);
            help.Navigation = true; help.IconName = "help"; help.BackColor = Ui.Sidebar; help.AutoSize = false; help.SetBounds(12, 107, 184, 38); utility.Controls.Add(help);
            // Shows three version components, for example 1.4.2.
            var version = Ui.Label("v" + typeof(StudioForm).Assembly.GetName().Version.ToString(3) + "  ·  Windows", 7, false);
            version.Location = new Point(28, 151); utility.Controls.Add(version);
            sidebar.Controls.Add(menu); sidebar.Controls.Add(utility); sidebar.Controls.Add(new BrandMark()); Controls.Add(sidebar);
        }
        /// <summary>
        /// Registers the button under its page key; a second button with the same key replaces the
        /// first in the dictionary. The photoman page uses the camera icon, and every other key
        /// doubles as its icon name.
        /// </summary>
        private StudioButton NavButton(string text, string target, Action action)
        {
            var button = (StudioButton)Ui.Button(text, action, false);
            button.AutoSize = false; button.Size = new Size(184, 42); button.Navigation = true; button.IconName = target == "photoman" ? "camera" : target; button.Font = new Font("Segoe UI", 9.5f); button.BackColor = Ui.Sidebar; button.Margin = new Padding(0, 0, 0, 4);
            navigation[target] = button; return button;
        }
        private void UpdateNavigation()
        {
            foreach (var entry in navigation)
            {
                entry.Value.Selected = entry.Key == page;
                // Pages that act on one event are hidden while no event is selected.
                if (entry.Key == "layout" || entry.Key == "settings" || entry.Key == "booth" || entry.Key == "photoman") entry.Value.Visible = store.Selected != null;
                entry.Value.Invalidate();
            }
            // Walks the menu panel that holds the Events button to find the tagged heading and
            // hide or show it with the same rule.
            if (navigation.ContainsKey("events")) foreach (Control control in navigation["events"].Parent.Controls)
                if (Convert.ToString(control.Tag) == "event-setup") control.Visible = store.Selected != null;
            // Any page key not listed, including "events", shows "Events".
            if (breadcrumb != null) breadcrumb.Text = page == "photoman" ? "Photoman" : page == "booth" ? "Photo Booth" : page == "gallery" ? "Gallery" : page == "layout" ? "Print Layout" : page == "subscription" ? "Activation" : page == "storage" ? "Local workspace" : page == "overview" ? "Overview" : page == "settings" ? "Event Settings" : "Events";
        }

        /// <summary>
        /// Refreshes every place that shows activation state, then rechecks booth readiness. A
        /// "trial" plan reads as a free trial, and any other active plan as a subscription.
        /// </summary>
        private void UpdateSubscription()
        {
            foreach (var view in content.Controls.OfType<SubscriptionView>()) view.RefreshStatus();
            subscription.Text = license.Active ? (license.State.plan == "trial" ? "Free trial active" : "Subscription active") : "Activation required";
            subscription.ForeColor = license.Active ? Ui.Success : Ui.Muted;
            // Banners nested at any depth under content get the same text as the sidebar.
            foreach (SubscriptionBanner banner in DescendantBanners(content)) banner.SetStatus(subscription.Text, license.Active);
            RefreshBoothReadiness();
        }

        /// <summary>
        /// Depth-first walk that yields a control before its descendants, so banners inside other
        /// banners are found too.
        /// </summary>
        private IEnumerable<SubscriptionBanner> DescendantBanners(Control parent)
        {
            if (parent is SubscriptionBanner) yield return (SubscriptionBanner)parent;
            foreach (Control child in parent.Controls) foreach (var item in DescendantBanners(child)) yield return item;
        }

        /// <summary>
        /// The inactive text here differs from the sidebar's "Activation required" until
        /// UpdateSubscription runs and overwrites it.
        /// </summary>
        private SubscriptionBanner Banner()
        {
            var banner = new SubscriptionBanner(() => Navigate("subscription"));
            banner.SetStatus(license.Active ? "Subscription active" : "Activate your Windows studio", license.Active);
            return banner;
        }

        /// <summary>
        /// The header is added first, so it heads the column, and the panel is returned for the
        /// caller to append to.
        /// </summary>
        private FlowLayoutPanel Page(string title, string description)
        {
            var panel = Ui.Column();
            content.Controls.Add(panel);
            panel.Controls.Add(new WorkspaceHeader(title, description));
            return panel;
        }

        private StudioButton IconButton(string text, string icon, Action action, bool primary = false)
        { var button = (StudioButton)Ui.Button(text, action, primary); button.IconName = icon; return button; }

        /// <summary>
        /// Returns the outer card, already added to the page, and hands back the inner column
        /// through inner for the caller to fill.
        /// </summary>
        private StudioCard Section(FlowLayoutPanel page, int height, out FlowLayoutPanel inner)
        {
            var card = new StudioCard { Height = height, Tag = "stretch", Padding = Padding.Empty };
            inner = Ui.Column(); inner.Padding = new Padding(22, 18, 22, 12); inner.BackColor = Ui.Panel; inner.AutoScroll = false;
            card.Controls.Add(inner);
            page.Controls.Add(card);
            return card;
        }

        /// <summary>
        /// A new menu is built on each call and disposed when it closes. "&amp;&amp;" shows a
        /// literal ampersand, because a single one marks a mnemonic.
        /// </summary>
        private void EventMenu(Control anchor)
        {
            var menu = new ContextMenuStrip { BackColor = Ui.Panel, ForeColor = Ui.Ink, ShowImageMargin = false };
            menu.Items.Add("Export event settings", null, (s, ev) => Try(ExportEventSettings));
            menu.Items.Add("Import settings", null, (s, ev) => Try(ImportEventSettings));
            menu.Items.Add("Import && backup", null, (s, ev) => Navigate("storage"));
            menu.Items.Add("Workspace overview", null, (s, ev) => Navigate("overview"));
            menu.Closed += (s, ev) => menu.Dispose();
            menu.Show(anchor, new Point(0, anchor.Height));
        }

        /// <summary>
        /// Builds the events page: header actions, the selected event's hero panel, a search box
        /// and a grid of event tiles that is rebuilt on each search change.
        /// </summary>
        private void ShowEvents()
        {
            var page = Ui.Column();
            content.Controls.Add(page);
            StudioButton newEvent = IconButton("New Event", "plus", CreateEvent, true);
            // overflow is declared first so the lambda can pass the button itself as the menu
            // anchor.
            StudioButton overflow = null; overflow = IconButton("Options", "more", () => EventMenu(overflow));
            page.Controls.Add(new WorkspaceHeader("Events", "Choose an event to capture, design a print or view its gallery.", overflow, newEvent));
            if (store.Selected != null) page.Controls.Add(new EventHero(store.Selected, store, () => Navigate("booth"), EditLayout) { Tag = "stretch" });
            var tools = new Panel { Height = 44, Tag = "stretch", Margin = new Padding(0, 4, 0, 8) };
            var heading = Ui.Label("All events  ·  " + store.State.events.Count, 12, true); heading.Location = new Point(0, 4); tools.Controls.Add(heading);
            var search = Ui.Text(""); search.AccessibleName = "Search events"; NativeChrome.Cue(search, "Search events"); search.Width = 220; tools.Controls.Add(search);
            // Keeps the search box on the right edge but never further left than x = 160.
            tools.Resize += (s, ev) => search.Location = new Point(Math.Max(160, tools.Width - search.Width), 4);
            page.Controls.Add(tools);
            var grid = new CardShelf { CardWidth = 245, MaxColumns = 3 };
            // Shows newest events first, filtered by a case-insensitive substring match on the
            // title. An empty or whitespace search shows all events.
            Action refresh = () =>
            {
                Ui.Clear(grid);
                int index = 0;
                Func<BoothEvent, bool> include = e => string.IsNullOrWhiteSpace(search.Text) || e.title.IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0;
                foreach (var item in store.State.events.OrderByDescending(e => e.createdAt).Where(include))
                    grid.Controls.Add(new EventTile(item, store.State.captures.Count(c => c.eventId == item.id), index++, store.Selected != null && store.Selected.id == item.id, () => { if (SelectEvent(item)) Navigate("booth"); }, () => EditEvent(item), () => { if (SelectEvent(item)) EditLayout(); }, () => { if (SelectEvent(item)) Navigate("gallery"); }, () => DeleteEvent(item)));
                // With an empty search this tile always exists, so the "no match" label appears
                // only for a non-empty search that matches nothing.
                if (string.IsNullOrWhiteSpace(search.Text)) grid.Controls.Add(new NewEventTile(CreateEvent));
                if (grid.Controls.Count == 0) grid.Controls.Add(Ui.Label("No events match your search.", 11, false));
            };
            search.TextChanged += (s, ev) => refresh();
            refresh(); page.Controls.Add(grid);
        }

        private void ExportEventSettings()
        {
            using (var dialog = new SaveFileDialog { Filter = "TalvoVex event settings|*.talvovex.json", FileName = "TalvoVex-events.talvovex.json" })
                if (dialog.ShowDialog(this) == DialogResult.OK) store.ExportSettings(dialog.FileName);
        }

        /// <summary>
        /// After import, the events are refreshed and the events page is shown again so new entries
        /// appear.
        /// </summary>
        private void ImportEventSettings()
        {
            using (var dialog = new OpenFileDialog { Filter = "TalvoVex event settings|*.talvovex.json;*.json" })
                if (dialog.ShowDialog(this) == DialogResult.OK) { store.ImportBrowser(dialog.FileName, false); RefreshEvents(); Navigate("events"); }
        }

        /// <summary>
        /// Photo prints counts captures whose type is "photo" or "photoman".
        /// </summary>
        private void ShowOverview()
        {
            var page = Page("Workspace overview", "Events and captures saved on this PC.");
            var cards = new CardShelf { CardWidth = 200, MaxColumns = 3 };
            cards.Controls.Add(new StatTile("Events", store.State.events.Count.ToString(), "In this workspace", "events"));
            cards.Controls.Add(new StatTile("Captures", store.State.captures.Count.ToString(), "Saved locally", "camera"));
            cards.Controls.Add(new StatTile("Photo prints", store.State.captures.Count(c => c.type == "photo" || c.type == "photoman").ToString(), "Ready to print", "print"));
            page.Controls.Add(cards);
            page.Controls.Add(IconButton("Import & backup", "storage", () => Navigate("storage")));
        }

        /// <summary>
        /// Without a selected event, the page offers only a New Event button.
        /// </summary>
        private void ShowEventSettings()
        {
            if (store.Selected == null) { Page("Event settings", "Create an event to get started.").Controls.Add(IconButton("New Event", "plus", CreateEvent, true)); return; }
            var view = new EventSettingsView(store.Selected);
            // Replaces the stored event with the same id by a JSON round-trip copy, so later edits
            // in the view don't change the stored object. If the id is gone, nothing changes. If
            // saving throws, the previous event is restored and the error rethrown, skipping
            // RefreshEvents.
            view.Saved = delegate
            {
                int index = store.State.events.FindIndex(e => e.id == view.Value.id);
                if (index < 0) return;
                BoothEvent previous = store.State.events[index];
                store.State.events[index] = NativeStore.Json().Deserialize<BoothEvent>(NativeStore.Json().Serialize(view.Value));
                try { store.Save(); }
                catch { store.State.events[index] = previous; throw; }
                RefreshEvents();
            };
            content.Controls.Add(view);
        }
        /// <summary>
        /// Any mode other than the four named ones reads shots and countdown from store.Selected,
        /// so a selected event is required.
        /// </summary>
        private string ModeDescription()
        {
            return mode == "video" ? "7-second silent video" : mode == "flipbook" ? "48 frames · animation and printable cards" : mode == "boomerang" ? "A short forward-and-back animation" : mode == "gif" ? "A short animated GIF" : store.Selected.shots + " photos · " + store.Selected.countdown + " second countdown";
        }
    }
}
