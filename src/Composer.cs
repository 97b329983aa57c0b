/*
 * Composes printable photo layouts and encodes captured frames as animated GIF or MJPEG AVI files.
 * Composer draws in a fixed paper space whose long side is 1800 units, and it stores each photo
 * slot as percentages of that paper. RenderCore scales the Graphics object to the target size, so
 * full-size prints and small previews share one drawing path. GifWriter reuses Composer.Fit to
 * cover-crop every frame, reduces each pixel to a fixed 3-3-2 palette index and LZW-compresses the
 * result. AviWriter wraps JPEG bytes it is given in RIFF chunks and back-patches the size fields
 * once the lengths are known.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace TalvoVex.Native {
  internal static class Composer {
    /// <summary>
    /// NaN and infinity map to min rather than to a midpoint, so Bound(NaN, 10, 100) is 10; when
    /// min exceeds max, the result is min.
    /// </summary>
    internal static double Bound(double value, double min, double max) { return double.IsNaN(value) || double.IsInfinity(value) ? min : Math.Max(min, Math.Min(max, value)); }
    internal static Color ColorOf(string value, Color fallback) { try { return ColorTranslator.FromHtml(value); } catch { return fallback; } }
    /// <summary>
    /// The long side is always 1800; the short side is 600 for strip and 1200 otherwise, so a
    /// portrait strip is 600x1800 and a landscape grid is 1800x1200.
    /// </summary>
    internal static Size Paper(BoothEvent e) { int a = e.layout == "strip" ? 600 : 1200; return e.design.orientation == "landscape" ? new Size(1800, a) : new Size(a, 1800); }
    /// <summary>
    /// Saved layouts are keyed per layout, shot count and orientation, for example
    /// "grid-4-landscape", so a change to any of these picks a different slot.
    /// </summary>
    internal static string FrameKey(BoothEvent e) { return e.layout + "-" + e.shots + (e.design.orientation == "landscape" ? "-landscape" : ""); }
    /// <summary>
    /// A saved list is used only when its count equals the shot count; null entries are filled from
    /// the defaults and every entry is clamped in place. Otherwise the defaults replace the stored
    /// entry, so the returned list is always the stored instance and edits to it persist.
    /// </summary>
    internal static List<PhotoFrame> Frames(BoothEvent e) {
      var defaults = DefaultFrames(e); List<PhotoFrame> saved;
      if (e.design.frameLayouts.TryGetValue(FrameKey(e), out saved) && saved != null && saved.Count == e.shots) { for (int i = 0; i < saved.Count; i++) { if (saved[i] == null) saved[i] = defaults[i]; Normalize(saved[i]); } return saved; }
      e.design.frameLayouts[FrameKey(e)] = defaults; return defaults;
    }
    /// <summary>
    /// Width and height are clamped before x and y because the position limits depend on them: with
    /// w=95 and x=20, x becomes 5, which keeps the frame inside 0..100.
    /// </summary>
    internal static void Normalize(PhotoFrame frame) { frame.w = Bound(frame.w, 10, 100); frame.h = Bound(frame.h, 7, 100); frame.x = Bound(frame.x, 0, 100 - frame.w); frame.y = Bound(frame.y, 0, 100 - frame.h); frame.zoom = Bound(frame.zoom, 1, 3); frame.panX = Bound(frame.panX, -100, 100); frame.panY = Bound(frame.panY, -100, 100); }
    internal static List<PhotoFrame> DefaultFrames(BoothEvent e) {
      // Positions are worked out in paper units and then converted to percentages. Grid comes
      // first, then the two three-shot classic variants with a 56% main photo, then a single
      // full-area shot, then an equal row for landscape, and finally an equal column; outer and
      // gap are not scaled with height, but top and bottom are.
      var paper = Paper(e); double W = paper.Width, H = paper.Height, outer = e.layout == "strip" ? 38 : 70;
      double top = (e.layout == "strip" ? 178 : 215) * H / 1800, bottom = (e.layout == "strip" ? 275 : 290) * H / 1800, gap = e.layout == "strip" ? 13 : 20;
      double available = H - top - bottom; bool landscape = e.design.orientation == "landscape";
      var frames = new List<PhotoFrame>();
      Action<double,double,double,double> add = (x,y,w,h) => frames.Add(new PhotoFrame(x / W * 100, y / H * 100, w / W * 100, h / H * 100));
      // Grid always uses two columns with row height sized for two rows. Portrait grid 1200x1800:
      // available = 1800-215-290 = 1295, w = (1200-140-20)/2 = 520, h = (1295-20)/2 = 637.5, so
      // the third shot sits at x=70, y=872.5.
      if (e.layout == "grid") { double w = (W - 2 * outer - gap) / 2, h = (available - gap) / 2; for (int i = 0; i < e.shots; i++) add(outer + (i % 2) * (w + gap), top + (i / 2) * (h + gap), w, h); }
      else if (e.layout == "classic" && e.shots == 3 && landscape) { double main = (W - 2 * outer - gap) * 0.56, side = W - 2 * outer - gap - main, h = (available - gap) / 2; add(outer, top, main, available); add(outer + main + gap, top, side, h); add(outer + main + gap, top + h + gap, side, h); }
      else if (e.layout == "classic" && e.shots == 3) { double main = available * 0.56, w = (W - 2 * outer - gap) / 2; add(outer, top, W - 2 * outer, main); add(outer, top + main + gap, w, available - main - gap); add(outer + w + gap, top + main + gap, w, available - main - gap); }
      else if (e.shots == 1) add(outer, top, W - 2 * outer, available);
      else if (landscape) { double w = (W - 2 * outer - gap * (e.shots - 1)) / e.shots; for (int i = 0; i < e.shots; i++) add(outer + i * (w + gap), top, w, available); }
      else { double h = (available - gap * (e.shots - 1)) / e.shots; for (int i = 0; i < e.shots; i++) add(outer, top + i * (h + gap), W - 2 * outer, h); }
      return frames;
    }
    /// <summary>
    /// The image is copied into a new Bitmap because an image from FromStream needs its stream to
    /// stay open; the copy lets the file close at once.
    /// </summary>
    internal static Bitmap Load(string file) { using (var stream = File.OpenRead(file))using (var image = Image.FromStream(stream)) return new Bitmap(image); }
    /// <summary>
    /// Redraws the source through a 5x5 ColorMatrix into a 24bpp bitmap of the same size, so alpha
    /// is dropped; an unknown filter name gives an identity copy.
    /// </summary>
    internal static Bitmap Filter(Image source, string filter) {
      var output = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
      var m = new[] { new float[]{1,0,0,0,0}, new float[]{0,1,0,0,0}, new float[]{0,0,1,0,0}, new float[]{0,0,0,1,0}, new float[]{0,0,0,0,1} };
      // GDI+ applies the matrix to a row vector, so each row is one input channel's share of the
      // outputs; here every output channel becomes .299R + .587G + .114B.
      if (filter == "mono") m = new[] { new float[]{.299f,.299f,.299f,0,0}, new float[]{.587f,.587f,.587f,0,0}, new float[]{.114f,.114f,.114f,0,0}, new float[]{0,0,0,1,0}, new float[]{0,0,0,0,1} };
      else if (filter == "warm") { m[0][0] = 1.09f; m[1][1] = 1.02f; m[2][2] = .88f; }
      else if (filter == "cool") { m[0][0] = .9f; m[1][1] = 1.02f; m[2][2] = 1.1f; }
      else if (filter == "vivid") { m[0] = new float[]{1.2f,-.08f,-.08f,0,0}; m[1] = new float[]{-.12f,1.2f,-.12f,0,0}; m[2] = new float[]{-.04f,-.04f,1.2f,0,0}; }
      using (var graphics = Graphics.FromImage(output)) using (var attributes = new ImageAttributes()) { attributes.SetColorMatrix(new ColorMatrix(m)); graphics.DrawImage(source, new Rectangle(0, 0, output.Width, output.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes); }
      return output;
    }
    /// <summary>
    /// Cover scaling: the larger of the two ratios fills the box, then zoom multiplies it. Pan
    /// moves the image across its overflow: with a 100-wide box and a 160-wide image, pan 0 gives
    /// x=-30, pan 100 gives 0 and pan -100 gives -60. A null frame means centred at zoom 1.
    /// </summary>
    internal static void Fit(Graphics g, Image source, RectangleF box, PhotoFrame frame) {
      double zoom = Math.Max(box.Width / source.Width, box.Height / source.Height) * (frame == null ? 1 : frame.zoom);
      double width = source.Width * zoom, height = source.Height * zoom;
      float x = box.X + (float)((box.Width - width) / 2 + (width - box.Width) / 2 * (frame == null ? 0 : frame.panX) / 100);
      float y = box.Y + (float)((box.Height - height) / 2 + (height - box.Height) / 2 * (frame == null ? 0 : frame.panY) / 100);
      // The clip is saved and restored so later drawing is not confined to this box.
      var state = g.Save(); g.SetClip(box); g.DrawImage(source, x, y, (float)width, (float)height); g.Restore(state);
    }
    /// <summary>
    /// Full-size render at paper resolution, with no cached artwork.
    /// </summary>
    internal static Bitmap Render(BoothEvent e, IList<Bitmap> shots, NativeStore store, bool placeholders) {
      return RenderCore(e, shots, store, placeholders, Paper(e), null, false);
    }
    /// <summary>
    /// Previews never get real shots and always show placeholders; cachedArtwork stays owned by the
    /// caller and is not disposed here.
    /// </summary>
    internal static Bitmap RenderPreview(BoothEvent e, NativeStore store, Size target, Bitmap cachedArtwork) {
      return RenderCore(e, null, store, true, target, cachedArtwork, true);
    }
    private static Bitmap RenderCore(BoothEvent e, IList<Bitmap> shots, NativeStore store, bool placeholders, Size target, Bitmap cachedArtwork, bool preview) {
      var paper = Paper(e);
      // Math.Max keeps a zero or negative target size from reaching the Bitmap constructor.
      var output = new Bitmap(Math.Max(1, target.Width), Math.Max(1, target.Height), PixelFormat.Format24bppRgb);
      output.SetResolution(300, 300);
      try {
        using (var g = Graphics.FromImage(output)) {
          g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
          g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
          g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
          // From here every coordinate is in paper units: a 300x450 preview of 1200x1800 paper
          // draws at scale 0.25.
          g.ScaleTransform((float)output.Width / paper.Width, (float)output.Height / paper.Height);
          Color background = ColorOf(e.design.background, Color.FromArgb(244, 236, 226));
          g.Clear(background);
          Bitmap artwork = cachedArtwork;
          bool ownArtwork = false;
          try {
            // Enabled custom artwork with no file name fails before any frame is drawn. Artwork
            // loaded here is flagged as owned and disposed in the finally block.
            if (e.design.customTemplateEnabled) { if (string.IsNullOrEmpty(e.design.templateFile)) throw new InvalidOperationException("Upload the custom artwork before capturing."); if (artwork == null) { artwork = Load(store.Resolve(e.design.templateFile)); ownArtwork = true; } }
            // In background mode the artwork sits under everything; any other mode draws it over
            // the photos further down.
            if (artwork != null && e.design.customTemplateMode == "background") g.DrawImage(artwork, new Rectangle(0, 0, paper.Width, paper.Height));
            bool showText = artwork == null || e.design.customTemplateShowText;
            // printScale is 1 for portrait paper and 600/1800 or 1200/1800 for landscape, so text
            // shrinks with the shorter height.
            float printScale = paper.Height / 1800f;
            // The title colour flips to white when the background brightness is below 0.5.
            if (showText) { using (var border = new SolidBrush(Color.FromArgb(193, 162, 105))) { g.FillRectangle(border, 0, 0, paper.Width, 18); g.FillRectangle(border, 0, paper.Height - 18, paper.Width, 18); } using (var titleFont = new Font("Georgia", (e.layout == "strip" ? 36 : 62) * printScale, FontStyle.Bold, GraphicsUnit.Pixel)) using (var titleBrush = new SolidBrush(background.GetBrightness() < .5 ? Color.White : Color.FromArgb(38, 35, 31))) using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter }) { g.DrawString(e.title, titleFont, titleBrush, new RectangleF(25, 30 * printScale, paper.Width - 50, 130 * printScale), center); } }
            var frames = Frames(e);
            // The border is frameWidth clamped to 0..15, times 1.6 for strip or 2 otherwise, so 10
            // gives a 20-unit border. Shots match frames by index; frames beyond the supplied
            // shots get a placeholder or stay frame-coloured.
            for (int i = 0; i < frames.Count; i++) { var frame = frames[i]; var box = new RectangleF((float)(frame.x * paper.Width / 100), (float)(frame.y * paper.Height / 100), (float)(frame.w * paper.Width / 100), (float)(frame.h * paper.Height / 100)); float margin = (float)Bound(e.design.frameWidth, 0, 15) * (e.layout == "strip" ? 1.6f : 2); using (var white = new SolidBrush(ColorOf(e.design.frameColor, Color.White))) g.FillRectangle(white, box.X - margin, box.Y - margin, box.Width + 2 * margin, box.Height + 2 * margin); if (shots != null && i < shots.Count) Fit(g, shots[i], box, frame); else if (placeholders) DrawPortrait(g, box, i, frame); }
            if (artwork != null && e.design.customTemplateMode != "background") g.DrawImage(artwork, new Rectangle(0, 0, paper.Width, paper.Height));
            // Footer size is size clamped to 16..64, times 1.15 or 1.7, times printScale. Its box
            // is 90% of the width, centred on x% and y%: size 32 on portrait classic gives 54.4
            // units, and x=50 puts the box at 60..1140.
            if (showText) { float fontSize = (float)Bound(e.design.size, 16, 64) * (e.layout == "strip" ? 1.15f : 1.7f) * printScale; using (var font = new Font(e.design.font == "serif" ? "Georgia" : "Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel)) using (var brush = new SolidBrush(ColorOf(e.design.color, Color.FromArgb(96, 69, 56)))) using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter }) { g.DrawString(e.footer ?? "", font, brush, new RectangleF((float)(Bound(e.design.x, 5, 95) * paper.Width / 100) - paper.Width * .45f, (float)(Bound(e.design.y, 5, 95) * paper.Height / 100) - fontSize * 1.5f, paper.Width * .9f, fontSize * 3), center); } using (var font = new Font("Segoe UI", (e.layout == "strip" ? 18 : 27) * printScale, FontStyle.Regular, GraphicsUnit.Pixel)) using (var brush = new SolidBrush(background.GetBrightness() < .5 ? Color.White : Color.FromArgb(45, 42, 38))) using (var center = new StringFormat { Alignment = StringAlignment.Center }) { g.DrawString(e.date ?? "", font, brush, new RectangleF(0, paper.Height - 80f * printScale, paper.Width, 50 * printScale), center); } }
          } finally { if (ownArtwork && artwork != null) artwork.Dispose(); }
        }
        return output;
      } catch { output.Dispose(); throw; }
    }
    /// <summary>
    /// Draws a placeholder figure whose background tone cycles every four slots. Pan shifts it by
    /// up to a quarter of the box, zoom scales the head, and a two-digit badge such as "01" marks
    /// the slot.
    /// </summary>
    private static void DrawPortrait(Graphics g, RectangleF box, int index, PhotoFrame frame) {
      Color[] tones = { Color.FromArgb(160, 175, 183), Color.FromArgb(183, 159, 151), Color.FromArgb(141, 164, 171), Color.FromArgb(161, 169, 150) };
      var state = g.Save(); g.SetClip(box);
      using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(box, tones[index % tones.Length], Color.FromArgb(72, 86, 98), 85)) g.FillRectangle(bg, box);
      float zoom = (float)frame.zoom;
      float head = Math.Min(box.Width * .29f, box.Height * .35f) * zoom;
      float dx = box.X + box.Width * .52f + (float)frame.panX / 100 * box.Width * .25f;
      float dy = box.Y + box.Height * .36f + (float)frame.panY / 100 * box.Height * .25f;
      using (var skin = new SolidBrush(Color.FromArgb(191, 190, 179))) g.FillEllipse(skin, dx - head / 2, dy - head / 2, head, head * 1.15f);
      using (var body = new SolidBrush(Color.FromArgb(82, 97, 111))) g.FillEllipse(body, dx - head * 1.25f, dy + head * .55f, head * 2.5f, Math.Max(head * 3, box.Height));
      using (var label = new Font("Segoe UI", Math.Max(13, box.Width * .045f), FontStyle.Bold, GraphicsUnit.Pixel)) using (var badge = new SolidBrush(Color.FromArgb(225, 245, 245, 240))) g.DrawString((index + 1).ToString("00"), label, badge, box.X + box.Width * .04f, box.Y + box.Height * .03f);
      g.Restore(state);
    }
    internal static byte[] Png(Bitmap bitmap) { using (var stream = new MemoryStream()) { bitmap.Save(stream, ImageFormat.Png); return stream.ToArray(); } }
  }
  internal static class GifWriter {
    /// <summary>
    /// Header: 0xF7 declares a 256-entry global colour table with 8-bit colour resolution; width
    /// and height are truncated to 16 bits.
    /// </summary>
    internal static byte[] Encode(IList<Bitmap> frames, int width, int height, int delay) {
      if (frames.Count == 0) throw new InvalidDataException("No animation frames were captured.");
      using (var stream = new MemoryStream())
      using (var bw = new BinaryWriter(stream)) {
        bw.Write(System.Text.Encoding.ASCII.GetBytes("GIF89a")); bw.Write((ushort)width); bw.Write((ushort)height); bw.Write(new byte[] { 0xF7, 0, 0 });
        // Index bits are RRRGGGBB, so red = ((i>>5)&7)*255/7; index 0xFF is white and 0x20 is red
        // 36.
        for (int i = 0; i < 256; i++) { bw.Write((byte)Math.Round(((i >> 5) & 7) * 255 / 7.0)); bw.Write((byte)Math.Round(((i >> 2) & 7) * 255 / 7.0)); bw.Write((byte)((i & 3) * 255 / 3)); }
        // NETSCAPE2.0 extension with loop count 0, meaning endless looping.
        bw.Write(new byte[] { 0x21, 0xFF, 0x0B }); bw.Write(System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0")); bw.Write(new byte[] { 3, 1, 0, 0, 0 });
        foreach (var source in frames) {
          // The delay is in hundredths of a second, at least 1, so 250 ms gives 25. Each frame
          // covers the full canvas with no local colour table, and the minimum LZW code size is 8.
          bw.Write(new byte[] { 0x21, 0xF9, 4, 0 }); bw.Write((ushort)Math.Max(1, delay / 10)); bw.Write(new byte[] { 0, 0, 0x2C }); bw.Write((ushort)0); bw.Write((ushort)0); bw.Write((ushort)width); bw.Write((ushort)height); bw.Write(new byte[] { 0, 8 });
          var indexed = new byte[width * height];
          using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb)) {
            using (var graphics = Graphics.FromImage(bitmap)) Composer.Fit(graphics, source, new RectangleF(0, 0, width, height), null);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try {
              var row = new byte[Math.Abs(data.Stride)];
              // Pixels are stored B,G,R. R=200, G=100, B=50 maps to 0xC0 | 0x0C | 0 = 0xCC, whose
              // palette entry is (219,109,0). Padded stride bytes are copied but ignored.
              for (int y = 0; y < height; y++) { System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length); for (int x = 0; x < width; x++) indexed[y * width + x] = (byte)((row[x * 3 + 2] & 0xE0) | ((row[x * 3 + 1] >> 3) & 0x1C) | (row[x * 3] >> 6)); }
            } finally { bitmap.UnlockBits(data); }
          }
          var compressed = Lzw(indexed);
          // Compressed data goes out in sub-blocks of at most 255 bytes, each prefixed by its
          // length and ended by a zero block.
          for (int offset = 0; offset < compressed.Length; offset += 255) { int count = Math.Min(255, compressed.Length - offset); bw.Write((byte)count); bw.Write(compressed, offset, count); }
          bw.Write((byte)0);
        }
        bw.Write((byte)0x3B); return stream.ToArray();
      }
    }
    /// <summary>
    /// GIF LZW with 8-bit roots: 256 is clear, 257 is end, and new codes start at 258. The key
    /// packs the prefix code above the next byte, and codes are packed least-significant bit first.
    /// </summary>
    private static byte[] Lzw(byte[] data) {
      var output = new List<byte>(); var dict = new Dictionary<int, int>(); int bits = 0, bitCount = 0, size = 9, next = 258;
      Action<int> emit = code => { bits |= code << bitCount; bitCount += size; while (bitCount >= 8) { output.Add((byte)bits); bits >>= 8; bitCount -= 8; } };
      // Needs at least one byte, since data[0] is read unconditionally.
      emit(256); int buffer = data[0];
      for (int i = 1; i < data.Length; i++) { int key = (buffer << 8) | data[i]; int code;
        // Width grows to 10 bits once code 512 has been assigned, capped at 12. When 4096 is
        // reached, a clear code resets the table and the width to 9.
        if (dict.TryGetValue(key, out code)) buffer = code; else { emit(buffer); if (next < 4096) { dict[key] = next++; if (next > (1 << size) && size < 12) size++; } else { emit(256); dict.Clear(); size = 9; next = 258; } buffer = data[i]; }
      }
      // The leftover bits are flushed as a final partial byte.
      emit(buffer); emit(257); if (bitCount > 0) output.Add((byte)bits); return output.ToArray();
    }
  }
  internal static class AviWriter {
    /// <summary>
    /// fps must be non-zero, because it divides the microseconds per frame: 30 fps gives 33333.
    /// </summary>
    internal static byte[] Encode(IList<byte[]> jpegFrames, int width, int height, int fps) {
      if (jpegFrames.Count == 0) throw new InvalidDataException("No video frames were captured.");
      using (var stream = new MemoryStream())
      using (var bw = new BinaryWriter(stream)) {
        Action<string> ascii = value => bw.Write(System.Text.Encoding.ASCII.GetBytes(value));
        // RIFF and hdrl sizes are written as placeholders and patched later. Flags 16 mark the
        // file as indexed, and the suggested buffer is the largest JPEG.
        ascii("RIFF"); bw.Write(0); ascii("AVI "); ascii("LIST"); long hdr = stream.Position; bw.Write(0); ascii("hdrl"); ascii("avih"); bw.Write(56); bw.Write(1000000 / fps); bw.Write(0); bw.Write(0); bw.Write(16); bw.Write(jpegFrames.Count); bw.Write(0); bw.Write(1); bw.Write(jpegFrames.Max(f => f.Length)); bw.Write(width); bw.Write(height); for (int i = 0; i < 4; i++) bw.Write(0);
        // 116 = 4 for "strl" + 64 for strh + 48 for strf. Scale 1 with rate fps gives fps frames
        // per second.
        ascii("LIST"); bw.Write(116); ascii("strl"); ascii("strh"); bw.Write(56); ascii("vids"); ascii("MJPG"); bw.Write(0); bw.Write((ushort)0); bw.Write((ushort)0); bw.Write(0); bw.Write(1); bw.Write(fps); bw.Write(0); bw.Write(jpegFrames.Count); bw.Write(jpegFrames.Max(f => f.Length)); bw.Write(-1); bw.Write(0); bw.Write((short)0); bw.Write((short)0); bw.Write((short)width); bw.Write((short)height);
        // A 40-byte BITMAPINFOHEADER declaring MJPG compression at 24 bits.
        ascii("strf"); bw.Write(40); bw.Write(40); bw.Write(width); bw.Write(height); bw.Write((ushort)1); bw.Write((ushort)24); ascii("MJPG"); bw.Write(width * height * 3); for (int i = 0; i < 4; i++) bw.Write(0);
        long end = stream.Position; stream.Position = hdr; bw.Write((int)(end - hdr - 4)); stream.Position = end;
        // Index offsets are measured from the "movi" fourcc.
        ascii("LIST"); long moviSize = stream.Position; bw.Write(0); long moviStart = stream.Position; ascii("movi"); var offsets = new List<int>();
        // Chunks are padded to an even length, but the size field keeps the true JPEG length.
        foreach (var jpeg in jpegFrames) { offsets.Add((int)(stream.Position - moviStart)); ascii("00dc"); bw.Write(jpeg.Length); bw.Write(jpeg); if (jpeg.Length % 2 != 0) bw.Write((byte)0); }
        // Each idx1 entry is 16 bytes, and flag 16 marks every frame as a keyframe.
        long movieEnd = stream.Position; stream.Position = moviSize; bw.Write((int)(movieEnd - moviSize - 4)); stream.Position = movieEnd; ascii("idx1"); bw.Write(jpegFrames.Count * 16);
        for (int i = 0; i < jpegFrames.Count; i++) { ascii("00dc"); bw.Write(16); bw.Write(offsets[i]); bw.Write(jpegFrames[i].Length); }
        // The RIFF size excludes its own 8-byte header.
        long riffEnd = stream.Position; stream.Position = 4; bw.Write((int)riffEnd - 8); stream.Position = riffEnd;
        return stream.ToArray();
      }
    }
  }
}
