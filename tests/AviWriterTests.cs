using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Media;
using StbImageSharp;
using Xunit;
using Chunk = System.Collections.Generic.KeyValuePair<string, byte[]>;

namespace SilverlightApplication24
{
    public class AviWriterTests
    {
        /// <summary>
        /// Separate device instances that are only read for their formats, so that Record can
        /// change DesiredFormat on its own devices without affecting these.
        /// </summary>
        static readonly VideoCaptureDevice Camera = CaptureDeviceConfiguration.GetDefaultVideoCaptureDevice();
        static readonly AudioCaptureDevice Microphone = CaptureDeviceConfiguration.GetDefaultAudioCaptureDevice();

        // Records as MainPage.OnCaptureVideo and OnStopCaptureVideo wire it; returns the file's chunks in order
        static List<Chunk> Record(int video, int audio, bool jpeg, int silence, int correction)
        {
            AviWriter writer = new AviWriter();
            MemoryStream file = new MemoryStream();
            writer.OutStream = file;
            AudioCaptureDevice audioDevice = CaptureDeviceConfiguration.GetDefaultAudioCaptureDevice();
            audioDevice.DesiredFormat = audioDevice.SupportedFormats[audio];
            VideoCaptureDevice videoDevice = CaptureDeviceConfiguration.GetDefaultVideoCaptureDevice();
            videoDevice.DesiredFormat = videoDevice.SupportedFormats[video];
            CaptureSource source = new CaptureSource() { VideoCaptureDevice = videoDevice, AudioCaptureDevice = audioDevice };
            AudioEnc audioEnc = new AudioEnc();
            audioEnc.Writer = writer;
            // The audio sink attaches first, so its start call is the one that writes the headers;
            // every writer property is set before source.Start, so those headers use the final
            // values.
            audioEnc.CaptureSource = source;
            AudioFormat audFmt = audioDevice.DesiredFormat;
            writer.BitsPerSample = audFmt.BitsPerSample;
            writer.Channels = audFmt.Channels;
            writer.SamplesPerSecond = audFmt.SamplesPerSecond;
            VideoEnc videoEnc = new VideoEnc();
            videoEnc.Writer = writer;
            videoEnc.CaptureSource = source;
            VideoFormat vidFmt = videoDevice.DesiredFormat;
            writer.Width = vidFmt.PixelWidth;
            writer.Height = vidFmt.PixelHeight;
            writer.Fps = (int)vidFmt.FramesPerSecond;
            writer.FrameRateCorrection = correction;
            writer.SilenceSmplCount = silence;
            writer.UseJPEG = jpeg;
            source.Start();
            // The capture runs in real time: 700 ms gives about 10 frames at 15 fps or about 21 at
            // 30 fps, plus about seven 100 ms audio chunks.
            Thread.Sleep(700);
            source.Stop();
            writer.OutStream.Flush();
            // MemoryStream.ToArray still returns the bytes after Close.
            writer.OutStream.Close();
            List<Chunk> chunks = new List<Chunk>();
            byte[] bytes = file.ToArray();
            Walk(bytes, 0, bytes.Length, chunks);
            return chunks;
        }

        // Reads the chunks, lists flattened; fails where a size is off
        static void Walk(byte[] file, int at, int end, List<Chunk> chunks)
        {
            // A child whose size is odd is followed by one pad byte, so 8 + size + size % 2
            // reaches the next sibling.
            for (int size; at < end; at += 8 + size + size % 2)
            {
                string id = Text(file, at);
                size = Int(file, at + 4);
                // The recursion skips 12 bytes (id, size and form type) and stops at the end of
                // the list, so the list headers themselves never appear in the result.
                if (id == "RIFF" || id == "LIST")
                    Walk(file, at + 12, at + 8 + size, chunks);
                else
                    chunks.Add(new Chunk(id, file.Skip(at + 8).Take(size).ToArray()));
            }
            // A wrong size anywhere overshoots or undershoots the end and fails here.
            Assert.Equal(end, at);
        }

