using System.Windows.Media;

namespace SilverlightApplication24
{
    // Audio sink that hands the captured samples to the AVI writer
    public class AudioEnc : AudioSink
    {
        // Gets or sets the writer the samples go to
        public AviWriter Writer { get; set; }

        protected override void OnCaptureStarted()
        {
            Writer.Start();
        }

        protected override void OnCaptureStopped()
        {
            Writer.Stop();
        }

        protected override void OnFormatChange(AudioFormat audioFormat)
        {
        }

        protected override void OnSamples(long sampleTimeInHundredNanoseconds, long sampleDurationInHundredNanoseconds, byte[] sampleData)
        {
            Writer.Add(false, sampleTimeInHundredNanoseconds, sampleData);
        }
    }
}
