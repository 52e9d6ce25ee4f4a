using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using FFMpegCore;

namespace EngineNamespace
{
    public delegate void setStatusMsgD(string msg);
    public delegate void setProgressD(double prog);

    /// <summary>
    /// Decodes a video into memory and composes its frames: with a loop file beside the video each
    /// region loops on its own, or stands still on its start frame. This file holds all the logic
    /// and no WPF type; the window's types are filled in the other part of the class.
    /// </summary>
    public partial class Engine : IDisposable
    {
        // Opaque bgra colours of the highlight.
        const int RED = unchecked((int)0xFFFF0000);
        const int GREEN = unchecked((int)0xFF00FF00);
        const int WHITE = unchecked((int)0xFFFFFFFF);

        setStatusMsgD m_status;
        setProgressD m_progress;

        List<int[]> m_frames = null;    // decoded frames, one bgra pixel an int
        int[] m_pixels = null;          // the frame last composed
        int m_width = 0;
        int m_height = 0;
        bool m_loaded = false;
        bool m_videoOnly = true;

        // One entry a region. A plain video is a single region that loops over every frame.
        int[] m_start;
        int[] m_period;
        float[] m_activation;
        bool?[] m_static;               // set by a click or a brush, else the level decides
        int[] m_regions;                // the region of each pixel, row by row
        float m_level = 1.0f;

        public Engine(setStatusMsgD statusD, setProgressD progD)
        {
            m_status = statusD;
            m_progress = progD;
        }

