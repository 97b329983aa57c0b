// Stand-in for the FlashCap webcam library (one virtual webcam), used because FlashCap cannot be installed here.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FlashCap
{
    public sealed class PixelBuffer
    {
        private readonly byte[] jpeg;

        internal PixelBuffer(byte[] jpeg) { this.jpeg = jpeg; }

        /// <summary>Returns a complete JPEG file.</summary>
        public byte[] ExtractImage() => (byte[])jpeg.Clone();
    }

    public sealed class PixelBufferScope
    {
        internal PixelBufferScope(PixelBuffer buffer) { Buffer = buffer; }

        public PixelBuffer Buffer { get; }
    }

    /// <summary>
    /// An opened virtual webcam. While started, a background thread draws about 15 frames per
    /// second (a moving figure and a counter on a pure #00FF00 backdrop) and passes each one as
    /// a JPEG to the callback.
    /// </summary>
    public sealed class CaptureDevice : IDisposable
    {
        private readonly VideoCharacteristics format;
        private readonly PixelBufferArrivedDelegate callback;
        private readonly object gate = new object();
        private Thread worker;
        private volatile bool running;

        internal CaptureDevice(VideoCharacteristics format, PixelBufferArrivedDelegate callback)
        {
            this.format = format ?? throw new ArgumentNullException(nameof(format));
            this.callback = callback ?? throw new ArgumentNullException(nameof(callback));
        }

        public Task StartAsync()
        {
            lock (gate)
            {
                if (worker == null)
                {
                    running = true;
                    worker = new Thread(Run) { IsBackground = true, Name = "FlashCap virtual webcam" };
                    worker.Start();
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>Completes once the frame thread has ended, so no callback follows.</summary>
        public Task StopAsync() => Task.Run(() => Halt());

        public void Dispose() => Halt();

        private void Halt()
        {
            Thread current;
            lock (gate)
            {
                running = false;
                current = worker;
                worker = null;
            }
            // A callback that stops its own device cannot wait for itself.
            if (current != null && current != Thread.CurrentThread)
            {
                current.Join();
            }
        }

        private void Run()
        {
            int width = format.Width, height = format.Height;
            var interval = TimeSpan.FromSeconds(1.0 / Math.Max(1, format.FramesPerSecond));
            var clock = Stopwatch.StartNew();
            var next = TimeSpan.Zero;
            long frame = 0;
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var figure = new SolidBrush(Color.FromArgb(200, 40, 120)))
            using (var text = new SolidBrush(Color.Black))
            using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(10, height / 30f)))
            using (var stream = new MemoryStream())
            {
                while (running)
                {
                    double t = clock.Elapsed.TotalSeconds;
                    graphics.Clear(Color.FromArgb(0, 255, 0));
                    // A simple person shape that sways left and right and bobs up and down.
                    float unit = height / 10f;
                    float x = width / 2f + (float)Math.Sin(t * 1.3) * width / 4f;
                    float y = height * 0.3f + (float)Math.Sin(t * 2.1) * unit / 2f;
                    graphics.FillEllipse(figure, x - unit, y - unit, unit * 2, unit * 2);
                    graphics.FillRectangle(figure, x - unit * 1.5f, y + unit * 1.2f, unit * 3, unit * 4);
                    graphics.DrawString($"Virtual webcam  frame {frame}  {DateTime.Now:HH:mm:ss.f}", font, text, unit / 2, unit / 2);

                    stream.SetLength(0);
                    bitmap.Save(stream, ImageFormat.Jpeg);
                    if (!running) break;
                    // A failing callback must not end the frame thread (and with it the process).
                    try { callback(new PixelBufferScope(new PixelBuffer(stream.ToArray()))); }
                    catch (Exception) { }
                    frame++;

                    // Paced against the clock; a late frame skips ahead rather than bursting.
                    next += interval;
                    var wait = next - clock.Elapsed;
                    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                    else next = clock.Elapsed;
                }
            }
        }
    }
}
