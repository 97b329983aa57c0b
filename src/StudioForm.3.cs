/*
 * Builds the booth, print layout, gallery, capture review and subscription pages by adding
 * controls to the shared `content` panel. The booth page wires its mode buttons, camera options
 * and capture buttons to shared fields such as `mode`, `preview`, `startCaptureButton`,
 * `cancelCaptureButton`, `captureTask` and `boothReadiness`. While a capture runs, SetCaptureUi
 * disables every control under `content` tagged "capture-setting". The gallery lists captures 24
 * per page, and each tile opens ShowReview. ShowReview rebuilds `content` and enables each action
 * only when the files it needs exist. The booth and layout pages show a create-event prompt
 * instead when no event is selected.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TalvoVex.Native
{
    internal sealed partial class StudioForm : Form
    {
        private void ShowBooth()
        {
            // Everything below reads `store.Selected`, so with no event the page shows only a
            // create prompt and returns early.
            if (store.Selected == null) { Page("Photo Booth", "Create an event before starting a session.").Controls.Add(IconButton("Create event", "plus", CreateEvent, true)); return; }
            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(26, 20, 26, 0), BackColor = Ui.Background }; content.Controls.Add(body);
            // The options column starts hidden, and the "Camera settings" button toggles it.
            Panel optionsPanel = new Panel { Dock=DockStyle.Right, Width=242, Padding=new Padding(14,0,0,0), Visible=false };
            StudioCard card = new StudioCard { Dock = DockStyle.Fill, Padding = Padding.Empty }; FlowLayoutPanel options = Ui.Column(); options.Padding = new Padding(16); options.BackColor = Ui.Panel; card.Controls.Add(options); optionsPanel.Controls.Add(card);
            options.Controls.Add(Ui.Label("Camera & effects", 13, true));
            // The button is kept in `cameraPowerButton` so it can be reached after this method
            // returns. The "capture-setting" tag lets SetCaptureUi disable it during a capture.
            var power = (StudioButton)Ui.AsyncButton("Enable camera", delegate { return ToggleCamera(); }); power.IconName="camera"; power.Tag="capture-setting"; cameraPowerButton=power;
            options.Controls.Add(power);
            var devices = (StudioButton)Ui.AsyncButton("Devices & camera", delegate { return ConfigureCamera(); }); devices.IconName="settings"; devices.Tag="capture-setting"; options.Controls.Add(devices); StudioButton chroma = IconButton("Chroma key", "gallery", EditChroma, false); chroma.Tag="capture-setting"; options.Controls.Add(chroma);
            CheckBox mirror = new CheckBox { Text = "Mirror preview", AutoSize=true, ForeColor=Ui.Muted, Checked=store.State.mirrorPreview, Margin=new Padding(0,8,0,16), Tag="capture-setting" };
            // The setting is saved at once and pushed to the live preview. `preview` is null after
            // the gallery or review pages replace it.
            mirror.CheckedChanged += delegate { store.State.mirrorPreview = mirror.Checked; store.Save(); if (preview != null) preview.Mirror = mirror.Checked; }; options.Controls.Add(mirror);
            options.Controls.Add(Ui.Label("Saved photos are not mirrored.", 9, false));
            options.Controls.Add(Ui.Label("Print layout", 10, true));
            options.Controls.Add(Ui.Label(store.Selected.layout == "strip" ? "2 × 6 photo strip" : "4 × 6 photo print", 9, false));
            // Only buttons get the fixed 194×40 size. Labels and the checkbox keep their auto
            // size. This runs after all option controls are added, so each button is covered.
            foreach (Control control in options.Controls) if (control is Button) { control.AutoSize=false; control.Width=194; control.Height=40; }
            StudioButton showOptions = IconButton("Camera settings","settings", delegate { optionsPanel.Visible=!optionsPanel.Visible; body.PerformLayout();}, false); showOptions.Tag="capture-setting";
            // The text is cleared so only the icon shows, and AccessibleName keeps a readable name
            // for assistive tools.
            StudioButton fullScreenButton = IconButton("Full screen","fullscreen", ToggleFullscreen, false); fullScreenButton.AccessibleName="Full screen"; fullScreenButton.Text=""; fullScreenButton.AutoSize=false; fullScreenButton.Size=new Size(44,42);
            power.AutoSize = true;
            WorkspaceHeader header = new WorkspaceHeader("Photo Booth", "Select a mode, enable the camera, then start your capture.", power, showOptions, fullScreenButton) { Dock=DockStyle.Top };
            Panel previewArea = new Panel { Dock = DockStyle.Fill };
            FlowLayoutPanel modes = new FlowLayoutPanel { Dock=DockStyle.Top, Height=51, WrapContents=true, BackColor=Ui.Background, Padding=Padding.Empty };
            // The hint label is stored in `boothReadiness` so its text can change after the page
            // is built.
            Label hint = Ui.Label(ModeDescription(),9,false); boothReadiness=hint; hint.AutoSize=false; hint.TextAlign=ContentAlignment.MiddleLeft; hint.Dock=DockStyle.Left; hint.Width=260; hint.AutoEllipsis=true;
            // Each pair is the display text and the mode value. Copying `value` inside the loop
            // gives each click handler its own mode. A click reselects buttons by comparing each
            // button's AccessibleDescription with `mode`.
            foreach (string[] item in new[] { new[] { "Photo", "photo" }, new[] { "GIF", "gif" }, new[] { "Boomerang", "boomerang" }, new[] { "Video", "video" }, new[] { "Flipbook", "flipbook" } })
            { string value = item[1]; var button = (StudioButton)Ui.Button(item[0], delegate { mode = value; foreach (StudioButton b in modes.Controls) { b.Selected = Convert.ToString(b.AccessibleDescription)==mode; b.Invalidate(); } hint.Text = ModeDescription(); RefreshBoothReadiness(); }, false); button.AutoSize=false; button.Size=new Size(value=="boomerang"?116:90, 37); button.Margin=new Padding(0,0,6,6); button.Selected=mode==value; button.AccessibleDescription=value; button.Tag="capture-setting"; modes.Controls.Add(button); }
            // The five buttons with their 6 px right margins need 4×96 + 122 = 506 px. Narrower
            // than 510, the row wraps to a second line, so the strip grows from 51 to 94 px.
            modes.Resize += delegate { modes.Height = modes.Width < 510 ? 94 : 51; };
            Panel captureBar = new Panel { Dock=DockStyle.Bottom, Height=82, Padding=new Padding(0,17,0,8) };
            // Clicks are ignored while a previous capture task is still running, so two captures
            // never overlap.
            startCaptureButton = IconButton("Start capture", "camera", delegate { if (captureTask == null || captureTask.IsCompleted) captureTask = RunSafely(BeginCaptureAsync); }, true); startCaptureButton.AutoSize = false; startCaptureButton.Size = new Size(190, 47); startCaptureButton.Tag="capture-setting";
            // Cancel signals both the current cancellation source and the hardware. The button
            // stays hidden until SetCaptureUi shows it.
            cancelCaptureButton = IconButton("Cancel", "back", delegate { if (cancellation != null) cancellation.Cancel(); hardware.Cancel(); }, false); cancelCaptureButton.AutoSize = false; cancelCaptureButton.Size = new Size(98, 42); cancelCaptureButton.Visible = false;
            captureBar.Controls.Add(hint); captureBar.Controls.Add(startCaptureButton); captureBar.Controls.Add(cancelCaptureButton);
            // The bar's children are not docked, so they are placed by hand. For an 800 px bar,
            // Start sits at 610 and Cancel at 502. The hint is then 492 px wide while Cancel is
            // visible, or 598 px otherwise, and never less than 80.
            captureBar.Layout += delegate { startCaptureButton.Location=new Point(captureBar.Width-190,17); cancelCaptureButton.Location=new Point(Math.Max(0,startCaptureButton.Left-108),19); hint.Width=Math.Max(80,startCaptureButton.Left-(cancelCaptureButton.Visible?118:12)); };
            StudioCard previewCard = new StudioCard { Dock=DockStyle.Fill, Padding=new Padding(1), BackColor=Ui.Stage };
            // The field now points at this page's surface, which the preview timer started below
            // updates.
            this.preview = new PreviewSurface { Mirror=store.State.mirrorPreview, Overlay="Ready when you are", SmallText="Choose Enable camera to begin · SPACE starts a capture" }; previewCard.Controls.Add(this.preview);
            // Docked children claim space in reverse order of adding. Adding the fill card first
            // lets the mode strip and capture bar take the top and bottom edges before the card
            // fills the rest.
            previewArea.Controls.Add(previewCard); previewArea.Controls.Add(modes);
            previewArea.Controls.Add(captureBar);
            // The same reverse-order docking applies here: the header takes the top and the
            // options panel the right, and the preview area fills what remains.
            body.Controls.Add(previewArea);
            body.Controls.Add(optionsPanel);
            body.Controls.Add(header);
            // KeyPreview lets the form see key presses before the focused child control does.
            KeyPreview=true;
            RefreshBoothReadiness();
            previewTimer.Start();
        }

        /// <summary>
        /// Walks the control tree depth-first, yielding each parent before its children. It is
        /// lazy, so controls added during enumeration can affect what is returned.
        /// </summary>
        private static IEnumerable<Control> DescendantsOf(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control nested in DescendantsOf(child))
                    yield return nested;
            }
        }

        private void SetCaptureUi(bool capturing)
        {
            // Convert.ToString turns a null Tag into an empty string, so untagged controls are
            // skipped. Only controls under `content` are reached.
            foreach (Control control in DescendantsOf(content).Where(c => Convert.ToString(c.Tag)=="capture-setting")) control.Enabled=!capturing;
            if (startCaptureButton != null && !startCaptureButton.IsDisposed) startCaptureButton.Text = capturing ? "Capturing…" : "Start capture";
            if (cancelCaptureButton != null && !cancelCaptureButton.IsDisposed)
            {
                cancelCaptureButton.Visible=capturing;
                // Relayout makes the capture bar's Layout handler reposition the buttons and
                // shrink or widen the hint now that Cancel visibility changed.
                if (cancelCaptureButton.Parent != null) cancelCaptureButton.Parent.PerformLayout();
            }
            RefreshBoothReadiness();
        }

        private void ToggleFullscreen()
        {
            // The border style serves as the fullscreen flag: borderless means fullscreen, so the
            // next call restores a sizable normal window.
            if (FormBorderStyle == FormBorderStyle.None) { FormBorderStyle=FormBorderStyle.Sizable; WindowState=FormWindowState.Normal; }
            else { FormBorderStyle=FormBorderStyle.None; WindowState=FormWindowState.Maximized; }
        }

        private void ShowLayout()
        {
            if (store.Selected == null) { Page("Print Layout", "Create an event to start designing.").Controls.Add(IconButton("New Event", "plus", CreateEvent, true)); return; }
            // On save, the stored event is replaced by a JSON round-trip copy, so later edits in
            // the editor don't change the stored event. If Save throws, the previous event is put
            // back and the error rethrown. AcceptSaved and RefreshEvents run only after a
            // successful save. An id not found in the list changes nothing.
            LayoutEditorView editor = new LayoutEditorView(store.Selected, store, delegate { return VerifyOperation(); }); editor.Saved = delegate {
                int index=store.State.events.FindIndex(item => item.id==editor.Value.id); if (index >= 0) { BoothEvent previous=store.State.events[index]; store.State.events[index]=NativeStore.Json().Deserialize<BoothEvent>(NativeStore.Json().Serialize(editor.Value)); try { store.Save(); } catch { store.State.events[index]=previous; throw; } editor.AcceptSaved(); RefreshEvents(); } }; content.Controls.Add(editor);
        }
        private void ShowGallery(int pageNumber, bool all)
        {
            // The preview timer is stopped and `preview` dropped because the booth controls are
            // about to be cleared.
            galleryAll=all; previewTimer.Stop(); preview=null; Ui.Clear(content); page="gallery"; UpdateNavigation(); FlowLayoutPanel header = Page("Gallery", "View, print and share your saved captures.");
            FlowLayoutPanel switches = Ui.Row(); StudioButton current = (StudioButton)Ui.Button("This event", delegate { ShowGallery(0, false); }, false); current.Selected=!all; switches.Controls.Add(current); StudioButton everything = (StudioButton)Ui.Button("All events", delegate { ShowGallery(0, true); }, false); everything.Selected=all; switches.Controls.Add(everything); switches.Controls.Add(IconButton("Open photo folder", "folder", delegate { Ui.Open(Path.Combine(store.Root,"Photos")); }, false)); header.Controls.Add(switches);
            // With "all" set, or with no selected event, every capture is listed, newest first.
            List<CaptureRecord> all_ = store.State.captures.Where(c => all || store.Selected==null || c.eventId==store.Selected.id).OrderByDescending(c => c.createdAt).ToList();
            // Pages round up with at least one. For example, 49 captures give (49+23)/24 = 3
            // pages, and a requested page of 5 is clamped to index 2.
            int pages=Math.Max(1,(all_.Count+23)/24); pageNumber=Math.Max(0,Math.Min(pages-1,pageNumber)); galleryPage=pageNumber;
            // With no captures, an empty-state section is shown and the method returns before
            // building tiles or paging.
            if (all_.Count == 0) { Section(header, 190, out FlowLayoutPanel empty); empty.Controls.Add(Ui.Label("No captures yet",18,true)); empty.Controls.Add(Ui.Label("Start a booth session or receive photos in Photoman.",10,false)); empty.Controls.Add(IconButton("Open booth","camera",delegate { Navigate("booth"); },true)); return; }
            header.Controls.Add(Ui.Label(all_.Count + " saved captures",9,false)); CardShelf results = new CardShelf { CardWidth=230 };
            // Copying into `captured` gives each tile's click handler its own record.
            foreach (CaptureRecord record in all_.Skip(pageNumber*24).Take(24)) { CaptureRecord captured=record; results.Controls.Add(new MediaTile(captured, store.Resolve(captured.file), delegate { ShowReview(captured); })); }
            header.Controls.Add(results);
            // The handlers use the clamped page number. Previous is disabled on the first page and
            // Next on the last.
            FlowLayoutPanel paging = Ui.Row(); int currentPage=pageNumber; StudioButton previous=IconButton("Previous","back", delegate { ShowGallery(Math.Max(0,currentPage-1),all); },false); previous.Enabled=pageNumber>0; paging.Controls.Add(previous); paging.Controls.Add(Ui.Label("Page "+(pageNumber+1)+" of "+pages,9,false)); StudioButton next=IconButton("Next","arrow",delegate { ShowGallery(Math.Min(pages-1,currentPage+1),all); },false); next.Enabled=pageNumber<pages-1; paging.Controls.Add(next); header.Controls.Add(paging);
        }

        internal void ShowReview(CaptureRecord record)
        {
            // The page stays "gallery" so navigation keeps the gallery highlighted while
            // reviewing.
            previewTimer.Stop(); preview=null; Ui.Clear(content); page="gallery"; UpdateNavigation(); string path=store.Resolve(record.file);
            Panel shell = new Panel { Dock=DockStyle.Fill, Padding=new Padding(26,20,26,0) }; content.Controls.Add(shell);
            Panel sidebar = new Panel { Dock=DockStyle.Right, Width=262, Padding=new Padding(16,0,0,0) };
            FlowLayoutPanel detail = Ui.Column(); detail.Padding=new Padding(8,8,0,0); sidebar.Controls.Add(detail);
            string title=record.type=="flipbook"?"Flipbook saved":(record.type=="video"?"Video saved":"Capture saved"); detail.Controls.Add(Ui.Label(title,18,true));
            BoothEvent owner=store.State.events.Find(e => e.id==record.eventId); detail.Controls.Add(Ui.Label(owner==null?"Unknown event":owner.title,10,true));
            Label stamp=Ui.Label(Clock.Date(record.createdAt).ToString("MMM d, yyyy · h:mm tt"),9,false); stamp.Margin=new Padding(0,0,0,16); detail.Controls.Add(stamp);
            Label saved=Ui.Label("✓  Saved in Gallery",9,true); saved.ForeColor=Ui.Success; detail.Controls.Add(saved);
            // Printing is offered only for photo and photoman captures.
            if (record.type=="photo" || record.type=="photoman") { detail.Controls.Add(IconButton("Print photo","print",delegate { Try(delegate { PrintPhoto(record,false); }); },true)); detail.Controls.Add(IconButton("Print preview","layout",delegate { Try(delegate { PrintPhoto(record,true); }); },false)); }
            // Flipbook actions appear only when a bundle file is recorded. The note below them
            // changes depending on whether that bundle is present on disk.
            if (record.type=="flipbook" && !string.IsNullOrEmpty(record.bundleFile)) { StudioButton kit=(StudioButton)Ui.AsyncButton("Export print sheets",delegate { return ExportFlipbook(record); },true); kit.IconName="download"; detail.Controls.Add(kit); detail.Controls.Add(IconButton("Print flipbook","print",delegate { Try(delegate { PrintFlipbook(record,false); }); },false)); detail.Controls.Add(IconButton("Preview print sheets","layout",delegate { Try(delegate { PrintFlipbook(record,true); }); },false)); detail.Controls.Add(Ui.Label(File.Exists(store.Resolve(record.bundleFile))?"12 sheets · 6 × 4 inch paper. Cut, stack 01–48 and bind left.":"Print kit unavailable. Restore the printable frames from a studio backup.",9,false)); }
            // The copy is skipped when the chosen file resolves to the capture itself, compared
            // without case, since copying a file onto itself fails. The last argument makes this
            // the primary button for video, gif and boomerang captures.
            detail.Controls.Add(IconButton("Save a copy","download",delegate { using(SaveFileDialog picker=new SaveFileDialog{ FileName="TalvoVex-"+Clock.Date(record.createdAt).ToString("yyyyMMdd-HHmmss")+"."+record.ext,Filter=record.ext.ToUpperInvariant()+" file|*."+record.ext }) if(picker.ShowDialog(this)==DialogResult.OK) Try(delegate { if(!string.Equals(Path.GetFullPath(path),Path.GetFullPath(picker.FileName),StringComparison.OrdinalIgnoreCase)) File.Copy(path,picker.FileName,true); }); },record.type=="video"||record.type=="gif"||record.type=="boomerang"));
            // Sharing is not offered for avi or mp4 files. The unused button is disposed because
            // it never gets a parent to dispose it.
            StudioButton share=(StudioButton)Ui.AsyncButton(String.IsNullOrEmpty(cloudToken) ? "Set up QR sharing" : "Share with QR",delegate{return ConfigureAndShareQr(record);},false); share.IconName="qr"; if(record.ext!="avi"&&record.ext!="mp4") detail.Controls.Add(share); else share.Dispose();
            StudioButton fresh=IconButton(record.type=="photoman"?"Back to Photoman":"New session","camera",delegate { if(record.type=="photoman") Navigate("photoman"); else NewSessionFor(record); },false); fresh.Margin=new Padding(0,12,0,8); detail.Controls.Add(fresh);
            detail.Controls.Add(IconButton("Back to Gallery","back",ReturnToGallery,false)); detail.Controls.Add(Ui.Button("Open file",delegate { Ui.Open(path); }));
            // Enabling is decided by button text, so renaming any of these labels requires
            // changing these comparisons too. File actions need the capture file, and flipbook
            // actions need the bundle file.
            foreach(Control child in detail.Controls) if(child is Button) { child.AutoSize=false; child.Height=40; child.Width=230; child.Tag="stretch"; bool ready=child.Text=="Print photo"||child.Text=="Print preview"||child.Text=="Save a copy"||child.Text=="Open file"||child.Text=="Share with QR"||child.Text=="Set up QR sharing"; if(ready) child.Enabled=File.Exists(path); if((child.Text=="Export print sheets"||child.Text=="Print flipbook"||child.Text=="Preview print sheets")) child.Enabled=!string.IsNullOrEmpty(record.bundleFile)&&File.Exists(store.Resolve(record.bundleFile)); }
            StudioCard display=new StudioCard{ Dock=DockStyle.Fill, BackColor=Ui.Stage, Padding=new Padding(18) };
            // Image.FromFile keeps the file open while the image lives, so the image is disposed
            // with its picture box. A missing file shows a restore message instead, and a video
            // gets a button that opens it externally.
            if(!File.Exists(path)) { saved.Text="Photo file unavailable"; saved.ForeColor=Ui.Gold; display.Controls.Add(Ui.Label("This capture is missing from Photos. Restore a studio backup, or check the photo folder.",11,false)); }
            else if(record.type!="video") { Image image=Image.FromFile(path); PictureBox picture=new PictureBox{ Image=image, SizeMode=PictureBoxSizeMode.Zoom, Dock=DockStyle.Fill, BackColor=Ui.Stage }; picture.Disposed += delegate { image.Dispose(); }; display.Controls.Add(picture); }
            else { FlowLayoutPanel playback=Ui.Column(); playback.BackColor=Ui.Stage; playback.Controls.Add(Ui.Label("Video ready",22,true)); playback.Controls.Add(Ui.Label("Open your clip in the Windows video player.",11,false)); playback.Controls.Add(IconButton("Play video","play",delegate { Ui.Open(path); },true)); display.Controls.Add(playback); }
            // The display is added before the sidebar, so under reverse docking order the sidebar
            // takes the right edge first and the display fills the rest.
            shell.Controls.Add(display); shell.Controls.Add(sidebar);
        }

        private void ShowSubscription()
        {
            // The callbacks let the view create or open an event, open the gallery or events page,
            // and open a chat link built from Bot(). The community action copies a link request to
            // the clipboard only when the license is active.
            SubscriptionView view=new SubscriptionView(store,license,UpdateSubscription,delegate { if(store.Selected==null) CreateEvent(); else Navigate("booth"); },delegate { Navigate("gallery"); },RequestPlan,delegate { Ui.Open("https://t.me/"+Bot()); },delegate { if(license.Active){ Clipboard.SetText("/link "+store.Auth.key); MessageBox.Show(this,"Paste this request privately into @"+Bot()+", then send /community.","Community access"); } },delegate { Navigate("events"); }); content.Controls.Add(view);
        }
    }
}
