// Stand-in for the digiCamControl tethered-camera driver's "DCCPipe" named pipe, used because that driver can't be had here.
// It serves one virtual camera with the commands TalvoVex's CameraHardware sends: one request line
// ":;command:dcc;param:<command>" per connection, answered with one line ":;response:<json>;".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

internal static class DccStub {
    const string PipeName = "DCCPipe", Request = ":;command:dcc;param:";
    static string serial = "VIRTUAL-DSLR-0001", deviceName = "Virtual DSLR", selected;
    static readonly Dictionary<string, string> session = new Dictionary<string, string>();
    static readonly object sync = new object();
    static int counter;
    static readonly string SocketPath = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + PipeName);

    static int Main(string[] args) {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures", "digiCamControl", "Session1");
        for (int i = 0; i < args.Length; i++) {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            if (args[i] == "--serial" && value != null) { serial = value; i++; }
            else if (args[i] == "--name" && value != null) { deviceName = value; i++; }
            else if (args[i] == "--folder" && value != null) { folder = value; i++; }
            else { Console.Error.WriteLine("usage: mono dcc-stub.exe [--serial SERIAL] [--name NAME] [--folder SESSIONFOLDER]"); return 2; }
        }
        selected = serial;
        session["session.folder"] = folder;
        session["session.filenametemplate"] = "DSC_[Counter 4 digit]";
        session["session.useoriginalfilename"] = "true";
        if (!ClearStaleSocket()) { Console.Error.WriteLine("dcc-stub: another server is already listening on pipe " + PipeName); return 1; }
        var server = NewServer();
        Console.CancelKeyPress += (s, e) => { Console.WriteLine("dcc-stub: stopping"); try { File.Delete(SocketPath); } catch (Exception) { } Environment.Exit(0); };
        Console.WriteLine("dcc-stub: listening on pipe " + PipeName + " (camera \"" + deviceName + "\", serial \"" + serial + "\")");
        while (true) {
            server.WaitForConnection();
            // The next instance is listening before this one is handed off and later disposed, so the
            // pipe never disappears between clients.
            var connected = server;
            server = NewServer();
            new Thread(() => Serve(connected)) { IsBackground = true }.Start();
        }
    }

    static NamedPipeServerStream NewServer() {
        return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None);
    }

    // Mono on Linux backs the pipe with a Unix socket file, which a killed run leaves behind: remove it unless a server answers.
    static bool ClearStaleSocket() {
        if (!File.Exists(SocketPath)) return true;
        try { using (var probe = new NamedPipeClientStream(".", PipeName)) probe.Connect(300); return false; }
        catch (Exception) { File.Delete(SocketPath); return true; }
    }

    static void Serve(NamedPipeServerStream pipe) {
        using (pipe) {
            try {
                var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, true);
                string line = reader.ReadLine();
                if (line == null) return;
                string reply = ":;response:" + Handle(line) + ";\n";
                byte[] bytes = new UTF8Encoding(false).GetBytes(reply);
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
            } catch (Exception x) { Console.Error.WriteLine("dcc-stub: client failed: " + x.Message); }
        }
    }

    static string Handle(string line) {
        if (!line.StartsWith(Request, StringComparison.Ordinal)) return Error("unsupported request");
        string command = line.Substring(Request.Length).TrimEnd('\r', '\n');
        // Reports only the one configured serial, where the driver lists the cameras actually
        // connected.
        if (command == "list cameras") return "[" + Json(serial) + "]";
        if (command.StartsWith("capture ", StringComparison.Ordinal)) return Capture(command.Substring(8));
        lock (sync) {
            // Only the camera, the device name and the three session keys seeded in Main are known
            // here; any other property name gives an error instead of a camera value.
            if (command.StartsWith("get ", StringComparison.Ordinal)) {
                string key = SessionKey(command.Substring(4));
                if (key == "camera") return Json(selected);
                if (key == "property.devicename") return Json(deviceName);
                string value;
                return session.TryGetValue(key, out value) ? Json(value) : Error("unknown property " + key);
            }
            if (command.StartsWith("set ", StringComparison.Ordinal)) {
                string rest = command.Substring(4);
                int space = rest.IndexOf(' ');
                if (space <= 0) return Error("set needs a name and a value");
                string key = SessionKey(rest.Substring(0, space)), value = rest.Substring(space + 1);
                if (key == "camera") {
                    if (value != serial) return Error("no camera with serial " + value);
                    selected = value; return Json("OK");
                }
                if (!session.ContainsKey(key)) return Error("unknown property " + key);
                if (key == "session.useoriginalfilename") {
                    if (!string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) && !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)) return Error("expected true or false");
                    value = value.ToLowerInvariant();
                } else if (string.IsNullOrWhiteSpace(value)) return Error("empty value");
                session[key] = value; return Json("OK");
            }
        }
        return Error("unknown command " + command);
    }

    // "camera.session.X" is accepted as an alias of "session.X".
    static string SessionKey(string key) {
        if (key.StartsWith("camera.session.", StringComparison.Ordinal)) key = key.Substring(7);
        return key;
    }

    /// <summary>
    /// Draws a made-up 1800x1200 scene and saves it as a JPEG at the requested path instead of
    /// taking a picture with a camera.
    /// </summary>
    static string Capture(string target) {
        try {
            string path = Path.GetFullPath(target), dir = Path.GetDirectoryName(path);
            Directory.CreateDirectory(dir);
            int shot = Interlocked.Increment(ref counter);
            // Written under a temporary name in the same folder, then renamed, so a watcher only ever sees the whole file.
            string temp = Path.Combine(dir, ".dcc-stub-" + Guid.NewGuid().ToString("N") + ".part");
            using (var image = Scene(shot)) {
                var jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
                var quality = new EncoderParameters(1); quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 88L);
                image.Save(temp, jpeg, quality);
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
            Console.WriteLine("dcc-stub: shot " + shot + " -> " + path);
            return Json("OK");
        } catch (Exception x) { return Error("capture failed: " + x.Message); }
    }

    static Bitmap Scene(int shot) {
        var image = new Bitmap(1800, 1200, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(image)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var hue = Color.FromArgb(60 + shot * 37 % 120, 120 + shot * 53 % 100, 200);
            using (var sky = new LinearGradientBrush(new Rectangle(0, 0, 1800, 800), hue, Color.White, 90f)) g.FillRectangle(sky, 0, 0, 1800, 800);
            using (var floor = new LinearGradientBrush(new Rectangle(0, 800, 1800, 400), Color.FromArgb(90, 70, 50), Color.FromArgb(40, 30, 20), 90f)) g.FillRectangle(floor, 0, 800, 1800, 400);
            g.FillEllipse(Brushes.Gold, 1400, 120, 220, 220);
            for (int i = 0; i < 3; i++) {            // three "guests" posing, shifted per shot
                int x = 420 + i * 360 + (shot * 29 % 80) - 40;
                using (var b = new SolidBrush(Color.FromArgb(200, 60 + i * 70, 90, 160 - i * 40))) g.FillRectangle(b, x, 560, 180, 420);
                g.FillEllipse(Brushes.PeachPuff, x + 20, 400, 140, 160);
            }
            using (var font = new Font(FontFamily.GenericSansSerif, 44f, FontStyle.Bold))
            using (var small = new Font(FontFamily.GenericSansSerif, 28f)) {
                g.FillRectangle(new SolidBrush(Color.FromArgb(150, 0, 0, 0)), 0, 1040, 1800, 160);
                g.DrawString(deviceName + "  #" + shot.ToString("0000"), font, Brushes.White, 40, 1055);
                g.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "   serial " + serial + "   dcc-stub virtual capture", small, Brushes.White, 44, 1130);
            }
        }
        return image;
    }

    static string Error(string message) { return "error: " + message.Replace(';', ',').Replace('\r', ' ').Replace('\n', ' '); }

    static string Json(string s) {
        var b = new StringBuilder("\"");
        foreach (char c in s ?? "") {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < ' ') b.AppendFormat("\\u{0:x4}", (int)c);
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }
}