        static int Int(byte[] data, int at) { return BitConverter.ToInt32(data, at); }
        static string Text(byte[] data, int at) { return Encoding.ASCII.GetString(data, at, 4); }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(1, 1)]
        public void RecordsVideoAndAudioAsTheHeadersAndIndexSay(int video, int audio)
        {
            List<Chunk> chunks = Record(video, audio, false, 0, 0);
            ILookup<string, byte[]> c = chunks.ToLookup(k => k.Key, k => k.Value);
            VideoFormat v = Camera.SupportedFormats[video];
            AudioFormat a = Microphone.SupportedFormats[audio];
            // The first strh and strf belong to the video stream and the last ones to the audio
            // stream.
            byte[] vh = c["strh"].First(), ah = c["strh"].Last(), wave = c["strf"].Last(), index = c["idx1"].Single(), frame = c["00db"].First();
            int align = a.Channels * a.BitsPerSample / 8, frames = c["00db"].Count(), samples = c["01wb"].Sum(s => s.Length) / align;
            Assert.Equal(new[] { 1 | a.Channels << 16, a.SamplesPerSecond, align | a.BitsPerSample << 16 }, new[] { Int(wave, 0), Int(wave, 4), Int(wave, 12) });
            // Reads the total frame count at offset 16 of avih and the stream length at offset 32
            // of each strh; for audio this is the number of bytes divided by the block size.
            Assert.Equal(new[] { frames, frames, samples }, new[] { Int(c["avih"].First(), 16), Int(vh, 32), Int(ah, 32) });
            Assert.InRange(frames, 5, 30);
            Assert.InRange(frames / v.FramesPerSecond - (float)samples / a.SamplesPerSecond, -0.25, 0.25);
            // The first five leaf chunks are avih and two strh/strf pairs. Each 16-byte index
            // entry holds the id at offset 0 and the size at offset 12.
            Assert.Equal(chunks.Skip(5).TakeWhile(k => k.Key != "idx1").Select(k => k.Key + k.Value.Length),
                Enumerable.Range(0, index.Length / 16).Select(i => Text(index, i * 16) + Int(index, i * 16 + 12)));
            // stored bottom-up: blue 255 (the bottom) first, blue 0 (the top) last
            Assert.Equal(new[] { v.PixelWidth * v.PixelHeight * 4, 255, 0 }, new int[] { frame.Length, frame[0], frame[frame.Length - 4] });
        }

        [Fact]
        public void StoresJpegFramesUprightAsMotionJpeg()
        {
            ILookup<string, byte[]> c = Record(1, 0, true, 0, 0).ToLookup(k => k.Key, k => k.Value);
            Assert.Equal("MJPG", Text(c["strf"].First(), 16));
            ImageResult image = ImageResult.FromMemory(c["00dc"].First(), ColorComponents.RedGreenBlue);
            Assert.Equal(new[] { 160, 120 }, new[] { image.Width, image.Height });
            // red grows to the right, blue to the bottom
            Assert.All(new[] { 0, 2, 159 * 3 + 2, 119 * 480 }, i => Assert.InRange(image.Data[i], 0, 30));
            Assert.All(new[] { 159 * 3, 119 * 480 + 2 }, i => Assert.InRange(image.Data[i], 225, 255));
        }

        [Theory]
        [InlineData(0, 128)]
        [InlineData(1, 0)]
        public void StartsWithSilenceAtTheZeroLevelAndWritesTheCorrectedRate(int audio, int zero)
        {
            AudioFormat a = Microphone.SupportedFormats[audio];
            ILookup<string, byte[]> c = Record(0, audio, false, 100, 5).ToLookup(k => k.Key, k => k.Value);
            byte[] silence = c["01wb"].First();
            // With 100 samples of silence this is 100 bytes for 8-bit mono and 400 bytes for
            // 16-bit stereo.
            Assert.Equal(100 * a.Channels * a.BitsPerSample / 8, silence.Length);
            Assert.All(silence, b => Assert.Equal(zero, b));
            // 15 fps plus a correction of 5 gives 20, so the frame time in avih is 50000 µs and
            // the rate in strh is 20.
            Assert.Equal(new[] { 1000000 / 20, 20 }, new[] { Int(c["avih"].First(), 0), Int(c["strh"].First(), 24) });
        }
    }
}
