// Stand-in for the FlashCap webcam library (one virtual webcam), used because FlashCap cannot be installed here.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FlashCap
{
    public enum PixelFormats { Unknown, JPEG, RGB24, BGR24 }

    public enum DeviceTypes { MediaFoundation }

    public delegate void PixelBufferArrivedDelegate(PixelBufferScope bufferScope);

    /// <summary>Lists the single virtual webcam.</summary>
    public sealed class CaptureDevices
    {
        /// <summary>
        /// Always yields one fixed descriptor with three fixed JPEG formats, whereas FlashCap
        /// enumerates the capture devices present on the machine and reports the formats each one
        /// offers.
        /// </summary>
        public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors()
        {
            yield return new CaptureDeviceDescriptor();
        }
    }

    public sealed class VideoCharacteristics
    {
        internal VideoCharacteristics(PixelFormats pixelFormat, int width, int height, int framesPerSecond)
        {
            PixelFormat = pixelFormat;
            Width = width;
            Height = height;
            FramesPerSecond = framesPerSecond;
        }

        public PixelFormats PixelFormat { get; }
        public int Width { get; }
        public int Height { get; }
        public int FramesPerSecond { get; }

        public override string ToString() => $"{Width}x{Height} {PixelFormat} {FramesPerSecond}fps";
    }

    public sealed class CaptureDeviceDescriptor
    {
        internal CaptureDeviceDescriptor() { }

        public object Identity => "virtual-webcam-0";
        public string Name => "Virtual Green Screen Webcam";
        public DeviceTypes DeviceType => DeviceTypes.MediaFoundation;

        public VideoCharacteristics[] Characteristics { get; } =
        {
            new VideoCharacteristics(PixelFormats.JPEG, 1920, 1080, 15),
            new VideoCharacteristics(PixelFormats.JPEG, 1280, 720, 15),
            new VideoCharacteristics(PixelFormats.JPEG, 640, 480, 15),
        };

        public Task<CaptureDevice> OpenAsync(
            VideoCharacteristics characteristics, PixelBufferArrivedDelegate pixelBufferArrived,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(new CaptureDevice(characteristics, pixelBufferArrived));
        }
    }
}
