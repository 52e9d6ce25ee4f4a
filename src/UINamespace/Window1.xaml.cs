/*
 * Plays a loaded video in a WPF window by asking an Engine for one frame per DispatcherTimer tick,
 * and lets the user paint or click on the picture to change a per-pixel static mask and set a
 * dynamism level with a slider. LoadVideo starts Load on a worker thread, which builds the engine
 * and passes all UI work to the Dispatcher. From then on, the timer tick and the mouse, keyboard
 * and slider handlers all run on the UI thread and share the engine, the frame bitmap, the frame
 * counter and a set of flags. Mouse positions are turned into video pixel coordinates by the ratio
 * of the video width to the displayed image width.
 */
using System;
using System.Linq;

using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;


using System.Diagnostics;

using EngineNamespace;

namespace UINamespace
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        private delegate object getValueD(DependencyProperty dp);
        /// <summary>
        /// Matches the signature of DependencyObject.SetValue, so a property can be set on the UI
        /// thread through Dispatcher.Invoke.
        /// </summary>
        private delegate void setValueD(DependencyProperty dp, object value);
        private delegate void dlg();

        /// <summary>
        /// How many slider tick positions are requested from the engine.
        /// </summary>
        const int NUM_INDENTS = 20;

        /// <summary>
        /// Replaced on every load and null before the first one; handlers check it, and most also
        /// check isLoaded, before using it.
        /// </summary>
        public Engine m_pdvEngine = null;
        /// <summary>
        /// Loader thread; LoadVideo refuses a new load while it is alive, and PDVClosed aborts and
        /// joins it.
        /// </summary>
        System.Threading.Thread m_t;
        DispatcherTimer m_timer = new DispatcherTimer();
        /// <summary>
        /// Measures the real time between ticks, which feeds m_displayLag.
        /// </summary>
        Stopwatch m_stopwatch = new Stopwatch();

        string m_filename = null;

        WriteableBitmap m_img = null;
        /// <summary>
        /// Seconds per frame, e.g. 25 fps gives 0.04.
        /// </summary>
        double m_timerInterval;
        double m_displayLag = 0.0;

        /// <summary>
        /// Set while the mouse is over the image or the slider is pressed; together with
        /// m_showRegions it picks getFrameHighlight.
        /// </summary>
        bool m_highlight = false;
        bool m_showRegions = false;

        bool m_ManuallyResized = false;

        bool m_brushStatic = true;		// brush state
        /// <summary>
        /// True while Load runs, so SizeImagePane does not treat the size changes of loading as a
        /// manual resize.
        /// </summary>
        bool m_inLoad = true;

        /// <summary>
        /// Mouse-down position in video pixels; -1 means no press is recorded, and mouse up resets
        /// it.
        /// </summary>
        int m_mdX = -1;
        int m_mdY = -1;

        /// <summary>
        /// Frame counter passed to the engine and increased once for each frame fetched.
        /// </summary>
        int tic = 0;

        /// <summary>
        /// Becomes true once a press has been dragged far enough to count as a stroke rather than a
        /// click.
        /// </summary>
        bool m_inStroke;

        public Window1()
        {
            InitializeComponent();

            myCanvas.DefaultDrawingAttributes.Color = Colors.Red;
            myCanvas.DefaultDrawingAttributes.Height = 5;
            myCanvas.DefaultDrawingAttributes.Width = 5;
            // Registered with handledEventsToo set to true, so the press is recorded even when
            // another handler, such as the canvas's own inking, has already marked it handled.
            myCanvas.AddHandler(InkCanvas.MouseDownEvent, new MouseButtonEventHandler(myCanvas_MouseDown), true);
        }

        private void CursorWait()
        {
            Cursor = System.Windows.Input.Cursors.Wait;
        }

        private void CursorArrow()
        {
            Cursor = System.Windows.Input.Cursors.Arrow;
        }

        private void resetControls()
        {
            tic = 0;
            setStatusMsg("");
            setProgress(0);
        }

        private void Load()
        {
            // Load runs on the worker thread, so the cursor is changed through the Dispatcher.
            Dispatcher.Invoke(new dlg(this.CursorWait), null);
            setStatusMsg("Loading...");
            m_timer.IsEnabled = false;
            m_inLoad = true;

            bool loadingFirstTime = true;

            // A second load replaces the previous engine. It is disposed and collected before the
            // new one is built, on the UI thread and behind what is already queued there, so no
            // timer tick or mouse handler is using it; the timer is stopped there too, so a tick
            // that was running can't restart it.
            if (m_pdvEngine != null)
            {
                loadingFirstTime = false;

                Dispatcher.Invoke((Action)(() =>
                {
                    m_timer.IsEnabled = false;
                    m_pdvEngine.Dispose();
                    m_pdvEngine = null;
                }), DispatcherPriority.Normal);
                GC.Collect();
            }

            // setStatusMsg and setProgress both marshal to the UI thread themselves, so the engine
            // can call these delegates from any thread.
            setStatusMsgD statusD = new setStatusMsgD(setStatusMsg);
            setProgressD progD = new setProgressD(setProgress);

            m_pdvEngine = new Engine(statusD, progD);

            // Load the video and get the frame rate
            double fps = m_pdvEngine.loadVideo(m_filename);
            // Per-video interaction state is cleared before the fps check, so a failed load keeps
            // nothing from the previous video.
            m_img = null;
            m_highlight = false;
            m_brushStatic = true;
            m_showRegions = false;
            m_mdX = -1;
            m_mdY = -1;
            m_inStroke = false;

            // A negative frame rate means the load failed; the timer stays disabled.
            if (fps < 0)
            {
                setStatusMsg("Couldn't load video...");
                Dispatcher.Invoke(new dlg(this.CursorArrow), null);
                return;
            }

            m_timerInterval = 1.0 / fps;

            // Removing first keeps a single handler attached across repeated loads; removing one
            // that was never added does nothing.
            m_timer.Tick -= OnTimedEvent;
            m_timer.Tick += OnTimedEvent;

            m_timer.Interval = TimeSpan.FromSeconds(m_timerInterval);

            // Queued without waiting, so this UI setup runs on the UI thread while the loader
            // carries on.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                dynamismSlider.Value = 1.0;
                myCanvas.Visibility = Visibility.Hidden;
                regionCheckbox.IsChecked = false;

                // The image starts at the video's own pixel size, so the mouse scale factor is 1
                // until the pane is resized.
                myImage.Width = m_pdvEngine.width();
                myImage.Height = m_pdvEngine.height();

                // On later loads the new video is fitted to the current pane at once.
                if (!loadingFirstTime)
                    SizeImagePane();

                if (!m_pdvEngine.videoOnly())
                {
                    dynamismGrid.Visibility = Visibility.Visible;

                    float dyn = (float)dynamismSlider.Value;
                    m_pdvEngine.setDynamism(dyn);

                    DoubleCollection dc = new DoubleCollection();
                    // The engine fills the collection with the tick positions.
                    m_pdvEngine.sliderIndents(dc, NUM_INDENTS);
                    dynamismSlider.Ticks = dc;
                }
                else
                    dynamismGrid.Visibility = Visibility.Hidden;

                // The first frame is shown at once instead of waiting one timer interval.
                m_pdvEngine.getFrame(tic++, ref m_img);
                myImage.Source = m_img;
            }), DispatcherPriority.Normal);

            resetControls();

            GC.Collect();

            Dispatcher.Invoke(new dlg(this.CursorArrow), null);

            m_displayLag = 0.0;

            // Only start the stopwatch once things are already loaded (more precise for the first frame)
            m_stopwatch.Restart();
            m_timer.IsEnabled = true;

            m_inLoad = false;
        }

        bool LoadVideo(string filename)
        {
            // One load at a time: a video given while another is still loading is refused, so the
            // loader threads don't race and closing the window still finds the running one.
            if ((m_t != null) && m_t.IsAlive)
                return false;

            myLabel.Visibility = Visibility.Hidden;
            m_filename = filename;
            // Loading runs off the UI thread so the window stays responsive and can show progress.
            m_t = new System.Threading.Thread(this.Load);
            m_t.Start();

            return true;
        }
        
        public void PDVDrop(object sender, DragEventArgs e)
        {
            // The as cast gives null when the dropped data is not a file list.
            string[] files = e.Data.GetData(DataFormats.FileDrop, true) as string[];

            if (files == null || files.Length == 0)
                return;

            myLabel.Visibility = Visibility.Hidden;

            // Assumes a single video :)
            LoadVideo(files[0]);
        }

        public void setStatusMsg(string msg)
        {
            string s;

            // An empty message shows the bare title.
            if (msg == "")
                s = "Videoloop Viewer";
            else
                s = "Videoloop Viewer - " + msg;

            // Invoke waits until the UI thread has set the title, so this can be called from any
            // thread.
            Dispatcher.Invoke(new setValueD(SetValue), System.Windows.Threading.DispatcherPriority.Normal, Window.TitleProperty, s);
        }

        public void setProgress(double prog)
        {
            Dispatcher.Invoke(new setValueD(progBar.SetValue), System.Windows.Threading.DispatcherPriority.Normal, RangeBase.ValueProperty, prog);
        }

        private void PDVClosed(object sender, EventArgs e)
        {
            if (m_t != null)
            {
                // The running loader is stopped, then waited for before the window finishes
                // closing.
                m_t.Abort();
                m_t.Join();
            }
        }
        
        private void OnTimedEvent(Object source, EventArgs e)
        {
            // The timer is off while the frame is fetched so a slow fetch cannot stack ticks; if
            // no engine exists it stays off until the next load turns it back on.
            m_timer.IsEnabled = false;

            if (m_pdvEngine == null)
                return;

            m_stopwatch.Stop();
			double dt = m_stopwatch.Elapsed.TotalSeconds;
			m_stopwatch.Restart();

            const double L = 0.4;
            // Exponential moving average of the tick period: with previous lag 0.04 and dt 0.05,
            // lag becomes 0.4*0.05 + 0.6*0.04 = 0.044.
            m_displayLag = L * dt + (1.0 - L) * m_displayLag;

            // Next wait is twice the frame interval minus the lag, floored at 0: 0.08 - 0.044 =
            // 0.036, so late ticks shorten the next wait and keep the average near the frame rate.
            m_timer.Interval = TimeSpan.FromSeconds((m_timerInterval + (m_timerInterval - m_displayLag)) > 0.0 ? (m_timerInterval + (m_timerInterval - m_displayLag)) : 0.0);
            
            // A 1280-wide video shown 640 wide gives scale 2, so a mouse x of 100 maps to pixel
            // 200.
            double scale = m_pdvEngine.width() / myImage.Width;
            Point mp = Mouse.GetPosition(myImage);
            int x = (int)Math.Round(mp.X * scale);
            int y = (int)Math.Round(mp.Y * scale);

            bool valid = ((x >= 0) && (x < m_pdvEngine.width()) && (y >= 0) && (y < m_pdvEngine.height()));

            // With regions shown the region under the cursor is highlighted; outside the frame -1,
            // -1 is passed instead.
            if (m_showRegions && m_highlight && valid)
                m_pdvEngine.getFrameHighlight(tic++, ref m_img, x, y);
            else if (m_showRegions && m_highlight)
                m_pdvEngine.getFrameHighlight(tic++, ref m_img, -1, -1);
            else
                m_pdvEngine.getFrame(tic++, ref m_img);

			myImage.Source = m_img;

            m_timer.IsEnabled = true;
        }

        private void PDVLoaded(object sender, RoutedEventArgs e)
        {
            ProcessCommandLineArguments();
        }

        private void ProcessCommandLineArguments()
        {
            // Only one video at a time
            string[] args = Environment.GetCommandLineArgs();

            // Need at least two arguments to point to a file
            if (args.Length >= 2)
                LoadVideo(args[1]);
        }

        private void dynamismSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Dynamism only applies to a loaded engine that is not video-only.
            if ((m_pdvEngine == null) || (!m_pdvEngine.isLoaded()) || m_pdvEngine.videoOnly())
                return;

            Dispatcher.BeginInvoke((Action)(() =>
            {
                float value = (float)dynamismSlider.Value;
                m_pdvEngine.setDynamism(value);
            }), DispatcherPriority.Normal);
        }

        private void myImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if ((m_pdvEngine == null) || (!m_pdvEngine.isLoaded()) || m_pdvEngine.videoOnly())
                return;

            // Only the left button ends a click or stroke.
            if (e.ChangedButton == MouseButton.Left)
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Hack because non-visible ink strokes can cause some weirdness with threads and mouse events
                    if (!m_inStroke)
                    {
                        double scale = m_pdvEngine.width() / myImage.Width;
                        // A click with no stroke toggles the mask at the clicked pixel; ending a
                        // stroke only clears the highlight.
                        m_pdvEngine.toggleStaticMask((int)Math.Round(e.GetPosition(myImage).X * scale), (int)Math.Round(e.GetPosition(myImage).Y * scale));
                    }
                    else
                        m_highlight = false;

                    // The drawn ink is only visual feedback, so it is cleared and the press is
                    // forgotten.
                    myCanvas.Strokes.Clear();
                    m_inStroke = false;
                    m_mdX = -1;
                    m_mdY = -1;
                }), DispatcherPriority.Normal);
            }
        }

        private void myImage_MouseEnter(object sender, MouseEventArgs e)
        {
            if ((m_pdvEngine == null) || (!m_pdvEngine.isLoaded()) || m_pdvEngine.videoOnly())
                return;

            m_highlight = true;
        }

        private void myImage_MouseLeave(object sender, MouseEventArgs e)
        {
            if ((m_pdvEngine == null) || (!m_pdvEngine.isLoaded()) || m_pdvEngine.videoOnly())
                return;

            m_highlight = false;
        }
		
		private void myCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if ((m_pdvEngine == null) || (!m_pdvEngine.isLoaded()) || m_pdvEngine.videoOnly())
                return;

            m_highlight = true;

            // Painting happens only while the left button is held.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                // DPI scaling
                double scale = m_pdvEngine.width() / myImage.Width;
                Point mp = Mouse.GetPosition(myImage);
                int x = (int)Math.Round(mp.X * scale);
                int y = (int)Math.Round(mp.Y * scale);

                // A stroke starts after moving more than 2 pixels on both axes from a recorded
                // press: from (100,100), a move to (103,101) is not yet a stroke because y moved
                // only 1.
                if ((Math.Abs(m_mdX - x) > 2) && (Math.Abs(m_mdY - y) > 2) && (!m_inStroke) && (m_mdX > 0) && (m_mdY > 0))
                    m_inStroke = true;

                // Each move inside the frame paints one pixel of the mask, static or dynamic
                // according to the shift key.
                if ((x >= 0) && (x < m_pdvEngine.width()) && (y >= 0) && (y < m_pdvEngine.height()) && (m_inStroke))
                    m_pdvEngine.setStaticMask(x, y, m_brushStatic);
            }
        }

        private void myCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Unlike the other mouse handlers, this one also records the press for video-only
            // engines.
            if ((m_pdvEngine == null) || (!m_pdvEngine.isLoaded()))
                return;

            // DPI scaling
            double scale = m_pdvEngine.width() / myImage.Width;
            Point mp = Mouse.GetPosition(myImage);
            int x = (int)Math.Round(mp.X * scale);
            int y = (int)Math.Round(mp.Y * scale);

            // Set the click position
            m_mdX = x;
            m_mdY = y;
        }

        private void dynamismSlider_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            m_highlight = true;
        }

        private void dynamismSlider_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            m_highlight = false;
        }

        private void ProgressivelyDynamicVideo_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                // Releasing shift returns to the red brush that marks pixels static.
                myCanvas.DefaultDrawingAttributes.Color = Colors.Red;
                m_brushStatic = true;
            }
        }

        private void ProgressivelyDynamicVideo_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                // Holding shift switches to the green brush that marks pixels dynamic.
                myCanvas.DefaultDrawingAttributes.Color = Colors.Green;
                m_brushStatic = false;
            }
            else if (e.Key == Key.Space)
            {
                m_showRegions = !m_showRegions;
                // Setting IsChecked raises Checked or Unchecked, which also shows or hides the ink
                // canvas.
                regionCheckbox.IsChecked = m_showRegions;
            }
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            m_showRegions = true;
            myCanvas.Visibility = Visibility.Visible;
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            m_showRegions = false;
            myCanvas.Visibility = Visibility.Hidden;
        }

        private void regionCheckbox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The checkbox ignores keys itself, so Space is handled only by the window's toggle.
            e.Handled = true;
        }

        private void ProgressivelyDynamicVideo_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SizeImagePane();
        }

        private void SizeImagePane()
        {
            // The available width is the first column of the image's parent grid, not the whole
            // window.
            double gridWidth = ((Grid)myImage.Parent).ColumnDefinitions[0].ActualWidth;
            double gridHeight = ((FrameworkElement)myImage.Parent).ActualHeight;
            double imageWidth = myImage.Width;
            double imageHeight = myImage.Height;

            // Skip the first window resize message
            if (!m_inLoad)
            {
                // They want to go bigger
                if ((gridWidth != imageWidth) || (gridHeight != imageHeight))
                    m_ManuallyResized = true;
            }
            
            // Once set, this flag stays true, so every later size change refits the image.
            if (m_ManuallyResized)
            {
                double windowRatio = gridWidth / gridHeight;
                double imageRatio = myImage.Width / myImage.Height;

                // Size the width or the height to stay locked to aspect ratio.
                if (windowRatio > imageRatio)
                {
                    myImage.Height = gridHeight;
                    myImage.Width = (gridHeight * imageRatio);
                }
                else
                {
                    myImage.Width = gridWidth;
                    myImage.Height = (gridWidth / imageRatio);
                }
            }
        }
    }
}
