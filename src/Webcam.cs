/*
 * A FlashCap capture device delivers frames to OnFrame, which decodes at most one every 50 ms into
 * a Bitmap and swaps it in as the latest image under a lock. Snapshot and Preview hand out copies
 * of that image and treat it as stale once it is more than 3000 ms old on a Stopwatch. The
 * volatile accepting flag is raised by Start and cleared first by Stop and Dispose so late
 * callbacks drop their frames; Start stops any previous device before opening a new one.
 */
namespace TalvoVex.Native;

using System.Diagnostics;
using System.Drawing;
using FlashCap;

/// <summary>Camera capture through FlashCap, preferring Media Foundation devices.</summary>
internal sealed class Webcam : IWebcam
{
    private readonly object sync = new();
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    private CaptureDevice device;
    private Bitmap latest;
    /// <summary>
    /// -1 means no frame has been stored since construction or the last Stop.
    /// </summary>
    private long lastFrame = -1;
    private long lastDecoded = -1;
    private volatile bool accepting;

    internal string Error;

    public bool IsReady
    {
        get
        {
            lock (this.sync)
            {
                return this.accepting && this.device is not null && this.latest is not null && this.lastFrame >= 0
                    && this.elapsed.ElapsedMilliseconds - this.lastFrame <= 3000;
            }
        }
    }

    /// <summary>
    /// Only descriptors with at least one known pixel format are kept, ordered with Media
    /// Foundation device types first and then by name.
    /// </summary>
    internal static CaptureDeviceDescriptor[] Enumerate() =>
        new CaptureDevices()
            .EnumerateDescriptors()
            .Where(d => d.Characteristics.Any(c => c.PixelFormat != PixelFormats.Unknown))
            .OrderBy(d => d.DeviceType.ToString().IndexOf("MediaFoundation", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : 1)
            .ThenBy(d => d.Name)
            .ToArray();

    public async Task Start(CaptureDeviceDescriptor descriptor, VideoCharacteristics format, CancellationToken token = default)
    {
        await this.Stop();
        this.Error = null;
        this.accepting = true;
        try
        {
            // Cancellation is checked after each await, so a cancelled start falls into the catch,
            // which disposes any opened device and rethrows.
            this.device = await descriptor.OpenAsync(format, this.OnFrame, token);
            token.ThrowIfCancellationRequested();
            await this.device.StartAsync();
            token.ThrowIfCancellationRequested();
        }
        catch
        {
            this.accepting = false;
            if (this.device is not null)
            {
                this.device.Dispose();
                this.device = null;
            }
            throw;
        }
    }

    public Bitmap Snapshot()
    {
        lock (this.sync)
        {
            if (this.latest is null || this.lastFrame < 0 || this.elapsed.ElapsedMilliseconds - this.lastFrame > 3000)
            {
                throw new InvalidOperationException(this.Error ?? "No fresh camera image. Enable the camera and check its connection.");
            }
            return new Bitmap(this.latest);
        }
    }

    /// <summary>Returns the newest camera frame for live display only, or null if no fresh frame is available.
    /// The bitmap is a fresh copy the caller owns and must dispose.</summary>
    public Bitmap Preview()
    {
        lock (this.sync)
        {
            // The lock is re-entrant, so reading IsReady here while already holding it is allowed.
            return this.IsReady ? new Bitmap(this.latest) : null;
        }
    }

    private void OnFrame(PixelBufferScope scope)
    {
        if (!this.accepting || (this.elapsed.ElapsedMilliseconds - this.lastDecoded) < 50)
        {
            return;
        }
        // The throttle time is taken before decoding, so a frame that fails to decode also holds
        // off the next attempt for 50 ms.
        this.lastDecoded = this.elapsed.ElapsedMilliseconds;
        try
        {
            var image = scope.Buffer.ExtractImage();
            using var stream = new MemoryStream(image);
            using var loaded = Image.FromStream(stream);
            // Copying into a new Bitmap detaches the image from the stream, which is disposed when
            // this block ends.
            var decoded = new Bitmap(loaded);
            lock (this.sync)
            {
                // A Stop that ran while this frame was decoding has cleared accepting, so the
                // result is discarded rather than refilling the emptied slot.
                if (!this.accepting)
                {
                    decoded.Dispose();
                    return;
                }
                var previous = this.latest;
                this.latest = decoded;
                this.lastFrame = this.elapsed.ElapsedMilliseconds;
                previous?.Dispose();
            }
        }
        catch (Exception x)
        {
            // A decode failure records a message that Snapshot reports, but capture continues.
            this.Error = "Camera frame could not be decoded: " + x.Message;
        }
    }

    public async Task Stop()
    {
        this.accepting = false;
        var current = this.device;
        this.device = null;
        if (current is not null)
        {
            // The device is disposed even if stopping it throws.
            try { await current.StopAsync(); }
            finally { current.Dispose(); }
        }
        lock (this.sync)
        {
            this.latest?.Dispose();
            this.latest = null;
            this.lastFrame = -1;
        }
    }

    public void Dispose()
    {
        this.accepting = false;
        var current = this.device;
        this.device = null;
        current?.Dispose();
        lock (this.sync)
        {
            this.latest?.Dispose();
            this.latest = null;
        }
    }
}
