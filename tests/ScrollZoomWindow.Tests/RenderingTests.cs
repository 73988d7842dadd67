/*
 * Tests that SplittedImageFrame cuts a frame into 512 px tiles placed around its centre, using the
 * recording renderer. Also tests that RenderThread merges Update calls made during a render into a
 * single further render and renders nothing after Stop.
 */
using System.Drawing;
using System.Linq;
using System.Threading;
using Xunit;

namespace ScrollZoomWindow.Tests
{
    public class RenderingTests
    {
        [Fact]
        public void FrameIsCutInto512PxTilesAroundTheCentre()
        {
            var r = new RecordingRenderer();
            // A width of 1100 splits into 512 + 512 + 76 and a height of 600 into 512 + 88, giving
            // 3 × 2 = 6 textures, all created by the constructor.
            ImageFrame frame = new SplittedImageFrame(r, 1100, 600);
            Assert.Equal(6, r.Textures.Count);

            frame.Render(r, 10, 20, 0, 1, 1);
            // Before any content is uploaded, Render draws no tile.
            Assert.Empty(r.TexturePositions);

            using (var bmp = new Bitmap(1100, 600))
                frame.UpdateContent(bmp);
            Assert.Equal(new[] { new Size(512, 512), new Size(512, 512), new Size(76, 512), new Size(512, 88), new Size(512, 88), new Size(76, 88) },
                r.Textures.Select(t => t.Content));
            // Each handle is the centre (550, 300) minus the tile's top-left: 550 - 512 = 38, 550
            // - 1024 = -474 and 300 - 512 = -212.
            Assert.Equal(new[] { new PointF(550, 300), new PointF(38, 300), new PointF(-474, 300), new PointF(550, -212), new PointF(38, -212), new PointF(-474, -212) },
                r.Textures.Select(t => t.Handle));

            frame.Render(r, 10, 20, 0, 1, 1);
            // All six tiles are drawn at the same point, and their handles place them.
            Assert.Equal(Enumerable.Repeat(new PointF(10, 20), 6), r.TexturePositions);
        }

        [Fact]
        public void UpdatesBeforeTheWorkerWakesGiveOneRenderAndStopEndsIt()
        {
            var thread = new RenderThread();
            int renders = 0;
            var rendering = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            thread.OnRender += (s, e) =>
            {
                Interlocked.Increment(ref renders);
                rendering.Set();
                release.Wait();
            };
            thread.Start();

            thread.Update();
            Assert.True(rendering.Wait(5000));
            rendering.Reset();
            // These three updates arrive while the first render is blocked on release, and they
            // must produce one more render, not three.
            thread.Update();
            thread.Update();
            thread.Update();
            release.Set();
            Assert.True(rendering.Wait(5000));
            // The sleep gives any extra render time to happen before counting.
            Thread.Sleep(200);
            Assert.Equal(2, renders);

            thread.Stop();
            Assert.False(thread.IsRunning);
            // An Update after Stop must not start a render.
            thread.Update();
            Thread.Sleep(200);
            Assert.Equal(2, renders);
        }
    }
}
