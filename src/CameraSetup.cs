/*
 * Lets the user pick where photos come from (a webcam or capture card, a tethered camera, or a
 * transfer folder) and which device and format to use. CameraCatalog.Scan runs on a worker task.
 * For "webcam" it lists FlashCap devices and their formats. For any other source it reads the
 * "cameras" entries from the hardware status. CameraSetupDialog seeds a CameraSelection from
 * NativeState, scans when it is shown or when the source changes, and fills the device and format
 * lists from the result. A generation counter discards results from scans that a newer scan or
 * closing the form has superseded.
 */
using FlashCap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalvoVex.Native {
    /// <summary>
    /// One entry in the device list; ToString returns Name, so the combo box shows the name while
    /// Id and Formats travel with the item.
    /// </summary>
    internal sealed class CameraOption {
        internal string Id;
        internal string Name;
        internal List<string> Formats = new List<string>();
        public override string ToString() { return Name; }
    }

    internal sealed class CameraSelection {
        /// <summary>
        /// Source holds "webcam", "dcc" or "folder", matching the three entries of the source combo
        /// box in order.
        /// </summary>
        internal string Source = "webcam";
        internal string DeviceId = "";
        internal string Format = "";
        internal string Folder = "";
    }

    internal sealed class CameraCatalog : ICameraCatalog {
        private readonly CameraHardware hardware;
        internal CameraCatalog(CameraHardware hardware) { this.hardware = hardware; }
        public Task<List<CameraOption>> Scan(string source) {
            return Task.Run(() => {
                if (source == "webcam") {
                    // Formats with an unknown pixel format are dropped, and devices left with no
                    // formats are dropped too. Formats within 1920x1080 come first, then larger
                    // areas first; for example 3840x2160, 1280x720 and 1920x1080 order as
                    // 1920x1080, 1280x720, 3840x2160.
                    return Webcam.Enumerate().Select(d => new CameraOption {
                        Id = Convert.ToString(d.Identity),
                        Name = d.Name + " · " + d.DeviceType,
                        Formats = d.Characteristics
                            .Where(f => f.PixelFormat != PixelFormats.Unknown)
                            .OrderByDescending(f => f.Width <= 1920 && f.Height <= 1080)
                            .ThenByDescending(f => f.Width * f.Height)
                            .Select(f => f.ToString()).Distinct().ToList()
                    }).Where(d => d.Formats.Count > 0).ToList();
                }

                // The status is serialized and then deserialized so its keys can be read from a
                // plain dictionary whatever type Status returns.
                Dictionary<string,object> status = NativeStore.Json().Deserialize<Dictionary<string,object>>(NativeStore.Json().Serialize(hardware.Status()));
                // If "cameras" is missing or is not an ArrayList, items is null and the result is
                // an empty list.
                System.Collections.ArrayList items = status.ContainsKey("cameras") ? status["cameras"] as System.Collections.ArrayList : null;
                List<CameraOption> result = new List<CameraOption>();
                // Each entry is cast to a dictionary and read by its "id" and "name" keys;
                // tethered cameras get the single format "Still photos".
                if (items != null) foreach (Dictionary<string,object> device in items) {
                    result.Add(new CameraOption { Id = Convert.ToString(device["id"]), Name = Convert.ToString(device["name"]), Formats = new List<string> { "Still photos" } });
                }
                return result;
            });
        }
    }

    internal sealed class CameraSetupDialog : Form {
        /// <summary>
        /// Holds the chosen settings; the caller reads it after the dialog closes with OK.
        /// </summary>
        internal readonly CameraSelection Value;
        private readonly ICameraCatalog catalog;
        private readonly ComboBox sources = Ui.Choices("Webcam / USB capture card", "Tethered camera", "Photo transfer folder");
        private readonly ComboBox devices = Ui.Choices();
        private readonly ComboBox formats = Ui.Choices();
        private readonly Label deviceLabel = Ui.Label("Camera", 9, true);
        private readonly Label formatLabel = Ui.Label("Capture format", 9, true);
        private readonly Label folderLabel = Ui.Label("Transfer folder", 9, true);
        private readonly Label message = Ui.Label("", 10);
        private readonly TextBox folder = Ui.Text("");
        private readonly Button use, rescan, choose, driver;
        /// <summary>
        /// Bumped by each scan and on close; a scan applies its results only while its own number
        /// is still current.
        /// </summary>
        private int generation;
        /// <summary>
        /// True while a device scan is running; it disables the Use, Rescan and source controls.
        /// </summary>
        private bool scanning;
        internal Task ScanOperation { get; private set; }

        internal CameraSetupDialog(NativeState state, ICameraCatalog catalog, Action openDriver) {
            this.catalog = catalog;
            // The saved device id comes from tetheredId when the source is "dcc" and from cameraId
            // otherwise.
            Value = new CameraSelection { Source = state.source,
                DeviceId = state.source == "dcc" ? state.tetheredId : state.cameraId,
                Format = state.cameraFormat, Folder = state.watchFolder ?? "" };
            Ui.Style(this, "Camera setup - TalvoVex", 760, 690);
            MinimumSize = new System.Drawing.Size(660, 540);

            FlowLayoutPanel panel = Ui.Column();
            panel.Padding = new Padding(24, 20, 24, 10);
            Controls.Add(panel);
            panel.Controls.Add(new WorkspaceHeader("Camera setup", "Choose a source, select the camera, then connect."));
            // Setting the index here, before the change handler is attached at the end of the
            // constructor, keeps the saved device and format from being cleared.
            sources.SelectedIndex = state.source == "dcc" ? 1 : (state.source == "folder" ? 2 : 0);
            Ui.Field(panel, "Photo source", sources);
            panel.Controls.Add(deviceLabel); panel.Controls.Add(devices);
            panel.Controls.Add(formatLabel); panel.Controls.Add(formats);
            panel.Controls.Add(folderLabel);
            folder.ReadOnly = true; folder.Text = Value.Folder;
            panel.Controls.Add(folder);
            choose = Ui.Button("Choose transfer folder", () => {
                using (FolderBrowserDialog d = new FolderBrowserDialog { SelectedPath = folder.Text, Description = "Folder where camera transfer software saves JPEG/PNG photos" })
                    if (d.ShowDialog(this) == DialogResult.OK) { folder.Text = d.SelectedPath; Value.Folder = d.SelectedPath; RefreshValidity(); }
            });
            panel.Controls.Add(choose);

            FlowLayoutPanel row = Ui.Row();
            // Starts a scan and hands the button that scan's task.
            rescan = Ui.AsyncButton("Rescan cameras", () => { StartScan(); return ScanOperation; });
            driver = Ui.Button("Open camera driver", openDriver);
            row.Controls.Add(rescan); row.Controls.Add(driver);
            panel.Controls.Add(row);
            message.AccessibleName = "Camera setup message";
            message.MinimumSize = new System.Drawing.Size(0, 48);
            panel.Controls.Add(message);

            foreach (Control c in new Control[] { sources, devices, formats, folder }) { c.Tag = "stretch"; c.Width = 650; }
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(24, 12, 24, 12) };
            // ValidSelection is checked again because Enter reaches this handler through
            // AcceptButton.
            use = Ui.Button("Use selected camera", () => {
                if (!ValidSelection()) return;
                Value.Source = Source; CameraOption d = devices.SelectedItem as CameraOption;
                // In folder mode the device and format in Value are left as they were; only the
                // folder is updated.
                if (Source != "folder") { Value.DeviceId = d.Id; Value.Format = Convert.ToString(formats.SelectedItem); }
                Value.Folder = folder.Text; DialogResult = DialogResult.OK;
            }, true);
            use.Dock = DockStyle.Right;
            use.AutoSize = false; use.Width = 190;
            Button cancel = Ui.Button("Cancel", () => DialogResult = DialogResult.Cancel);
            cancel.Dock = DockStyle.Left;
            cancel.AutoSize = false; cancel.Width = 100;
            footer.Controls.Add(cancel); footer.Controls.Add(use); Controls.Add(footer);
            AcceptButton = use; CancelButton = cancel;
            // Refills formats for the newly selected device and reselects the saved format when
            // that device offers it, otherwise the first one.
            devices.SelectedIndexChanged += (s,e) => {
                formats.Items.Clear(); CameraOption d = devices.SelectedItem as CameraOption;
                if (d != null) { formats.Items.AddRange(d.Formats.Cast<object>().ToArray());
                    int index = d.Formats.IndexOf(Value.Format); if (formats.Items.Count > 0) formats.SelectedIndex = index >= 0 ? index : 0;
                }
                RefreshValidity();
            };
            formats.SelectedIndexChanged += (s,e) => RefreshValidity();
            // Switching source clears the saved device and format, so the new scan defaults to its
            // first entries.
            sources.SelectedIndexChanged += (s,e) => { Value.DeviceId = ""; Value.Format = ""; StartScan(); };
            Shown += (s,e) => StartScan();
            // Invalidates any scan still running so it will not touch controls after the form has
            // closed.
            FormClosed += (s,e) => generation++;
        }
        /// <summary>
        /// Maps the combo index back to the source string: 1 is "dcc", 2 is "folder", and anything
        /// else is "webcam".
        /// </summary>
        private string Source { get { return sources.SelectedIndex == 1 ? "dcc" : (sources.SelectedIndex == 2 ? "folder" : "webcam"); } }
        /// <summary>
        /// Folder mode needs an existing directory; the other modes need a selected device and
        /// format; nothing is valid during a scan.
        /// </summary>
        private bool ValidSelection() {
            return !scanning && (Source == "folder" ? System.IO.Directory.Exists(folder.Text)
                : (devices.SelectedItem is CameraOption && formats.SelectedIndex >= 0));
        }
        private void RefreshValidity() { use.Enabled = ValidSelection(); rescan.Enabled = !scanning; sources.Enabled = !scanning; }
        private void StartScan() { ScanOperation = Rescan(); }
        private async Task Rescan() {
            // The generation and source are captured before the await so the results can be
            // matched to this request.
            int current = ++generation; string requested = Source;
            scanning = true; devices.Items.Clear(); formats.Items.Clear();
            bool folderMode = requested == "folder";
            deviceLabel.Visible = formatLabel.Visible = !folderMode;
            Ui.InputVisible(devices, !folderMode); Ui.InputVisible(formats, !folderMode);
            folderLabel.Visible = choose.Visible = folderMode; Ui.InputVisible(folder, folderMode);
            driver.Visible = requested == "dcc"; rescan.Visible = !folderMode; RefreshValidity();
            // Folder mode does not scan; it only shows the folder controls and its guidance text.
            if (folderMode) { scanning = false; message.Text = "Your transfer software must save JPEG/PNG photos into this folder. Booth mode waits for a new shot after each countdown. For continuous roaming imports, use Photoman."; RefreshValidity(); return; }
            message.Text = "Scanning for cameras…";
            // Errors and the final reset of the scanning flag apply only if this scan is still
            // current, so a newer scan keeps its own flag.
            try {
                List<CameraOption> options = await catalog.Scan(requested);
                // Results are dropped if the form was disposed or another scan started meanwhile.
                if (IsDisposed || current != generation) return;
                devices.Items.AddRange(options.Cast<object>().ToArray());
                // The saved device is restored when its id is found, otherwise the first device is
                // used. Setting SelectedIndex fires the devices handler, which fills the formats.
                int index = options.FindIndex(d => d.Id == Value.DeviceId);
                if (options.Count > 0) devices.SelectedIndex = index >= 0 ? index : 0;
                message.Text = options.Count == 0
                    ? (requested == "dcc" ? "No tethered camera found. Open the camera driver, connect a supported camera, then rescan." : "No compatible webcam found. Check the USB cable and Windows camera permissions, then rescan.")
                    : (requested == "dcc" ? "Tethered cameras capture still photos. A successful test photo is required after connecting." : "Choose a camera and capture format. Saved selections are restored when available.");
            } catch (Exception ex) { if (!IsDisposed && current == generation) message.Text = "Unable to scan cameras. " + ex.Message; }
            finally { if (!IsDisposed && current == generation) { scanning = false; RefreshValidity(); } }
        }
    }
}
