/*
 * Plain data types for a booth's state: events, each with its own print design and chroma
 * settings; capture records linked to events by eventId; device, printer and paper choices; and
 * installation credentials. Every field is public and most have defaults, so a newly constructed
 * object can be used without setup. Clock turns UTC time into Unix-epoch milliseconds for the
 * createdAt stamps, and back.
 */
using System;
using System.Collections.Generic;

namespace TalvoVex.Native
{
    public sealed class PrintDesign
    {
        public string orientation = "portrait", background = "#f4ece2", color = "#604538", frameColor = "#ffffff", font = "sans";
        public double x = 50, y = 88, size = 30, frameWidth = 5;
        public bool customTemplateEnabled, customTemplateShowText;
        public string customTemplateMode = "overlay";
        public string templateFile = "";
        /// <summary>
        /// Starts empty; each key maps to its own list of photo openings.
        /// </summary>
        public Dictionary<string, List<PhotoFrame>> frameLayouts = new Dictionary<string, List<PhotoFrame>>();
    }
    /// <summary>
    /// One photo opening on the print, in percent of the paper; zoom and pan place the photo inside it.
    /// </summary>
    public sealed class PhotoFrame
    {
        /// <summary>
        /// With the parameterless constructor, zoom starts at 1 and pan at 0.
        /// </summary>
        public double x, y, w, h, zoom = 1, panX, panY;
        public PhotoFrame() { }
        public PhotoFrame(double x, double y, double w, double h) { this.x = x; this.y = y; this.w = w; this.h = h; }
    }
    public sealed class BoothEvent
    {
        /// <summary>
        /// Each new instance gets a fresh GUID id and today's local date as yyyy-MM-dd text.
        /// </summary>
        public string id = Guid.NewGuid().ToString(), title = "My First Event", date = DateTime.Today.ToString("yyyy-MM-dd");
        public string theme = "ivory", layout = "strip", filter = "original", footer = "A MOMENT TO REMEMBER";
        public int shots = 3, countdown = 3; public PrintDesign design = new PrintDesign(); public ChromaSettings chroma = new ChromaSettings(); public long createdAt = Clock.UnixNow();
        public override string ToString() { return title; }
    }
    public sealed class CaptureRecord
    {
        /// <summary>
        /// eventId and file start as null, unlike the other strings, which start as text.
        /// </summary>
        public string id = Guid.NewGuid().ToString(), eventId, file, type = "photo", ext = "png", bundleFile = "", sourceFingerprint = "";
        public long createdAt = Clock.UnixNow();
    }
    public sealed class NativeState
    {
        public int version = 2; public List<BoothEvent> events = new List<BoothEvent>(); public List<CaptureRecord> captures = new List<CaptureRecord>();
        public string activeEventId, cameraId = "", cameraFormat = "", source = "webcam", tetheredId = "", watchFolder = "", printer = "", paperName = ""; public int paperWidth, paperHeight;
        public bool photomanLayout; public bool mirrorPreview = true; public string photomanFolder = "";
    }
    public sealed class Credentials
    {
        /// <summary>
        /// Each construction creates a new id: "SB-" followed by an uppercase GUID.
        /// </summary>
        public string installationId = "SB-" + Guid.NewGuid().ToString().ToUpperInvariant(), key = "";
        public string trialKey = "", cloudToken = "";
    }
    static class Clock
    {
        /// <summary>
        /// Whole milliseconds since 1970-01-01 UTC; 1.5 seconds past the epoch gives 1500.
        /// </summary>
        internal static long UnixNow() { return (long)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalMilliseconds; }
        /// <summary>
        /// Reverses UnixNow and then converts to local time, so 1500 becomes 00:00:01.5 UTC shown
        /// in the machine's zone.
        /// </summary>
        internal static DateTime Date(long milliseconds) { return new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddMilliseconds(milliseconds).ToLocalTime(); }
    }
}
