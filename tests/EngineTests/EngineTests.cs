/*
 * Builds one small lossless clip with ffmpeg and checks the engine against it. Each test loads its
 * own copy of the clip, with or without a loop file, and compares the composed frames with frames
 * rebuilt from the same pixel formula. Clip writes raw bgra frames and encodes them. Its pixel
 * function lets frame() predict which source frame each region should show. xUnit shares one Clip
 * across the test class, so each test copies the video under its own name. blend recomputes the
 * highlight byte by byte, which checks the engine's bitwise mean by another route.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using EngineNamespace;
using Xunit;

namespace EngineTests
{
    /// <summary>
    /// A lossless 4x2 clip of 6 frames at 10 fps, made with ffmpeg from pixels chosen here.
    /// </summary>
    public class Clip : IDisposable
    {
        public const int WIDTH = 4;
        public const int HEIGHT = 2;
        public const int FRAMES = 6;

        /// <summary>
        /// Removed with everything in it when xUnit disposes the fixture.
        /// </summary>
        public readonly string m_folder = Directory.CreateTempSubdirectory("videoloop").FullName;

        public Clip()
        {
            // Frames are laid end to end, four bytes a pixel, in the same order the engine decodes
            // them back.
            byte[] raw = new byte[FRAMES * WIDTH * HEIGHT * 4];
            for (int f = 0; f < FRAMES; f++)
                for (int p = 0; p < WIDTH * HEIGHT; p++)
                    BitConverter.GetBytes(pixel(f, p)).CopyTo(raw, (f * WIDTH * HEIGHT + p) * 4);
            File.WriteAllBytes(Path.Combine(m_folder, "frames.raw"), raw);

            // ffv1 keeps bgra without loss, so decoded pixels equal pixel(f, p) exactly and the
            // tests can compare with Assert.Equal.
            ProcessStartInfo ffmpeg = new ProcessStartInfo("ffmpeg",
                "-v error -f rawvideo -pix_fmt bgra -s 4x2 -r 10 -i frames.raw -c:v ffv1 -pix_fmt bgra clip.mkv");
            ffmpeg.WorkingDirectory = m_folder;
            using (Process p = Process.Start(ffmpeg))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>The bgra pixel p of frame f, as the engine holds it.</summary>
        public static int pixel(int f, int p)
        {
            // Shifts bind tighter than |, so blue holds the frame (f*16) and green the pixel index
            // (p*16), both at most 112 here. Red is 0x40 and alpha is opaque, so every pixel of
            // every frame differs.
            return unchecked((int)0xFF400000) | (p * 16) << 8 | f * 16;
        }

        /// <summary>A copy of the clip named name.mkv, with name.loop beside it unless loop is null.</summary>
        public string copy(string name, string loop)
        {
            string video = Path.Combine(m_folder, name + ".mkv");
            // File.Copy throws if the target exists, so each test and each theory case needs its
            // own name.
            File.Copy(Path.Combine(m_folder, "clip.mkv"), video);
            if (loop != null)
                File.WriteAllText(Path.Combine(m_folder, name + ".loop"), loop);
            return video;
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }
    }

    /// <summary>
    /// The Clip is built once and shared by every test in this class.
    /// </summary>
    public class EngineTests : IClassFixture<Clip>
    {
        // Regions, row by row: 0 0 1 1 / 2 2 1 0. Region 0 loops frames 0-5 from level 0.8,
        // region 1 frames 2-4 from level 0.21, region 2 frames 1-2 from level 0.19.
        const string LOOP = "4 2 3\n0 6 0.8\n2 3 0.21\n1 2 0.19\n0 0 1 1\n2 2 1 0\n";
        /// <summary>
        /// Must match the pixel lines of LOOP; frame() and the highlight tests index it by pixel.
        /// </summary>
        static readonly int[] REGIONS = { 0, 0, 1, 1, 2, 2, 1, 0 };

        Clip m_clip;

        public EngineTests(Clip clip)
        {
            m_clip = clip;
        }

        Engine load(string name, string loop)
        {
            Engine engine = new Engine(msg => { }, prog => { });
            // The clip is encoded at 10 fps, so any other value, including -1 for a failed load,
            // fails here.
            Assert.Equal(10.0, engine.loadVideo(m_clip.copy(name, loop)));
            return engine;
        }

        /// <summary>The pixels of a frame whose regions 0, 1 and 2 show the frames given.</summary>
        static int[] frame(params int[] regionFrames)
        {
            // Example: frame(4, 2, 1) gives pixel 2, which is in region 1, the value Clip.pixel(2,
            // 2).
            return REGIONS.Select((r, p) => Clip.pixel(regionFrames[r], p)).ToArray();
        }

        /// <summary>Each colour byte half-way from c toward t, alpha opaque.</summary>
        static int blend(int c, int t)
        {
            int result = unchecked((int)0xFF000000);
            for (int shift = 0; shift < 24; shift += 8)
                result |= ((((c >> shift) & 0xFF) + ((t >> shift) & 0xFF)) / 2) << shift;
            return result;
        }

        [Fact]
        public void PlainVideoPlaysEveryFrameInTurn()
        {
            List<double> progress = new List<double>();
            Engine engine = new Engine(msg => { }, prog => progress.Add(prog));

            Assert.Equal(10.0, engine.loadVideo(m_clip.copy("plain", null)));
            Assert.True(engine.isLoaded());
            Assert.True(engine.videoOnly());
            Assert.Equal(Clip.WIDTH, engine.width());
            Assert.Equal(Clip.HEIGHT, engine.height());
            Assert.Equal(100.0, progress.Last());
            Assert.Equal(frame(0, 0, 0), engine.frameImage(0));
            // Tic 7 with period 6 gives phase 1.
            Assert.Equal(frame(1, 1, 1), engine.frameImage(Clip.FRAMES + 1));
        }

        [Fact]
        public void EachRegionLoopsOnItsOwn()
        {
            Engine engine = load("loops", LOOP);

            Assert.False(engine.videoOnly());
            // Before a region's start its loop counts back from the end.
            Assert.Equal(frame(0, 3, 2), engine.frameImage(0));
            // At tic 7, region 0 shows 7 mod 6 = 1, region 1 shows 2 + (5 mod 3) = 4, and region 2
            // shows 1 + (6 mod 2) = 1.
            Assert.Equal(frame(1, 4, 1), engine.frameImage(7));
        }

        [Fact]
        public void FileThatIsNotAVideoFailsToLoad()
        {
            string path = Path.Combine(m_clip.m_folder, "text.mkv");
            File.WriteAllText(path, "not a video");
            Engine engine = new Engine(msg => { }, prog => { });

            Assert.Equal(-1, engine.loadVideo(path));
            Assert.False(engine.isLoaded());
        }

        [Theory]
        [InlineData("size", "4 3 1\n0 6 0.5\n0 0 0 0\n0 0 0 0\n0 0 0 0\n")]
        [InlineData("short", "4 2 1\n0 6 0.5\n0 0 0 0\n0 0 0\n")]
        [InlineData("region", "4 2 1\n0 6 0.5\n0 0 0 0\n0 0 0 1\n")]
        [InlineData("period", "4 2 1\n0 0 0.5\n0 0 0 0\n0 0 0 0\n")]
        [InlineData("past", "4 2 1\n3 4 0.5\n0 0 0 0\n0 0 0 0\n")]
        public void LoopFileThatDoesNotFitFailsToLoad(string name, string loop)
        {
            Engine engine = new Engine(msg => { }, prog => { });

            // Cases: height 3, one pixel entry too few (the parse runs past the end and the
            // exception becomes -1), region 1 of 1, period 0, and start 3 plus period 4 past 6
            // frames.
            Assert.Equal(-1, engine.loadVideo(m_clip.copy(name, loop)));
            Assert.False(engine.isLoaded());
        }

        [Fact]
        public void LevelStillsRegionsActivatedAboveIt()
        {
            Engine engine = load("level", LOOP);

            engine.setDynamism(0.5f);

            // Region 0 (0.8 > 0.5) stays on frame 0, region 1 shows 2 + 2 = 4, and region 2 shows
            // 1 + 1 = 2.
            Assert.Equal(frame(0, 4, 2), engine.frameImage(4));
        }

        [Fact]
        public void IndentsAreRoundedLevelsOnceInOrder()
        {
            Engine engine = load("indents", LOOP);

            // At 20 steps, 0.21 and 0.19 both round to 4, and 0.8 rounds to 16, giving 4/20 and
            // 16/20.
            Assert.Equal(new List<double> { 0.2, 0.8 }, engine.indentLevels(20));
        }

        [Fact]
        public void ClickTogglesTheRegionUnderIt()
        {
            Engine engine = load("click", LOOP);

            engine.toggleStaticMask(2, 0);
            // (2, 0) lies in region 1, which loops at level 1, so the click stills it on its start
            // frame 2.
            Assert.Equal(frame(4, 2, 2), engine.frameImage(4));

            // x = WIDTH is off the frame, so no region changes.
            engine.toggleStaticMask(Clip.WIDTH, 0);
            Assert.Equal(frame(4, 2, 2), engine.frameImage(4));

            engine.toggleStaticMask(2, 0);
            Assert.Equal(frame(4, 4, 2), engine.frameImage(4));
        }

        [Fact]
        public void BrushesWinOverTheLevel()
        {
            Engine engine = load("brush", LOOP);

            engine.setDynamism(0.5f);
            engine.setStaticMask(0, 0, false);
            engine.setStaticMask(1, 1, true);
            engine.setDynamism(0.0f);

            // Level 0 would still every region, but region 0 keeps its brush and loops, region 2
            // stays still on frame 1, and region 1 follows the level to frame 2.
            Assert.Equal(frame(4, 2, 1), engine.frameImage(4));
        }

        [Fact]
        public void HighlightSinglesOutTheRegionUnderThePoint()
        {
            const int RED = 0xFF0000, GREEN = 0x00FF00, WHITE = 0xFFFFFF;
            Engine engine = load("highlight", LOOP);
            // (0, 1) is pixel 4, in region 2.
            engine.setStaticMask(0, 1, true);
            int[] plain = frame(4, 4, 1);

            Assert.Equal(plain.Select((c, p) => blend(c, new[] { GREEN, WHITE, RED }[REGIONS[p]])),
                engine.frameHighlightImage(4, 2, 0));
            // With the point off the frame, no region is white and region 1 shows green because it
            // loops.
            Assert.Equal(plain.Select((c, p) => blend(c, new[] { GREEN, GREEN, RED }[REGIONS[p]])),
                engine.frameHighlightImage(4, -1, -1));
        }
    }
}
