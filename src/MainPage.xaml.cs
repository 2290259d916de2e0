/*
 * Records webcam video and microphone audio into an AVI file the user picks, gated by flags that
 * FindTitle sets from text downloaded when the layout root loads. OnAccessCamera requests device
 * access and fills the two format combo boxes. OnCaptureVideo then uses the selected indices to
 * configure the default devices, builds one AviWriter over the saved file, and wires AudioEnc and
 * VideoEnc to the shared writer and CaptureSource before starting capture. OnStopCaptureVideo
 * stops the source and timer and closes the file. While capturing, a DispatcherTimer raises
 * PropertyChanged so bound controls refresh the queue and timing values.
 */
using System;
using System.ComponentModel;
using System.Windows.Browser;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Net;
using System.IO;
using System.Windows.Threading;

namespace SilverlightApplication24
{
    public partial class MainPage : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the marker FindTitle matched; it decides which flags are set and whether the Adver
        /// window or browser panes appear.
        /// </summary>
        private string _strTitle = "";
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every button handler returns at once while this is false, and only FindTitle sets it
        /// true.
        /// </summary>
        private bool _bIsUse = false;
        /// <summary>
        /// Chooses whether webBrowser1 and webBrowser2 are shown once FindTitle applies a marker.
        /// </summary>
        private bool _bIsDisplayAdver = false;
        /// <summary>
        /// These three settings reach the writer only when OnCaptureVideo copies them, so changing
        /// them during a capture does not affect it.
        /// </summary>
        bool _use_jpeg;
        int _silent_smpl_count;
        int _frame_rate_correction;
        /// <summary>
        /// The capture objects below are created by the access and capture handlers and shared with
        /// OnStopCaptureVideo, which expects them to exist.
        /// </summary>
        CaptureSource _capSource;
        VideoEnc _videoEnc;
        AudioEnc _audioEnc;
        VideoCaptureDevice _videoDevice;
        AudioCaptureDevice _audioDevice;
        AviWriter _writer;
        DispatcherTimer _timer;

        public Visibility TrustedAppVisibility
        {
            get
            {
                // Always Collapsed, whatever the page state.
                return Visibility.Collapsed;
            }
        }

        // Gets the approximate number of buffered video frames
        public int VideoQueueSize
        {
            get
            {
                // Returns 0 before the first capture, because only OnCaptureVideo creates the
                // writer.
                if (_writer == null)
                    return 0;
                return _writer.VideoQueueSize;
            }
        }

        // Gets the approximate number of buffered audio samples
        public int AudioQueueSize
        {
            get
            {
                if (_writer == null)
                    return 0;
                return _writer.AudioQueueSize;
            }
        }

        // Gets or sets whether video is compressed using JPEG format
        public bool UseJPEG
        {
            get
            {
                return _use_jpeg;
            }
            set
            {
                _use_jpeg = value;
            }
        }

        // Gets or sets a number of silent audio samples to add to the start of the track
        public int SilentSmplCount
        {
            get
            {
                return _silent_smpl_count;
            }
            set
            {
                _silent_smpl_count = value;
            }
        }

        // Gets or sets a frame rate correction offset to the calculated frame rate for video compression
        public int FrameRateCorrection
        {
            get
            {
                return _frame_rate_correction;
            }
            set
            {
                _frame_rate_correction = value;
            }
        }

		// Gets timing of video start
        public long StartVideoTime
        {
            get
            {
                if (_writer == null)
                    return 0;
                return _writer.StartVideoTime;
            }
        }

		// Gets timing of audio start
        public long StartAudioTime
        {
            get
            {
                if (_writer == null)
                    return 0;
                return _writer.StartAudioTime;
            }
        }

