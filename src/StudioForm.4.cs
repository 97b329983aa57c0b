/*
 * Builds the Local workspace page with backup and restore, the studio folder, browser import, QR
 * sharing setup and notices, and holds form helpers used by the booth and editors. These helpers
 * include a guard before leaving an editor with unsaved edits, a refresh of booth controls from
 * camera, busy and activation state, Ctrl+S and space-key focus checks, camera and format tests,
 * and hardware capture wrappers. StartPhotoman checks the transfer folder and, after an awaited
 * verification, confirms that the generation and selected event are unchanged before it starts the
 * inbox and its timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalvoVex.Native;
using FlashCap;

namespace TalvoVex.Native
{
sealed partial class StudioForm : Form
{
    /// <summary>
    /// Rebuilds the storage page from current state, so the QR button label reflects cloudToken
    /// only as it was when the page was built.
    /// </summary>
    void ShowStorage()
    {
        var plate = Page("Local workspace", "Back up your studio and manage files saved on this PC.");
        FlowLayoutPanel section; Section(plate, 210, out section);
        section.Controls.Add(Ui.Label("Backup & restore", 15, true));
        section.Controls.Add(Ui.Label("Keep a copy of events, photos, artwork and Flipbook frames. Activation stays with this Windows account.", 10, false));
        var backups = Ui.Row();
        backups.Controls.Add(IconButton("Create backup", "download", delegate {
            // The default name carries a local timestamp, such as
            // TalvoVex-20240101-093000.talvovex.zip, so repeated backups get distinct names.
            using (var dialog = new SaveFileDialog{Filter="TalvoVex studio backup|*.talvovex.zip", FileName="TalvoVex-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".talvovex.zip"})
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    // An existing file is never overwritten, even when the save dialog allowed the
                    // choice.
                    if (File.Exists(dialog.FileName)) throw new IOException("Choose a new filename to keep your existing backup.");
                    store.Backup(dialog.FileName);
                    MessageBox.Show(this, "Backup saved.", "TalvoVex");
                }
        }, true));
        // The restore stops Photoman before Restore runs and reloads the events afterwards; the
        // message reports the capture count that Restore returns.
        backups.Controls.Add(Ui.Button("Restore backup", delegate {
            using (var dialog = new OpenFileDialog{Filter="TalvoVex studio backup|*.talvovex.zip;*.zip"})
                if (dialog.ShowDialog(this) == DialogResult.OK) { StopPhotoman(); int restored = store.Restore(dialog.FileName); RefreshEvents(); MessageBox.Show(this, "Restored " + restored + " captures.", "TalvoVex"); }
        }));
        section.Controls.Add(backups);
        FlowLayoutPanel folders; Section(plate, 145, out folders);
        folders.Controls.Add(Ui.Label("Studio files", 15, true));
        // A fixed height with ellipsis keeps a long root path on one line instead of growing the
        // section.
        var location = Ui.Label(store.Root, 9, false); location.Tag = "stretch"; location.AutoSize = false; location.AutoEllipsis = true; location.Height = 24;
        folders.Controls.Add(location);
        folders.Controls.Add(IconButton("Open studio folder", "folder", delegate { Ui.Open(store.Root); }));
        var imported = (StudioButton)Ui.AsyncButton("Import browser data", ImportBrowserExport, false, null);
        plate.Controls.Add(imported);
        // The notice appears only when ConfigureQr reports success; a cancelled setup stays
        // silent.
        plate.Controls.Add(Ui.Button(string.IsNullOrEmpty(cloudToken) ? "Set up QR sharing" : "QR sharing settings", delegate { if (ConfigureQr()) workflowNotice.ShowMessage("QR sharing connected. Photos are uploaded only after you choose Share with QR and confirm."); }));
        plate.Controls.Add(Ui.Label("Export your original browser studio first. Your existing native files are kept.", 9, false));
        var trust = Ui.Row();
        trust.Controls.Add(Ui.Button("About, privacy & payments", delegate { using(var dialog=new TrustDialog("about")) dialog.ShowDialog(this); }));
        trust.Controls.Add(Ui.Button("Third-party notices", delegate {
            // The notices text comes from an embedded resource and is shown in a read-only,
            // scrollable monospace box; the stream, reader and dialog are disposed together when
            // the dialog closes.
            using (var resource=typeof(StudioForm).Assembly.GetManifestResourceStream("TalvoVex.NOTICES.txt")) using(var reader=new StreamReader(resource)) using(var dialog=new Form()) { Ui.Style(dialog,"Third-party notices",800,650); dialog.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Text=reader.ReadToEnd(),BackColor=Ui.Background,ForeColor=Ui.Muted,BorderStyle=BorderStyle.None,Font=new Font("Consolas",10f)}); dialog.ShowDialog(this); }
        }));
        plate.Controls.Add(trust);
    }
    /// <summary>
    /// Errors that arrive after the form is disposed are dropped, because the notice control can no
    /// longer be shown.
    /// </summary>
    internal void ReportError(Exception error)
    {
        if (!IsDisposed) workflowNotice.ShowMessage(error.Message);
    }
    /// <summary>
    /// Returns true when navigation may go ahead. The confirmUnsaved hook, when set, replaces the
    /// message box. No discards the edits, Yes returns the result of TrySaveChanges, and Cancel or
    /// any other answer keeps the editor. A save that throws is reported and blocks leaving.
    /// </summary>
    bool CanLeaveEditor()
    {
        // Only direct children of content are checked, so an editor nested deeper is not found.
        var editor = content.Controls.Cast<Control>().OfType<IDraftEditor>().FirstOrDefault();
        if (editor == null || !editor.HasUnsavedChanges) return true;
        var choice = confirmUnsaved == null
            ? MessageBox.Show(this, "Save changes to " + editor.DraftName + " before leaving?\n\nYes: save and continue. No: discard these edits. Cancel: keep editing.", "Unsaved changes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question)
            : confirmUnsaved(editor.DraftName);
        if (choice == DialogResult.No) return true;
        if (choice != DialogResult.Yes) return false;
        try { return editor.TrySaveChanges(); } catch (Exception error) { ReportError(error); return false; }
    }
    void OpenCameraSettings()
    {
        // Finds the button by its visible text anywhere under content and does nothing when the
        // current page has none.
        var settings=DescendantsOf(content).OfType<Button>().FirstOrDefault(candidate=>candidate.Text=="Camera settings");
        if(settings!=null)settings.PerformClick();
    }
    void RefreshBoothReadiness()
    {
        // A webcam counts as ready when its stream is ready; any other source counts as ready only
        // after hardwareTested is set. Motion modes need a webcam, so non-webcam sources allow
        // Photo only.
        bool ready = store.State.source == "webcam" ? webcam.IsReady : hardwareTested;
        bool motionAllowed = store.State.source == "webcam" || mode == "photo";
        if (cameraIndicator != null && !cameraIndicator.IsDisposed) {
            cameraIndicator.Visible = webcam.IsReady || hardwareTested;
            cameraIndicator.Text = store.State.source == "webcam" ? "Camera on" : "Camera ready";
            cameraIndicator.Enabled = !busy && !cameraTransition;
        }
        if (cameraPowerButton != null && !cameraPowerButton.IsDisposed) {
            // Cancel connection is offered only while a transition has a cancellation source;
            // during a transition without one the button is disabled.
            cameraPowerButton.Text = cameraTransition && connectionCancellation != null ? "Cancel connection" : (ready ? "Disconnect camera" : "Enable camera");
            cameraPowerButton.Primary = !ready && !cameraTransition; cameraPowerButton.Enabled = !busy && (!cameraTransition || connectionCancellation != null); cameraPowerButton.Invalidate();
        }
        // The rest touches controls that exist only on the booth page.
        if (page != "booth") return;
        // Mode buttons are matched by AccessibleDescription; the four motion modes are enabled
        // only for a webcam source.
        foreach (var mode in DescendantsOf(content).OfType<StudioButton>().Where(b => new[]{"gif","boomerang","video","flipbook"}.Contains(b.AccessibleDescription))) mode.Enabled=!busy && !cameraTransition && store.State.source=="webcam";
        if (startCaptureButton != null && !startCaptureButton.IsDisposed) startCaptureButton.Enabled = !busy && !cameraTransition && ready && motionAllowed && license.Active;
        // Messages are checked in priority order: activation, then connecting, then photo-only
        // source, then camera not enabled, and only then the mode hint.
        if (boothReadiness != null && !boothReadiness.IsDisposed) boothReadiness.Text = !license.Active ? "Activation required before capturing." : cameraTransition ? "Connecting to the camera…" : !motionAllowed ? "This camera source supports Photo only. Use a webcam for motion modes." : !ready ? "Enable your camera to start." : ModeDescription() + " · SPACE to capture";
        // The placeholder overlay is written only when idle and not ready, so it never covers a
        // capture in progress.
        if (preview != null && !preview.IsDisposed && !busy && !ready) { preview.Overlay = "Enable your camera"; preview.SmallText = "Choose Enable camera above. Your photos will appear here."; preview.Invalidate(); }
    }

    void ReturnToGallery() { ShowGallery(galleryPage, galleryAll); }
    /// <summary>
    /// Navigates to the booth only when the capture's event still exists and SelectEvent accepts
    /// it.
    /// </summary>
    void NewSessionFor(CaptureRecord capture)
    {
        var owner=store.State.events.Find(item=>item.id==capture.eventId);
        if(owner!=null&&SelectEvent(owner))Navigate("booth");
    }
    bool FocusConsumesSpace()
    {
        // Descends through nested containers to the innermost focused control, because
        // ActiveControl on the form may be only a panel.
        Control owner=ActiveControl; while(owner is ContainerControl nested&&nested.ActiveControl!=null)owner=nested.ActiveControl;
        // True for controls where space already has its own meaning, such as pressing a button or
        // typing.
        return owner is Button||owner is CheckBox||owner is ComboBox||owner is TextBoxBase||owner is NumericUpDown||owner is TrackBar;
    }
    /// <summary>
    /// Ctrl+S is always consumed while a draft editor is open, even if the save fails; other keys
    /// go to the base handler.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message,Keys keys){ if(keys==(Keys.Control|Keys.S)){ IDraftEditor editor=content.Controls.Cast<Control>().OfType<IDraftEditor>().FirstOrDefault(); if(editor!=null){ Try(delegate{editor.TrySaveChanges();}); return true; } } return base.ProcessCmdKey(ref message,keys); }
    void OnEventChoiceChanged(Object sender,EventArgs e){
            // Ignored while the event list is being refilled or an operation runs, so programmatic
            // changes do not reselect events.
            if(updatingEvents||busy)return;var selected=eventChoice.SelectedItem as BoothEvent;if(selected==null)return;SelectEvent(selected);}
    void OpenHardwareDriver(){
            hardware.OpenDriver();}
    static CaptureDeviceDescriptor[] EnumerateCameras(){
        return Webcam.Enumerate();}
    bool IsSavedCamera(CaptureDeviceDescriptor d){
        return Convert.ToString(d.Identity)==store.State.cameraId;}
    bool IsSavedFormat(VideoCharacteristics f){
        // Saved formats are matched by their ToString text, and unknown pixel formats never match.
        return f.PixelFormat!=PixelFormats.Unknown&&f.ToString()==store.State.cameraFormat;}
    static bool IsSupportedFormat(VideoCharacteristics f){
        // For example, 1920x1080 passes, while 3840x2160 is rejected by its width.
        return f.PixelFormat!=PixelFormats.Unknown&&f.Width<=1920;}
    static int PixelCount(VideoCharacteristics f){
        // For example, 1280x720 gives 921600.
        return f.Width*f.Height;}
    static bool HasKnownPixelFormat(VideoCharacteristics f){
        return f.PixelFormat!=PixelFormats.Unknown;}
    /// <summary>
    /// The final argument true requests a preview frame, while CaptureHardwarePhoto passes false
    /// for a full capture.
    /// </summary>
    object CaptureHardwarePreview(){
            return hardware.Capture(store.State.source,store.State.tetheredId,true);}
    object CaptureHardwarePhoto(){
            return hardware.Capture(store.State.source,store.State.tetheredId,false);}
async Task ConfigureAndShareQr(CaptureRecord record)
{
    // Without a token the setup runs first, and the review is reopened rather than uploading
    // straight away.
    if(string.IsNullOrEmpty(cloudToken)){ if(ConfigureQr())ShowReview(record); return; }
    await ShareQr(record);
}
async void RunPhotomanPoll()
{
    await PollPhotoman();
}
async Task StartPhotoman(bool includeExisting)
{
    // The method returns quietly when a start is already pending, an operation or camera change is
    // running, or no event is selected.
    if (photomanStarting || busy || cameraTransition || store.Selected == null) return;
    // The "." fallback only gives GetFullPath a valid argument; an empty setting is still rejected
    // on the next line.
    string root = store.State.photomanFolder.Length == 0 ? "." : store.State.photomanFolder;
    string fullRoot = Path.GetFullPath(root), studio = store.Root.TrimEnd(Path.DirectorySeparatorChar);
    if (store.State.photomanFolder.Length == 0 || !Directory.Exists(fullRoot)) throw new InvalidOperationException("Choose an existing camera transfer folder first.");
    // Appending the separator keeps a sibling such as Studio2 from matching a root named Studio,
    // while the root itself and its subfolders are rejected.
    if (string.Equals(fullRoot, studio, StringComparison.OrdinalIgnoreCase) || fullRoot.StartsWith(studio + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Choose the camera's transfer folder outside the TalvoVex studio folder to avoid importing your own outputs.");
    // The generation is read after StopPhotoman, and the event id is snapshotted, so any stop,
    // restart or event switch during the await can be detected.
    StopPhotoman(); int generation = photomanGeneration; string selectedId = store.Selected.id;
    photomanStarting = true; RefreshPhotoman();
    // The finally block clears the starting flag and refreshes the UI even on an early return or
    // an exception.
    try {
        // Abandons the start if verification fails or the form, event or generation changed while
        // awaiting.
        if (!await VerifyOperation() || generation != photomanGeneration || store.Selected == null || store.Selected.id != selectedId || closing || IsDisposed) return;
        // The counters are reset for the new session, and the timer drives polling from here on.
        photomanInbox = new PhotomanInbox(fullRoot, includeExisting, null); photomanEventId = selectedId; photomanImported = photomanSkipped = 0; photomanMessage = "Watching for new JPEG / PNG photos. Originals stay in the transfer folder."; photomanTimer.Start();
    } finally { photomanStarting = false; RefreshPhotoman(); }
}
}
}
