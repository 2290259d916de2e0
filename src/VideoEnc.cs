using System.Windows.Media;

namespace SilverlightApplication24
{
    // Video sink that hands the captured frames to the AVI writer
    public class VideoEnc : VideoSink
    {
        // Gets or sets the writer the frames go to
        public AviWriter Writer { get; set; }

        protected override void OnCaptureStarted()
        {
            Writer.Start();
        }

        protected override void OnCaptureStopped()
        {
            Writer.Stop();
        }

        protected override void OnFormatChange(VideoFormat videoFormat)
        {
            Writer.Stride = videoFormat.Stride;
        }

        protected override void OnSample(long sampleTimeInHundredNanoseconds, long frameDurationInHundredNanoseconds, byte[] sampleData)
        {
            Writer.Add(true, sampleTimeInHundredNanoseconds, sampleData);
        }
    }
}