        /// <summary>
        /// Decodes the whole video and reads its loop file, if there is one. Returns the frame
        /// rate, or -1 when the video or its loop file can't be used.
        /// </summary>
        public double loadVideo(string filename)
        {
            try
            {
                m_status("Reading video...");
                IMediaAnalysis info = FFProbe.Analyse(filename);
                VideoStream video = info.PrimaryVideoStream;
                if (video == null)
                    return -1;
                m_width = video.Width;
                m_height = video.Height;

                m_status("Decoding...");
                // Decoded to a temporary file: through a pipe, FFMpegCore may drop what ffmpeg wrote
                // last when ffmpeg ends before the pipe has been read.
                string rawFile = Path.GetTempFileName();
                try
                {
                    FFMpegArguments.FromFileInput(filename)
                        .OutputToFile(rawFile, true, o => o.WithVideoCodec("rawvideo").ForceFormat("rawvideo").ForcePixelFormat("bgra"))
                        .NotifyOnProgress(p => m_progress(p), info.Duration)
                        .ProcessSynchronously();
                    readFrames(rawFile);
                }
                finally
                {
                    File.Delete(rawFile);
                }

                if (m_frames.Count == 0)
                    return -1;
                m_progress(100);

                string loopFile = Path.ChangeExtension(filename, ".loop");
                m_videoOnly = !File.Exists(loopFile);
                if (m_videoOnly)
                {
                    m_start = new int[] { 0 };
                    m_period = new int[] { m_frames.Count };
                    m_activation = new float[] { 0.0f };
                    m_regions = new int[m_width * m_height];
                }
                else
                {
                    m_status("Reading loops...");
                    if (!readLoopFile(loopFile))
                        return -1;
                }

                m_static = new bool?[m_start.Length];
                m_pixels = new int[m_width * m_height];
                m_loaded = true;
                return video.FrameRate;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Reads the decoded bgra frames, one pixel an int.
        /// </summary>
        private void readFrames(string rawFile)
        {
            int frameBytes = m_width * m_height * 4;
            byte[] bytes = new byte[frameBytes];
            m_frames = new List<int[]>();
            using (FileStream raw = File.OpenRead(rawFile))
            {
                while (raw.Read(bytes, 0, frameBytes) == frameBytes)
                {
                    int[] frame = new int[m_width * m_height];
                    Buffer.BlockCopy(bytes, 0, frame, 0, frameBytes);
                    m_frames.Add(frame);
                }
            }
        }

        /// <summary>
        /// Reads "width height regionCount", then "start period activation" for each region, then
        /// the region of each pixel. False when it doesn't fit the video.
        /// </summary>
        private bool readLoopFile(string loopFile)
        {
            string[] items = File.ReadAllText(loopFile).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int next = 0;
            Func<int> readInt = () => int.Parse(items[next++], CultureInfo.InvariantCulture);

            if (readInt() != m_width || readInt() != m_height)
                return false;

            int regionCount = readInt();
            m_start = new int[regionCount];
            m_period = new int[regionCount];
            m_activation = new float[regionCount];
            for (int r = 0; r < regionCount; r++)
            {
                m_start[r] = readInt();
                m_period[r] = readInt();
                m_activation[r] = float.Parse(items[next++], CultureInfo.InvariantCulture);
                if (m_start[r] < 0 || m_period[r] < 1 || m_start[r] + m_period[r] > m_frames.Count)
                    return false;
            }

            m_regions = new int[m_width * m_height];
            for (int p = 0; p < m_regions.Length; p++)
            {
                m_regions[p] = readInt();
                if (m_regions[p] < 0 || m_regions[p] >= regionCount)
                    return false;
            }
            return true;
        }

        public int width()
        {
            return m_width;
        }

        public int height()
        {
            return m_height;
        }

        public bool isLoaded()
        {
            return m_loaded;
        }

        public bool videoOnly()
        {
            return m_videoOnly;
        }

        /// <summary>
        /// A region loops while its activation is at or below the level, unless a click or a brush
        /// has set it.
        /// </summary>
        public void setDynamism(float level)
        {
            m_level = level;
        }

        private bool isStatic(int region)
        {
            return m_static[region] ?? (m_activation[region] > m_level);
        }

        /// <summary>
        /// The region under a point in video pixels, or -1 off the frame.
        /// </summary>
        private int regionAt(int x, int y)
        {
            if (x < 0 || x >= m_width || y < 0 || y >= m_height)
                return -1;
            return m_regions[y * m_width + x];
        }

        public void toggleStaticMask(int x, int y)
        {
            int r = regionAt(x, y);
            if (r >= 0)
                m_static[r] = !isStatic(r);
        }

        public void setStaticMask(int x, int y, bool isStatic)
        {
            int r = regionAt(x, y);
            if (r >= 0)
                m_static[r] = isStatic;
        }

        /// <summary>
        /// The activation levels rounded to multiples of 1/numIndents, each once, ascending.
        /// </summary>
        public List<double> indentLevels(int numIndents)
        {
            return m_activation.Select(a => Math.Round(a * numIndents)).Distinct().OrderBy(k => k)
                .Select(k => k / numIndents).ToList();
        }

        /// <summary>
        /// Composes frame tic: each pixel from its region's frame. The array is reused by the next
        /// call.
        /// </summary>
        public int[] frameImage(int tic)
        {
            int[] regionFrame = new int[m_start.Length];
            for (int r = 0; r < regionFrame.Length; r++)
            {
                int phase = ((tic - m_start[r]) % m_period[r] + m_period[r]) % m_period[r];
                regionFrame[r] = isStatic(r) ? m_start[r] : m_start[r] + phase;
            }

            for (int p = 0; p < m_pixels.Length; p++)
                m_pixels[p] = m_frames[regionFrame[m_regions[p]]][p];
            return m_pixels;
        }

        /// <summary>
        /// Frame tic with each pixel blended half-way toward green where its region loops, red where
        /// it stands still, and white in the region under (x, y).
        /// </summary>
        public int[] frameHighlightImage(int tic, int x, int y)
        {
            int under = regionAt(x, y);
            int[] tint = new int[m_start.Length];
            for (int r = 0; r < tint.Length; r++)
                tint[r] = (r == under) ? WHITE : (isStatic(r) ? RED : GREEN);

            frameImage(tic);
            for (int p = 0; p < m_pixels.Length; p++)
            {
                int c = m_pixels[p];
                int t = tint[m_regions[p]];
                // The mean of each colour byte, rounded down; alpha stays opaque.
                m_pixels[p] = (c & t) + (((c ^ t) & 0xFEFEFE) >> 1);
            }
            return m_pixels;
        }

        public void Dispose()
        {
            m_frames = null;
            m_pixels = null;
            m_loaded = false;
        }
    }
}
