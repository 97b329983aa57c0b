using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TalvoVex.Native
{
    internal static class PhotoImages {
        /// <summary>
        /// Shrinks an image so its longer side is at most edge and never enlarges it, because the
        /// scale is capped at 1. A 4000x3000 source with edge 3600 gets scale 0.9 and becomes
        /// 3600x2700. The result is a new 32bpp ARGB bitmap that the caller owns.
        /// </summary>
        internal static Bitmap Limit(Image source, int edge) {
            double scale = Math.Min(1, (double)edge / Math.Max(source.Width, source.Height));
            // Each side is kept at least 1 pixel, so a very thin image scaled hard still gives a
            // valid bitmap.
            Bitmap result = new Bitmap(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)), PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(result)) {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, new Rectangle(Point.Empty, result.Size));
            }
            return result;
        }
        /// <summary>
        /// Decodes photo bytes, applies any EXIF orientation, and returns a copy limited to edge
        /// pixels (3600 by default). The bytes go to NativeStore.ValidateImage with a 10,000,000
        /// limit before decoding.
        /// </summary>
        internal static Bitmap Load(byte[] bytes, int edge = 3600) {
            NativeStore.ValidateImage(bytes, 10000000);
            // Image.FromStream needs its stream for as long as the image is used, so Limit copies
            // the pixels into a new bitmap before the stream is disposed.
            using (MemoryStream stream = new MemoryStream(bytes))
            using (Image source = Image.FromStream(stream)) {
                // 0x0112 is the EXIF orientation tag; an image without it needs no rotation. The
                // id list is checked first because GetPropertyItem throws for an absent tag
                // (ArgumentException on .NET Framework, a plain Exception under Mono).
                if (Array.IndexOf(source.PropertyIdList, 0x0112) >= 0) try {
                    PropertyItem item = source.GetPropertyItem(0x0112);
                    int orientation = BitConverter.ToUInt16(item.Value, 0);
                    // The table is indexed by the orientation value, which runs from 1 to 8, so
                    // slot 0 is only padding. For example, value 6 maps to Rotate90FlipNone and
                    // value 3 to Rotate180FlipNone.
                    var rotations = new[] { RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX,
                        RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate180FlipX, RotateFlipType.Rotate90FlipX,
                        RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone };
                    // Values outside 1 to 8 are ignored and the image keeps its stored
                    // orientation.
                    if (orientation >= 1 && orientation <= 8) source.RotateFlip(rotations[orientation]);
                } catch (ArgumentException) { }
                return Limit(source, edge);
            }
        }
        /// <summary>
        /// Renders the source onto a fixed-size 24bpp canvas with no alpha channel, passing the
        /// whole width by height rectangle to Composer.Fit.
        /// </summary>
        internal static Bitmap Card(Image source, int width, int height) {
            var result = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(result)) {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                Composer.Fit(graphics, source, new RectangleF(0, 0, width, height), null);
            }
            return result;
        }
        /// <summary>
        /// Encodes with the default JPEG encoder settings; no quality parameter is passed.
        /// </summary>
        internal static byte[] Jpeg(Image image) {
            using (var stream = new MemoryStream()) {
                image.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }
    }

    /// <summary>
    /// Replaces key-coloured pixels of a photo with a background colour and an optional background
    /// image. The decoded background is cached between calls and reloaded only when its resolved
    /// path changes.
    /// </summary>
    internal sealed class ChromaProcessor : IDisposable {
        private Bitmap background;
        private string backgroundPath;
        /// <summary>
        /// Incremented once per successful background decode, so it counts cache misses.
        /// </summary>
        internal int BackgroundLoads;
        /// <summary>
        /// Returns a new bitmap that the caller must dispose. A previewEdge above 0 shrinks the
        /// working photo first; otherwise the limit equals the photo's longest side, so Limit gives
        /// a full-size copy.
        /// </summary>
        internal Bitmap Apply(Image source, ChromaSettings options, NativeStore store, int previewEdge = 0) {
            using (Bitmap photo = PhotoImages.Limit(source, previewEdge > 0 ? previewEdge : Math.Max(source.Width, source.Height))) {
                // With keying off or no settings, the caller still gets its own copy, so disposing
                // the result never touches the source.
                if (options == null || !options.enabled) return new Bitmap(photo);
                string path = string.IsNullOrEmpty(options.backgroundFile) ? "" : store.Resolve(options.backgroundFile);
                // backgroundPath is cleared before loading. If Composer.Load throws, the cache
                // stays empty and the next call tries again instead of keeping a stale image under
                // the new path.
                if (path != backgroundPath) { if (background != null) { background.Dispose(); background = null; }
                    backgroundPath = null; if (path.Length > 0) { using (Bitmap full = Composer.Load(path)) background = PhotoImages.Limit(full, 2400); BackgroundLoads++; } backgroundPath = path; }
                Bitmap result = new Bitmap(photo.Width, photo.Height, PixelFormat.Format32bppArgb);
                // On any failure the partly built result is disposed and the exception rethrown,
                // so only a finished bitmap ever reaches the caller.
                try {
                    // The canvas starts as the background colour, (32,40,56) by default, with the
                    // background image drawn over it. Each output pixel later blends the photo
                    // over this pixel.
                    using (Graphics g = Graphics.FromImage(result)) { g.Clear(Composer.ColorOf(options.backgroundColor, Color.FromArgb(32, 40, 56))); if (background != null) Composer.Fit(g, background, new RectangleF(0, 0, result.Width, result.Height), null); }
                    // The key is reduced to chromaticity, its channels scaled to sum to 255, so
                    // brightness does not affect matching. Lime (0,255,0) gives pr=0, pg=255,
                    // pb=0. A black key would sum to 0, so total is set to 1 to avoid dividing by
                    // zero.
                    Color key = Composer.ColorOf(options.keyColor, Color.Lime); double total = key.R + key.G + key.B; if (total == 0) total = 1;
                    double pr = key.R / total * 255, pg = key.G / total * 255, pb = key.B / total * 255;
                    // Softness has a floor of 1 because it is a divisor. Spill is turned from a
                    // percentage into a 0 to 1 factor.
                    double tolerance = Composer.Bound(options.tolerance, 5, 160), softness = Composer.Bound(options.softness, 1, 100), spill = Composer.Bound(options.spill, 0, 100) / 100.0;
                    Rectangle rect = new Rectangle(0, 0, result.Width, result.Height);
                    BitmapData source2 = photo.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try {
                        BitmapData target = result.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                        try {
                            // Only width*4 bytes per row are copied. Each row starts at Scan0 plus
                            // y*Stride, because the stride can include padding.
                            byte[] row = new byte[result.Width * 4], originalRow = new byte[row.Length];
                            for (int y = 0; y < result.Height; y++) {
                                Marshal.Copy(IntPtr.Add(source2.Scan0, y * source2.Stride), row, 0, row.Length);
                                // The target row already holds the background, so it is both the
                                // lower blend layer and the output buffer.
                                Marshal.Copy(IntPtr.Add(target.Scan0, y * target.Stride), originalRow, 0, originalRow.Length);
                                for (int i = 0; i < row.Length; i += 4) {
                                    // In Format32bppArgb memory the bytes are ordered B,G,R,A. The
                                    // chromaticity differences pair byte i+2 with key.R, byte i+1
                                    // with key.G and byte i with key.B.
                                    double blue = row[i + 2], green = row[i + 1], red = row[i], total2 = blue + green + red;
                                    // Pixels with a channel sum of 3 or less stay fully opaque,
                                    // because near-black colours have no usable chromaticity.
                                    double alpha = 1; if (total2 > 3) { double rr = blue / total2 * 255 - pr, gg = green / total2 * 255 - pg, bb = red / total2 * 255 - pb;
                                        // The distance minus tolerance, divided by softness and
                                        // clamped, then smoothed with 3a²-2a³. A pure green pixel
                                        // against a Lime key has distance 0 and alpha 0. With
                                        // tolerance 40 and softness 10, a distance of 45 gives 0.5
                                        // and stays 0.5 after smoothing.
                                        alpha = Composer.Bound((Math.Sqrt(rr * rr + gg * gg + bb * bb) - tolerance) / softness, 0, 1); alpha = alpha * alpha * (3 - 2 * alpha); }
                                    // Transparent photo pixels also let the background through.
                                    alpha *= row[i + 3] / 255.0;
                                    if (alpha < 1) {
                                        // Spill removal lowers the channel that dominates the key
                                        // by its excess over the other two channels, scaled by
                                        // spill and by how transparent the pixel is. With spill 1,
                                        // alpha 0.5, green 200 and the others at most 100, green
                                        // drops by 50 to 150.
                                        if (key.G >= key.R && key.G >= key.B) green -= Math.Max(0, green - Math.Max(blue, red)) * spill * (1 - alpha);
                                        else if (key.B >= key.R) red -= Math.Max(0, red - Math.Max(blue, green)) * spill * (1 - alpha);
                                        else blue -= Math.Max(0, blue - Math.Max(green, red)) * spill * (1 - alpha);
                                    }
                                    // Standard over-blend: the photo channel times alpha plus the
                                    // background channel times 1-alpha. The output is always fully
                                    // opaque.
                                    originalRow[i] = (byte)Math.Round(red * alpha + originalRow[i] * (1 - alpha));
                                    originalRow[i + 1] = (byte)Math.Round(green * alpha + originalRow[i + 1] * (1 - alpha));
                                    originalRow[i + 2] = (byte)Math.Round(blue * alpha + originalRow[i + 2] * (1 - alpha));
                                    originalRow[i + 3] = 255;
                                }
                                Marshal.Copy(originalRow, 0, IntPtr.Add(target.Scan0, y * target.Stride), originalRow.Length);
                            }
                        } finally { result.UnlockBits(target); }
                    } finally { photo.UnlockBits(source2); }
                    return result;
                } catch { result.Dispose(); throw; }
            }
        }
        /// <summary>
        /// Releases only the cached background; bitmaps returned by Apply belong to their callers.
        /// </summary>
        public void Dispose() { if (background != null) { background.Dispose(); background = null; } }
    }

    /// <summary>
    /// Polls a single folder, without subfolders, for JPEG and PNG files. A file is reported once
    /// its size and write time have stopped changing for 700 ms.
    /// </summary>
    internal sealed class PhotomanInbox {
        private readonly string folder; private readonly Func<long> now;
        private readonly Dictionary<string, Observation> files = new Dictionary<string, Observation>(StringComparer.OrdinalIgnoreCase);
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// now can be supplied as a millisecond clock; otherwise the instance stopwatch is used.
        /// Field initialisers run first, so clock exists when the lambda is created.
        /// </summary>
        internal PhotomanInbox(string folder, bool includeExisting, Func<long> now = null) {
            this.folder = Path.GetFullPath(folder); this.now = now ?? (() => clock.ElapsedMilliseconds);
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Choose an existing camera transfer folder.");
            // Files already present are recorded as Done unless includeExisting is true, so only
            // new arrivals are reported by default.
            foreach (string path in Photos()) { FileInfo info = new FileInfo(path); files[path] = new Observation { Signature = Signature(info), Since = this.now(), Done = !includeExisting }; }
        }
        /// <summary>
        /// The extension match is case-insensitive, so .JPG and .Png are included.
        /// </summary>
        private IEnumerable<string> Photos() { return Directory.EnumerateFiles(folder).Where(path => new[] { ".jpg", ".jpeg", ".png" }.Contains(Path.GetExtension(path).ToLowerInvariant())); }
        /// <summary>
        /// Builds a "length:ticks" string. A write that changes either value counts as a change.
        /// </summary>
        private static string Signature(FileInfo file) { return file.Length + ":" + file.LastWriteTimeUtc.Ticks; }
        /// <summary>
        /// A file not seen before, or with a new signature, gets its timer restarted and is skipped
        /// this pass. Files that are locked or vanish mid-check are skipped until a later pass.
        /// </summary>
        internal List<string> Ready() { var ready = new List<string>(); foreach (string path in Photos()) {
                try { FileInfo info = new FileInfo(path); string signature = Signature(info);
                    Observation observed; if (!files.TryGetValue(path, out observed) || observed.Signature != signature) { files[path] = new Observation { Signature = signature, Since = now() }; continue; }
                    // A stable, non-empty, unfinished file is returned on every call until
                    // Complete is called. A completed file that is rewritten gets a fresh
                    // Observation with Done false and is reported again.
                    if (!observed.Done && now() - observed.Since >= 700 && info.Length > 0) ready.Add(path);
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
            } return ready; }
        /// <summary>
        /// Observation is a class, so setting Done on the fetched value updates the stored entry.
        /// Unknown paths are ignored.
        /// </summary>
        internal void Complete(string path) { Observation value; if (files.TryGetValue(path, out value)) value.Done = true; }
        internal static byte[] Read(string path) { using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // Accepts 1 to 10,000,000 bytes. Because FileShare.Read is used, opening a file
                // another process still has open for writing fails with IOException.
                if (stream.Length < 1 || stream.Length > 10000000) throw new InvalidDataException("Photoman supports JPEG/PNG photos up to 10 MB.");
                using (MemoryStream data = new MemoryStream()) { stream.CopyTo(data); return data.ToArray(); } } }
        /// <summary>
        /// Returns the SHA-256 hash as 64 lowercase hex characters.
        /// </summary>
        internal static string Fingerprint(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        private sealed class Observation { internal string Signature; internal long Since; internal bool Done; }
    }

    internal static class Program {
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
        /// <summary>
        /// The resolver is attached before Run, so the embedded FlashCap assemblies can be found.
        /// Any startup exception is shown in a message box instead of crashing.
        /// </summary>
        [STAThread] private static void Main(string[] args) {
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            try { Run(args); } catch (Exception error) { MessageBox.Show(error.Message, "TalvoVex could not start", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        internal static System.Reflection.Assembly Resolve(object sender, ResolveEventArgs args) {
            string name = new System.Reflection.AssemblyName(args.Name).Name;
            // Names other than the two FlashCap assemblies return null, which leaves normal
            // loading and its failure unchanged.
            if (name != "FlashCap" && name != "FlashCap.Core") return null;
            // The event fires again for each assembly that references this one, so a copy already
            // loaded is handed back; a second copy would give the same types a second identity.
            System.Reflection.Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            // The DLL is read from the embedded resource "TalvoVex.<name>.dll" and loaded from
            // bytes.
            using (Stream resource = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("TalvoVex." + name + ".dll")) {
                if (resource == null) return null;
                MemoryStream bytes = new MemoryStream();
                try { resource.CopyTo(bytes); return System.Reflection.Assembly.Load(bytes.ToArray()); }
                finally { bytes.Dispose(); }
            }
        }
        /// <summary>
        /// With NoInlining, Run's referenced types are resolved only when Run itself is compiled,
        /// after Main has attached the resolver.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(string[] args) {
            SetProcessDPIAware(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvoVex");
            // Only --data-dir PATH is accepted. Any other argument, or a trailing --data-dir with
            // no path, throws, and Main reports it. If the option repeats, the last path wins.
            for (int option = 0; option < args.Length; option++) if (args[option] == "--data-dir" && option + 1 < args.Length) dataDirectory = Path.GetFullPath(args[++option]);
                else throw new ArgumentException("Supported option: --data-dir PATH. The native app does not start a local web server.");
            // The scope is the first 20 hex characters of SHA-256 over the uppercased full path.
            // Different casings of one directory share one instance, while different data
            // directories can run side by side.
            string scope; using (SHA256 hash = SHA256.Create()) scope = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(dataDirectory).ToUpperInvariant()))).Replace("-", "").Substring(0, 20);
            bool owner;
            using (var single = new Mutex(true, "Local\\TalvoVex-Native-" + scope, out owner)) {
                // A second instance signals the running one through the wake event and exits. If
                // that event is not open yet, it exits without signalling.
                if (!owner) {
                    try { using (var existing = EventWaitHandle.OpenExisting("Local\\TalvoVex-Wake-" + scope)) existing.Set(); }
                    catch (WaitHandleCannotBeOpenedException) { }
                    return;
                }
                // This auto-reset wake event is passed to the main form. It is created only by the
                // instance that owns the mutex.
                using (var wake = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\TalvoVex-Wake-" + scope)) {
                    var store = new NativeStore(dataDirectory);
                    PublicConfig publicConfig; using (Stream resource = typeof(Program).Assembly.GetManifestResourceStream("TalvoVex.license-config.json"))
                        using (var reader = new StreamReader(resource)) publicConfig = NativeStore.Json().Deserialize<PublicConfig>(reader.ReadToEnd());
                    // The embedded activation config must name an absolute https endpoint, or
                    // startup stops with an error.
                    if (publicConfig == null || !Uri.IsWellFormedUriString(publicConfig.endpoint, UriKind.Absolute) || !publicConfig.endpoint.StartsWith("https://"))
                        throw new InvalidDataException("Public activation configuration is missing.");
                    var license = new NativeLicense(store, new LicenseTransport(publicConfig));
                    using (var studio = new StudioForm(store, license, publicConfig, wake)) Application.Run(studio);
                }
            }
        }
    }

    /// <summary>
    /// Checks a local sharing service by calling its status endpoint on the loopback address with a
    /// bearer token.
    /// </summary>
    internal sealed class LocalQrConnection : IQrConnection {
        public async Task<bool> Check(string token) {
            // The proxy is cleared so the loopback request is not sent through a system proxy.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:43188/status");
            request.Proxy = null; request.Method = "GET"; request.Headers["Authorization"] = "Bearer " + token; request.Headers["Origin"] = "http://localhost:8000";
            // After 5 seconds the request is aborted. The resulting WebException makes the check
            // return false.
            using (CancellationTokenSource timeout = new CancellationTokenSource(5000))
            using (timeout.Token.Register(request.Abort))
                try {
                    // Non-success HTTP status codes also raise WebException and return false.
                    // Errors from parsing the body are not caught here and reach the caller.
                    using (WebResponse response = await request.GetResponseAsync())
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream())) {
                        var values = NativeStore.Json().Deserialize<Dictionary<string, object>>(await reader.ReadToEndAsync());
                        // Only a "connected" value that converts to true counts as connected.
                        return values.ContainsKey("connected") && Convert.ToBoolean(values["connected"]);
                    }
                } catch (WebException error) { if (error.Response != null) error.Response.Dispose(); return false; }
        }
    }

    /// <summary>
    /// A modal dialog that tests a sharing token. Token is set only after a successful check,
    /// together with DialogResult.OK.
    /// </summary>
    internal sealed class QrSetupDialog : Form {
        internal string Token { get; private set; }
        internal Task Operation { get; private set; }
        /// <summary>
        /// Blocks a second check while one is running, because Enter also triggers the accept
        /// button.
        /// </summary>
        private bool working;
        internal QrSetupDialog(string current, IQrConnection connection) {
            Ui.Style(this, "QR sharing setup - TalvoVex", 650, 500); var panel = Ui.Column(); Controls.Add(panel);
            panel.Controls.Add(Ui.Label("Connect QR sharing", 22, true));
            panel.Controls.Add(Ui.Label("QR sharing is optional. Your sharing service must be running on this PC. Enter its connection token to test it.", 10, false));
            TextBox token = Ui.Text(current); token.Tag = "stretch"; token.UseSystemPasswordChar = true; token.AccessibleName = "QR connection token"; Ui.Field(panel, "Connection token", token);
            Label message = Ui.Label("Testing the connection does not upload any photos.", 9, false); message.AccessibleName = "QR setup message"; panel.Controls.Add(message);
            var actions = new Panel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(26, 12, 26, 12) };
            // connect is declared before it is assigned, so the click lambda can pass the button
            // itself to Connect.
            Button connect = null; connect = Ui.Button("Connect", () => { if (working) return; Operation = Connect(connection, token, message, connect); }, true); connect.Dock = DockStyle.Right; connect.AutoSize = false; connect.Width = 140;
            Button cancel = Ui.Button("Cancel", () => DialogResult = DialogResult.Cancel, false); cancel.Dock = DockStyle.Left; cancel.AutoSize = false; cancel.Width = 100; actions.Controls.Add(connect); actions.Controls.Add(cancel); Controls.Add(actions);
            CancelButton = cancel; AcceptButton = connect;
        }
        /// <summary>
        /// Disables the input while checking and re-enables it in finally. Each step after the
        /// await first checks whether the dialog was closed in the meantime.
        /// </summary>
        private async Task Connect(IQrConnection connection, TextBox token, Label message, Button button) {
            if (string.IsNullOrWhiteSpace(token.Text)) { message.Text = "Enter your sharing service's connection token."; token.Focus(); return; }
            working = true; button.Enabled = token.Enabled = false; message.Text = "Checking the sharing service…";
            // The await resumes on the UI thread, so the controls can be updated directly. A
            // failed check leaves the dialog open for another try.
            try { bool connected = await connection.Check(token.Text.Trim()); if (IsDisposed) return; if (!connected) { message.Text = "Could not connect. Check that the sharing service is running and the token is correct. Your photos have not been uploaded."; return; }
                // Setting DialogResult closes the modal dialog, and the trimmed token is what the
                // caller reads.
                Token = token.Text.Trim(); DialogResult = DialogResult.OK; }
            catch (Exception error) { if (!IsDisposed) message.Text = "Could not connect: " + error.Message; }
            finally { working = false; if (!IsDisposed) button.Enabled = token.Enabled = true; }
        }
    }
}
