using System.Drawing;
using Xunit;

namespace ScrollZoomWindow.Tests
{
    public class ShowFramesTests
    {
        static readonly Color Background = Color.FromArgb(22, 81, 156);

        [Fact]
        public void FrameIsShownFittedAndUpsideDown()
        {
            using (var host = new Host())
            {
                // 200x100 fits the 415x315 window at (415 - 15) / 200 = 2: 400x200 around (207, 157).
                host.Live(Host.Frame(200, 100, Color.Red, Color.Blue));

                Assert.True(host.Shows(30, 100, Color.Blue));
                Assert.True(host.Shows(30, 220, Color.Red));
                Assert.True(host.Shows(3, 157, Background));
                Assert.True(host.Shows(207, 40, Background));
            }
        }
    }
}