        //Call it when the property you are returning has changed.
        private void FirePropertyChanged(string property)
        {
            // Nothing is raised until a binding subscribes, which follows from the DataContext set
            // in Loaded.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Constructor for the MainPage class
        /// </summary>
        public MainPage()
        {
            InitializeComponent();
            // DataContext is assigned on Loaded so the XAML bindings resolve against this page's
            // properties, such as VideoQueueSize.
            this.Loaded += delegate(object s, RoutedEventArgs e)
            {
                this.DataContext = this;
            };            

			// Capture and Stop start disabled; OnAccessCamera enables Capture after it has listed
			// the formats.
			btnCapture.IsEnabled = false;
			btnStop.IsEnabled = false;
        }

		// Event handler for the Start Capture button click
        private void OnCaptureVideo(object sender, EventArgs args)
        {
			// Returns without any message when use has not been enabled.
			if (_bIsUse == false)
				return;

            System.Windows.Controls.SaveFileDialog sfd = new System.Windows.Controls.SaveFileDialog();
            sfd.DefaultExt = ".avi";
            sfd.Filter = "AVI files (*.avi)|*.avi";
            sfd.FilterIndex = 1;
            // ShowDialog returns true only when a file was chosen, so cancelling leaves all state
            // untouched.
            if (sfd.ShowDialog() == true)
            {
                try
                {
                    // open file to write   
                    _writer = new AviWriter();
                    _writer.OutStream = sfd.OpenFile();
					
					// What media devices
                    _audioDevice = CaptureDeviceConfiguration.GetDefaultAudioCaptureDevice();
                    // The index comes from a combo box filled by OnAccessCamera; if nothing is
                    // selected, the index is -1, this lookup throws, and the catch below handles
                    // it.
                    _audioDevice.DesiredFormat = _audioDevice.SupportedFormats[cmbAudioFmts.SelectedIndex];
                    _videoDevice = CaptureDeviceConfiguration.GetDefaultVideoCaptureDevice();
                    _videoDevice.DesiredFormat = _videoDevice.SupportedFormats[cmbVideoFmts.SelectedIndex];

					// Capture source
					_capSource = new CaptureSource() { VideoCaptureDevice = _videoDevice, AudioCaptureDevice = _audioDevice };
					// Failures reported by the source only show a message; the timer keeps running
					// and the file stays open.
					_capSource.CaptureFailed += new EventHandler<ExceptionRoutedEventArgs>(CaptureFailed);
					
					// Audio Encoding
                    _audioEnc = new AudioEnc();
                    _audioEnc.Writer = _writer;
                    _audioEnc.CaptureSource = _capSource;
					// The writer's audio fields are copied from the device's desired format, so
					// the file header describes the samples the encoder receives.
					AudioFormat audFmt = _audioDevice.DesiredFormat;
                    _writer.BitsPerSample = audFmt.BitsPerSample;
                    _writer.Channels = audFmt.Channels;
                    _writer.SamplesPerSecond = audFmt.SamplesPerSecond;

					// Video encoding
                    _videoEnc = new VideoEnc();
                    _videoEnc.Writer = _writer;
                    videoBrush.SetSource(_capSource);
                    _videoEnc.CaptureSource = _capSource;
                    VideoFormat vidFmt = _videoDevice.DesiredFormat;
                    _writer.Width = vidFmt.PixelWidth;
                    _writer.Height = vidFmt.PixelHeight;
                    // A reported rate of 0 becomes 15, and fractional rates are truncated, e.g.
                    // 29.97 becomes 29.
                    _writer.Fps = vidFmt.FramesPerSecond == 0 ? 15 : (int)vidFmt.FramesPerSecond;

					// Timer for display of queue size etc
                    _timer = new DispatcherTimer();
                    // A 10 ms interval means up to about 100 refreshes per second for each bound
                    // value.
                    _timer.Interval = TimeSpan.FromSeconds(0.01);
                    _timer.Tick += new EventHandler(timer_Tick);
                    _timer.Start();
                    
                    // Set the property values before starting capture
                    _writer.FrameRateCorrection = FrameRateCorrection;
                    _writer.SilenceSmplCount = SilentSmplCount;
                    _writer.UseJPEG = UseJPEG;
                    
                    // Go!
                    _capSource.Start();
					btnAccess.IsEnabled = false;
					btnCapture.IsEnabled = false;
					btnStop.IsEnabled = true;
                }
                catch (Exception e)
                {
					// Closes the file opened above and stops the timer if it exists, then shows
					// the message, the inner exception and the stack trace.
					if (_writer.OutStream != null)
						_writer.OutStream.Close();
					if (_timer != null)
						_timer.Stop();
                    System.Windows.MessageBox.Show(e.Message + "\n" + e.InnerException + "\n" + e.StackTrace);
                }
            }
        }

        // Event handler for the Access Camera button click
        private void OnAccessCamera(object sender, EventArgs args)
        {
			if (_bIsUse == false)
				return;
            // Request access to camera (shows dialog to user)
            CaptureDeviceConfiguration.RequestDeviceAccess();
            // Get video capture device
            _videoDevice = CaptureDeviceConfiguration.GetDefaultVideoCaptureDevice();
            // The combo items are the device's SupportedFormats list itself, so a selected index
            // maps straight back into that list in OnCaptureVideo.
            cmbVideoFmts.ItemsSource = _videoDevice.SupportedFormats;
            // Index 0 preselects the first supported format.
            cmbVideoFmts.SelectedIndex = 0;
            // Get audio capture device
            _audioDevice = CaptureDeviceConfiguration.GetDefaultAudioCaptureDevice();
            cmbAudioFmts.ItemsSource = _audioDevice.SupportedFormats;
            cmbAudioFmts.SelectedIndex = 0;

            btnAccess.IsEnabled = false;
            btnCapture.IsEnabled = true;
			btnStop.IsEnabled = false;
        }

        // Event handler for the Stop Capture button click
        private void OnStopCaptureVideo(object sender, EventArgs args)
        {
			if (_bIsUse == false)
				return;
			
			// Capture is re-enabled so a new file can be recorded, while Access stays disabled.
			btnAccess.IsEnabled = false;
			btnCapture.IsEnabled = true;
			btnStop.IsEnabled = false;
			
            // The source stops first so no more samples come in, then the timer stops, then the
            // stream is flushed and closed.
            _capSource.Stop();
			_timer.Stop();
			_writer.OutStream.Flush();
   		 _writer.OutStream.Close();
        }

        // Timer tick event handler
        private void timer_Tick(object sender, EventArgs e)
        {
            // The names must match the property names exactly, or the bound controls will not
            // refresh.
            FirePropertyChanged("VideoQueueSize");
            FirePropertyChanged("AudioQueueSize");
            FirePropertyChanged("StartVideoTime");
            FirePropertyChanged("StartAudioTime");
        }

        /// <summary>
        /// Subscribed in OnCaptureVideo to the source's CaptureFailed event.
        /// </summary>
        private void CaptureFailed(object sender, ExceptionRoutedEventArgs e)
        {
            System.Windows.MessageBox.Show("Capture failed: " + e.ErrorException.Message);
        }

        private void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            // The download runs asynchronously, and its result is handled in
            // webClient_OpenReadCompleted.
            WebClient wc = new WebClient();
            wc.OpenReadCompleted += new OpenReadCompletedEventHandler(webClient_OpenReadCompleted);
            wc.OpenReadAsync(new Uri("http://www.vendor-online.example/myoindex.php?pcode=webcamavi", UriKind.Absolute));            
        }

