/*
 * Tests ScrollZoomController on a bare Control without a form or renderer: the zoom limits, how
 * far panning may go, and how quarter turns change the data size and the centre.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace ScrollZoomWindow.Tests
{
    public class ControllerTests
    {
        static ScrollZoomController Controller(int width, int height, Size image)
        {
            var c = new ScrollZoomController(new Control { Size = new Size(width, height) });
            c.ImageSize = image;
            return c;
        }

        [Fact]
        public void ScaleFitsWithA15PxMarginAndIsCapped()
        {
            // The fitted scale is min((415 - 15) / 800, (315 - 15) / 600) = 0.5. That is the
            // lowest zoom the controller accepts, so 0.01 reads back as 0.5, while 100 is capped
            // at 50.
            var c = Controller(415, 315, new Size(800, 600));
            c.ZoomFactor = 0.01f;
            Assert.Equal(0.5f, c.ZoomFactor);
            c.ZoomFactor = 100;
            Assert.Equal(50f, c.ZoomFactor);
            c.ZoomFactor = 1;
            c.Zoom(new Point(207, 157), 100);
            Assert.Equal(25f, c.ZoomFactor);
        }

        [Fact]
        public void PanningKeepsTheImageWithin10PxOfTheEdges()
        {
            var c = Controller(415, 315, new Size(800, 600));
            c.ZoomFactor = 2;

            // At zoom 2 the image is 1600x1200, far larger than the view. A huge move is clamped
            // so that the image's near edge stops 10 px inside the control, and the opposite move
            // leaves its far edge at 415 - 10 and 315 - 10.
            c.Move(new Point(-5000, -5000));
            var r = c.CalcRenderRect();
            Assert.Equal(10f, r.Left, 3);
            Assert.Equal(10f, r.Top, 3);

            c.Move(new Point(5000, 5000));
            r = c.CalcRenderRect();
            Assert.Equal(405f, r.Right, 3);
            Assert.Equal(305f, r.Bottom, 3);
        }

        [Fact]
        public void QuarterTurnsSwapDataSizeAndTurnTheCentre()
        {
            var c = Controller(50, 50, new Size(200, 100));
            c.Center = new PointF(50, 20);

            // At 90 degrees the centre (x, y) of the 200x100 image becomes (100 - y, x), so (50,
            // 20) becomes (80, 50). At 360 both the size and the centre match 0 degrees again.
            c.Angle = 90;
            Assert.Equal(new Size(100, 200), c.DataSize);
            Assert.Equal(new PointF(80, 50), c.Center);

            c.Angle = 360;
            Assert.Equal(new Size(200, 100), c.DataSize);
            Assert.Equal(new PointF(50, 20), c.Center);
        }
    }
}
