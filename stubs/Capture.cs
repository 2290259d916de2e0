// Stand-in for Silverlight's webcam and microphone capture, which cannot be had here:
// a camera and a microphone that deliver a test picture and a steady tone in real time.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;

namespace System.Windows.Media
{
    // Pixel layouts of frames
    public enum PixelFormatType { Format32bppArgb }

    // Encodings of audio samples
    public enum WaveFormatType { Pcm }

    // Gives access to the default devices
    public static class CaptureDeviceConfiguration
    {
        // Asks for access; granted here
        public static bool RequestDeviceAccess() { return true; }
        // Gets the default camera
        public static VideoCaptureDevice GetDefaultVideoCaptureDevice() { return new VideoCaptureDevice(); }
        // Gets the default microphone
        public static AudioCaptureDevice GetDefaultAudioCaptureDevice() { return new AudioCaptureDevice(); }
    }

    // A frame layout and rate
    public class VideoFormat
    {
        // Pixel layout
        public PixelFormatType PixelFormat { get; internal set; }
        // Width
        public int PixelWidth { get; internal set; }
        // Height
        public int PixelHeight { get; internal set; }
        // Frames per second
        public float FramesPerSecond { get; internal set; }
        // Bytes from row to row, negative for rows bottom-up
        public int Stride { get; internal set; }
    }

    // A PCM sample layout and rate
    public class AudioFormat
    {
        // Bits per sample
        public int BitsPerSample { get; internal set; }
        // Channels
        public int Channels { get; internal set; }
        // Samples per second
        public int SamplesPerSecond { get; internal set; }
        // Encoding
        public WaveFormatType WaveFormat { get; internal set; }
    }

    // A device and the formats it delivers
    public abstract class CaptureDevice<T>
    {
        internal CaptureDevice(params T[] formats)
        {
            SupportedFormats = new ReadOnlyCollection<T>(formats);
            DesiredFormat = formats[0];
        }

        // Formats the device delivers
        public ReadOnlyCollection<T> SupportedFormats { get; private set; }
        // Format to capture in
        public T DesiredFormat { get; set; }
    }

    // The default camera
    public class VideoCaptureDevice : CaptureDevice<VideoFormat>
    {
        internal VideoCaptureDevice() : base(new VideoFormat { PixelWidth = 320, PixelHeight = 240, FramesPerSecond = 15, Stride = 1280 },
            new VideoFormat { PixelWidth = 160, PixelHeight = 120, FramesPerSecond = 30, Stride = -640 }) { }
    }

    // The default microphone
    public class AudioCaptureDevice : CaptureDevice<AudioFormat>
    {
        internal AudioCaptureDevice() : base(new AudioFormat { BitsPerSample = 8, Channels = 1, SamplesPerSecond = 8000 },
            new AudioFormat { BitsPerSample = 16, Channels = 2, SamplesPerSecond = 44100 }) { }
    }

    // The stand-in's common part of VideoSink and AudioSink
    public abstract class MediaSink
    {
        CaptureSource _source;

        // The capture this sink is attached to
        public CaptureSource CaptureSource
        {
            get { return _source; }
            set { _source = value; value.Sinks.Add(this); }
        }

        protected abstract void OnCaptureStarted();
        protected abstract void OnCaptureStopped();

        internal abstract void Start();
        internal void Stop() { OnCaptureStopped(); }
        internal abstract void Deliver(bool video, long time, long duration, byte[] data);
    }

    // Receives the frames of a capture
    public abstract class VideoSink : MediaSink
    {
        protected abstract void OnFormatChange(VideoFormat videoFormat);
        protected abstract void OnSample(long sampleTimeInHundredNanoseconds, long frameDurationInHundredNanoseconds, byte[] sampleData);

        internal override void Start() { OnCaptureStarted(); OnFormatChange(CaptureSource.VideoCaptureDevice.DesiredFormat); }
        internal override void Deliver(bool video, long time, long duration, byte[] data) { if (video) OnSample(time, duration, data); }
    }

    // Receives the audio of a capture
    public abstract class AudioSink : MediaSink
    {
        protected abstract void OnFormatChange(AudioFormat audioFormat);
        protected abstract void OnSamples(long sampleTimeInHundredNanoseconds, long sampleDurationInHundredNanoseconds, byte[] sampleData);

        internal override void Start() { OnCaptureStarted(); OnFormatChange(CaptureSource.AudioCaptureDevice.DesiredFormat); }
        internal override void Deliver(bool video, long time, long duration, byte[] data) { if (!video) OnSamples(time, duration, data); }
    }

    // Captures the camera and the microphone for the attached sinks
    public class CaptureSource
    {
        internal readonly List<MediaSink> Sinks = new List<MediaSink>();
        Thread _thread;
        volatile bool _stop;

        // The camera
        public VideoCaptureDevice VideoCaptureDevice { get; set; }
        // The microphone
        public AudioCaptureDevice AudioCaptureDevice { get; set; }

        // Starts the capture
        public void Start()
        {
            Sinks.ForEach(s => s.Start());
            _stop = false;
            _thread = new Thread(Run);
            _thread.Start();
        }

        // Stops the capture and tells each sink
        public void Stop()
        {
            _stop = true;
            _thread.Join();
            Sinks.ForEach(s => s.Stop());
        }

        // Frames blue at the bottom, red at the right, green changing; 100 ms of a 400 Hz square wave a chunk
        void Run()
        {
            VideoFormat v = VideoCaptureDevice.DesiredFormat;
            AudioFormat a = AudioCaptureDevice.DesiredFormat;
            long frameTime = (long)(10000000 / v.FramesPerSecond), chunkTime = 1000000, frames = 0, chunks = 0;
            int rowBytes = Math.Abs(v.Stride), h = v.PixelHeight, align = a.Channels * a.BitsPerSample / 8, n = a.SamplesPerSecond / 10 * align;
            Stopwatch clock = Stopwatch.StartNew();
            while (!_stop)
            {
                if (frames * frameTime <= clock.Elapsed.Ticks)
                {
                    byte[] frame = new byte[h * rowBytes];
                    for (int i = 0; i < frame.Length; i++)
                    {
                        int y = v.Stride > 0 ? i / rowBytes : h - 1 - i / rowBytes;
                        frame[i] = (byte)(i % 4 == 0 ? y * 255 / (h - 1) : i % 4 == 1 ? frames * 16 : i % 4 == 2 ? i % rowBytes * 255 / rowBytes : 255);
                    }
                    Sinks.ForEach(s => s.Deliver(true, frames * frameTime, frameTime, frame));
                    frames++;
                }
                else if (chunks * chunkTime <= clock.Elapsed.Ticks)
                {
                    byte[] samples = new byte[n];
                    for (int i = 0; i < n; i++)
                        samples[i] = (byte)(a.BitsPerSample == 16 && i % 2 == 0 ? 0 : (chunks * n + i) / align * 800 / a.SamplesPerSecond % 2 == 0 ? 64 : 192);
                    Sinks.ForEach(s => s.Deliver(false, chunks * chunkTime, chunkTime, samples));
                    chunks++;
                }
                else
                    Thread.Sleep(1);
            }
        }
    }
}
