using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using StbImageWriteSharp;
using Item = System.Collections.Generic.KeyValuePair<long, byte[]>;

namespace SilverlightApplication24
{
    // Writes the captured frames and audio into an AVI file, in time order, from its own thread
    public class AviWriter
    {
        readonly object _lock = new object();
        readonly Queue<Item> _video = new Queue<Item>();
        readonly Queue<Item> _audio = new Queue<Item>();
        readonly BinaryWriter _index = new BinaryWriter(new MemoryStream());
        readonly ImageWriter _jpeg = new ImageWriter();
        BinaryWriter _bw;
        Thread _thread;
        int _sinks, _frames, _audioBytes, _movi;
        bool _stopping;
        long? _startVideo, _startAudio;

        // The stream the file is written to
        public Stream OutStream { get; set; }
        // Audio bits per sample
        public int BitsPerSample { get; set; }
        // Audio channels
        public int Channels { get; set; }
        // Audio samples per second
        public int SamplesPerSecond { get; set; }
        // Frame width in pixels
        public int Width { get; set; }
        // Frame height in pixels
        public int Height { get; set; }
        // Frames per second
        public int Fps { get; set; }
        // Bytes from row to row of a frame, negative for rows bottom-up
        public int Stride { get; set; }
        // Offset added to Fps in the headers
        public int FrameRateCorrection { get; set; }
        // Number of silent samples that start the audio
        public int SilenceSmplCount { get; set; }
        // Whether frames are stored as JPEG (Motion JPEG)
        public bool UseJPEG { get; set; }

        // Frames held and not yet written
        public int VideoQueueSize { get { lock (_lock) return _video.Count; } }
        // Audio chunks held and not yet written
        public int AudioQueueSize { get { lock (_lock) return _audio.Count; } }
        // Sample time (100 ns units) of the first frame, 0 before it
        public long StartVideoTime { get { lock (_lock) return _startVideo ?? 0; } }
        // Sample time (100 ns units) of the first audio sample, 0 before it
        public long StartAudioTime { get { lock (_lock) return _startAudio ?? 0; } }

        // Begins the file when the first sink starts
        public void Start()
        {
            lock (_lock)
                if (_sinks++ > 0)
                    return;
            _bw = new BinaryWriter(OutStream);
            WriteHeaders(0);
            byte[] silence = new byte[SilenceSmplCount * Channels * BitsPerSample / 8];
            if (BitsPerSample == 8)
                for (int i = 0; i < silence.Length; i++)
                    silence[i] = 128;
            if (silence.Length > 0)
                WriteChunk("01wb", silence);
            _thread = new Thread(Run);
            _thread.Start();
        }

        // Queues a captured frame or chunk of audio samples
        public void Add(bool video, long time, byte[] data)
        {
            lock (_lock)
            {
                if (video)
                    _startVideo = _startVideo ?? time;
                else
                    _startAudio = _startAudio ?? time;
                (video ? _video : _audio).Enqueue(new Item(time, data));
                Monitor.Pulse(_lock);
            }
        }

        // Writes all that is queued and completes the file when the last sink stops
        public void Stop()
        {
            lock (_lock)
            {
                if (--_sinks > 0)
                    return;
                _stopping = true;
                Monitor.Pulse(_lock);
            }
            _thread.Join();
            byte[] index = ((MemoryStream)_index.BaseStream).ToArray();
            Write(_bw, "idx1", index.Length);
            _bw.Write(index);
            WriteHeaders((int)OutStream.Length - 8);
            _bw.Flush();
        }

        void Run()
        {
            while (true)
            {
                bool video;
                Item item;
                lock (_lock)
                {
                    // the earlier head goes first; a lone queue waits for the other until the stop
                    while (!_stopping && (_video.Count == 0 || _audio.Count == 0))
                        Monitor.Wait(_lock);
                    if (_video.Count + _audio.Count == 0)
                        return;
                    video = _audio.Count == 0 || _video.Count > 0 && _video.Peek().Key <= _audio.Peek().Key;
                    item = (video ? _video : _audio).Dequeue();
                }
                if (video)
                    WriteChunk(UseJPEG ? "00dc" : "00db", Frame(item.Value));
                else
                    WriteChunk("01wb", item.Value);
            }
        }

        // Rows bottom-up as a DIB stores them, or top-down in RGB order for the JPEG encoder
        byte[] Frame(byte[] data)
        {
            int row = Width * 4;
            byte[] pixels = new byte[row * Height];
            for (int y = 0; y < Height; y++)
                Array.Copy(data, (Stride > 0 ? y : Height - 1 - y) * Math.Abs(Stride), pixels, (UseJPEG ? y : Height - 1 - y) * row, row);
            if (!UseJPEG)
                return pixels;
            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte blue = pixels[i];
                pixels[i] = pixels[i + 2];
                pixels[i + 2] = blue;
            }
            MemoryStream jpeg = new MemoryStream();
            _jpeg.WriteJpg(pixels, Width, Height, ColorComponents.RedGreenBlueAlpha, jpeg, 90);
            return jpeg.ToArray();
        }

        void WriteChunk(string id, byte[] data)
        {
            Write(_index, id, 0x10, 4 + _movi, data.Length);
            Write(_bw, id, data.Length);
            _bw.Write(data);
            if (data.Length % 2 == 1)
                _bw.Write((byte)0);
            _movi += 8 + data.Length + data.Length % 2;
            if (id == "01wb")
                _audioBytes += data.Length;
            else
                _frames++;
        }

        void WriteHeaders(int riffSize)
        {
            int rate = Fps + FrameRateCorrection, align = Channels * BitsPerSample / 8;
            object codec = UseJPEG ? (object)"MJPG" : 0;
            OutStream.Position = 0;
            Write(_bw, "RIFF", riffSize, "AVI ", "LIST", 292, "hdrl",
                "avih", 56, 1000000 / rate, 0, 0, 0x10, _frames, 0, 2, 0, Width, Height, 0, 0, 0, 0,
                "LIST", 116, "strl", "strh", 56, "vids", codec, 0, 0, 0, 1, rate, 0, _frames, 0, -1, 0, 0, Width | Height << 16,
                "strf", 40, 40, Width, Height, 1 | (UseJPEG ? 24 : 32) << 16, codec, Width * Height * 4, 0, 0, 0, 0,
                "LIST", 92, "strl", "strh", 56, "auds", 0, 0, 0, 0, align, SamplesPerSecond * align, 0, _audioBytes / align, 0, -1, align, 0, 0,
                "strf", 16, 1 | Channels << 16, SamplesPerSecond, SamplesPerSecond * align, align | BitsPerSample << 16,
                "LIST", 4 + _movi, "movi");
        }

        // Writes strings as four-character codes and numbers as 32-bit integers
        static void Write(BinaryWriter writer, params object[] values)
        {
            foreach (object value in values)
                if (value is string)
                    writer.Write(((string)value).ToCharArray());
                else
                    writer.Write((int)value);
        }
    }
}
