using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EngineNamespace
{
    /// <summary>
    /// The part of the engine that needs WPF: it copies what Engine.cs computed into the window's
    /// bitmap and the slider's ticks.
    /// </summary>
    public partial class Engine
    {
        public void getFrame(int tic, ref WriteableBitmap img)
        {
            writePixels(frameImage(tic), ref img);
        }

        public void getFrameHighlight(int tic, ref WriteableBitmap img, int x, int y)
        {
            writePixels(frameHighlightImage(tic, x, y), ref img);
        }

        public void sliderIndents(DoubleCollection dc, int numIndents)
        {
            foreach (double level in indentLevels(numIndents))
                dc.Add(level);
        }

        private void writePixels(int[] pixels, ref WriteableBitmap img)
        {
            // Bgr32 takes the decoded bgra bytes as they are.
            if (img == null)
                img = new WriteableBitmap(m_width, m_height, 96, 96, PixelFormats.Bgr32, null);
            img.WritePixels(new Int32Rect(0, 0, m_width, m_height), pixels, m_width * 4, 0);
        }
    }
}
