/*
 * Declares the abstractions for scanning a camera source into options and for a webcam that starts
 * on a chosen device and format, stops, and returns bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using FlashCap;

namespace TalvoVex.Native {
    internal interface ICameraCatalog { Task<List<CameraOption>> Scan(string source); }

    internal interface IWebcam : IDisposable {
        bool IsReady { get; }
        Task Start(CaptureDeviceDescriptor descriptor, VideoCharacteristics format, CancellationToken token = default(CancellationToken));
        Task Stop();
        Bitmap Snapshot();
        Bitmap Preview();
    }
}
