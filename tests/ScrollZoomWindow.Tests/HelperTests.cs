/*
 * Tests the extension methods on Form and on the System.Drawing geometry types: fullscreen
 * toggling, four-sided inflate and deflate, normalizing negative sizes, and rounding.
 */
using System.Drawing;
using System.Windows.Forms;
using Rendering;
using Xunit;

namespace ScrollZoomWindow.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ToggleFullscreenSwitchesAMaximizedFormWithBorderIntoFullscreen()
        {
            // The form starts maximized with the default Sizable border. Toggling twice brings
            // back a Normal window with that border, not the maximized state.
            using (var form = new Form { WindowState = FormWindowState.Maximized })
            {
                Assert.False(form.IsFullscreen());
                form.ToggleFullscreen();
                Assert.True(form.IsFullscreen());
                form.ToggleFullscreen();
                Assert.Equal(FormWindowState.Normal, form.WindowState);
                Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
            }
        }

        [Fact]
        public void GeometryHelpers()
        {
            var rc = new Rectangle(0, 0, 10, 10);
            // The four arguments grow the left, top, right and bottom sides in that order. So (0,
            // 0, 10, 10) becomes x -2, y -1, width 10 + 2 + 3 = 15 and height 10 + 1 + 5 = 16, and
            // Deflate with the same arguments undoes it.
            Assert.Equal(new Rectangle(-2, -1, 15, 16), rc.Inflate(2, 1, 3, 5));
            Assert.Equal(rc, rc.Inflate(2, 1, 3, 5).Deflate(2, 1, 3, 5));
            // A negative width or height is turned positive by moving the origin to the other
            // corner: x 10 with width -4 becomes x 6 with width 4.
            Assert.Equal(new RectangleF(6, 0, 4, 5), new RectangleF(10, 0, -4, 5).Normalize());
            Assert.Equal(new RectangleF(6, 2, 4, 3), new RectangleF(10, 5, -4, -3).Normalize());
            // Halves round to the even integer, so 2.5 gives 2 and 3.5 gives 4, and a rectangle
            // rounds each of its four values this way.
            Assert.Equal(new Point(2, 4), new PointF(2.5f, 3.5f).Round());
            Assert.Equal(new Rectangle(2, 4, 2, 4), new RectangleF(2.5f, 3.5f, 2.5f, 3.5f).Round());
        }
    }
}
