using System.Drawing;
using System.Linq;
using Xunit;

namespace ScrollZoomWindow.Tests
{
    public class GadgetTests
    {
        /// <summary>Cells are 3 px wide, every 5 px.</summary>
        static int LitCells(MyProgressBar bar)
        {
            var r = new RecordingRenderer();
            bar.OnPaint(r);
            return r.Filled.Count(f => f.Width == 3);
        }

        [Fact]
        public void ProgressBarLightsCellsAboveMinimum()
        {
            var bar = new MyProgressBar { Size = new Size(100, 10) };
            MyGui.Gadgets.Remove(bar);
            bar.Maximum = 120;
            bar.Minimum = 20;

            bar.Value = 120;
            Assert.Equal(20, LitCells(bar));
            bar.Value = 70;
            Assert.Equal(10, LitCells(bar));
            bar.Value = 20;
            Assert.Equal(0, LitCells(bar));
        }
    }
}