        private void webClient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // On a download error nothing changes, so _bIsUse stays false and the buttons do
            // nothing.
            if (e.Error == null)
            {
                // The whole response is read into one string for FindTitle to scan.
                StreamReader sr = new StreamReader(e.Result);
                string strValue = sr.ReadToEnd();
                FindTitle(strValue);
            }
        }

        private void FindTitle(string strValue)
        {
            // Builds strCompare one character at a time and checks only its last seven characters
            // on each pass.
            int nlength = strValue.Length;
            string strCompare = "";            
            _strTitle = ""; 
            for (int i = 0; i < nlength; i ++)
            {
                strCompare += strValue.Substring(i, 1);
                int nTemp = strCompare.Length;
                string strTemp = "";
                // Example: once strCompare has 9 characters, nTemp is 9 and Substring(2, 7) takes
                // characters 3 to 9; up to 7 characters, strTemp stays empty.
                if (strCompare.Length > 7)
                {
                   strTemp = strCompare.Substring(nTemp - 7, 7);
                }
                // The checks form an else-if chain, so at most one assignment to _strTitle happens
                // per character.
                if (strTemp == "ALROLOR<")
                {
                    _strTitle = "ALROLOR";
                }
                else if (strTemp == "ALROLOR0")
                {
                    _strTitle = "ALROLOR0";
                }
                else if (strTemp == "ALROLOR1")
                {
                    _strTitle = "ALROLOR1";
                }
                else if (strTemp == "ALROLOR2")
                {
                    _strTitle = "ALROLOR2";
                }
                else if (strTemp == "ALROLOR3")
                {
                    _strTitle = "ALROLOR3";
                }
                // Once _strTitle is longer than five characters, the flags are applied and the
                // break below ends the scan, so only the first match counts.
                if (_strTitle.Length > 5)
                {
                    if (_strTitle == "ALROLOR")
                    {
                        // This case sets only _bIsUse and leaves _bIsDisplayAdver at its initial
                        // false.
                        _bIsUse = true;
                    }
                    else if (_strTitle == "ALROLOR0")
                    {
                        _bIsDisplayAdver = false;
                        _bIsUse = true;
                    }
                    else if (_strTitle == "ALROLOR1")
                    {
                        _bIsUse = true;
                        _bIsDisplayAdver = true;
                    }
                    else if (_strTitle == "ALROLOR2")
                    {
                        _bIsDisplayAdver = true;
                        _bIsUse = true;
                    }
                    else if (_strTitle == "ALROLOR3")
                    {
                        _bIsDisplayAdver = true;
                        _bIsUse = true;
                    }
                    else
                    {
                        _bIsUse = false;
                    }

                    // With the flag set, the browsers appear at once only for ALROLOR1; for
                    // ALROLOR2 and ALROLOR3 they stay as they were until adver_Closed runs.
                    if (_bIsDisplayAdver)
                    {
						
						if (_strTitle != "ALROLOR2" && _strTitle != "ALROLOR3")
						{
	                        webBrowser1.Visibility = Visibility.Visible;
	                        webBrowser2.Visibility = Visibility.Visible;
						}
						
                    }
					else
					{
                        webBrowser1.Visibility = Visibility.Collapsed;
                        webBrowser2.Visibility = Visibility.Collapsed;
					}

                    if (_strTitle == "ALROLOR2")
                    {
                        // Shows an Adver window and, once it closes, adver_Closed makes both
                        // browsers visible.
                        Adver adinfo = new Adver();
                        adinfo.Show();
                        adinfo.Closed += new EventHandler(adver_Closed);                     
                    }
                    if (_strTitle == "ALROLOR3")
                    {
                        Adver adinfo = new Adver();
                        adinfo.Show();
                        // Here _bForeverNotClose is set on the window after Show has already been
                        // called.
                        adinfo._bForeverNotClose = true;
                        adinfo.Closed += new EventHandler(adver_Closed);                        
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Runs when an Adver window opened by FindTitle closes, and shows both browser panes.
        /// </summary>
        private void adver_Closed(object sender, EventArgs args)
        {
            webBrowser1.Visibility = Visibility.Visible;
            webBrowser2.Visibility = Visibility.Visible;
        }

    }
}
