/*
 * Tests gadgets without a window by painting them into a RecordingRenderer and reading back the
 * rectangles it recorded and the sizes the gadgets set. A new gadget joins the shared
 * MyGui.Gadgets list, so every test takes its gadgets back out of that list. This keeps later
 * tests, whose windows draw MyGui, from showing them.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace ScrollZoomWindow.Tests
{
    public class GadgetTests
    {
        /// <summary>Takes a gadget out of MyGui, so that no window of a later test draws it.</summary>
        static T Unregistered<T>(T gadget) where T : MyGadget
        {
            MyGui.Gadgets.Remove(gadget);
            return gadget;
        }

        /// <summary>Cells are 3 px wide, every 5 px.</summary>
        static int LitCells(MyProgressBar bar)
        {
            var r = new RecordingRenderer();
            bar.OnPaint(r);
            // Only fills exactly 3 px wide count, so other filled rectangles the bar paints do not
            // add to the count.
            return r.Filled.Count(f => f.Width == 3);
        }

        [Fact]
        public void ProgressBarLightsCellsAboveMinimum()
        {
            var bar = Unregistered(new MyProgressBar { Size = new Size(100, 10) });
            bar.Maximum = 120;
            bar.Minimum = 20;

            bar.Value = 120;
            // A 100 px bar holds 20 cells. With the range 20..120, the value 120 lights all 20
            // cells, the midpoint 70 lights 10, and the minimum 20 lights none.
            Assert.Equal(20, LitCells(bar));
            bar.Value = 70;
            Assert.Equal(10, LitCells(bar));
            bar.Value = 20;
            Assert.Equal(0, LitCells(bar));
        }

        [Fact]
        public void ProgressBarClampsValueAndLimits()
        {
            var bar = Unregistered(new MyProgressBar());
            // With the default range 0..100, a value is clamped into the range. Minimum cannot go
            // above Maximum (200 reads back 100), and a Maximum below Minimum is raised to it (5
            // becomes 10).
            bar.Value = 150;
            Assert.Equal(100, bar.Value);
            bar.Value = -5;
            Assert.Equal(0, bar.Value);

            bar.Minimum = 200;
            Assert.Equal(100, bar.Minimum);
            bar.Minimum = 10;
            bar.Maximum = 5;
            Assert.Equal(10, bar.Maximum);
        }

        /// <summary>Notes the origin it is drawn at.</summary>
        class Probe : MyGadget
        {
            public readonly List<PointF> DrawnAt = new List<PointF>();
            public Probe() : base("") { }
            public override void OnPaint(Rendering.IRenderer renderer) { DrawnAt.Add(renderer.Origin); }
        }

        [Fact]
        public void ChildGadgetIsDrawnOnlyUnderItsVisibleParent()
        {
            // These probes stay registered in MyGui so that MyGui.Render draws them. The child is
            // drawn at the parent's location plus its own, (100, 50) + (10, 5) = (110, 55).
            var parent = new Probe { Location = new Point(100, 50) };
            var child = new Probe { Location = new Point(10, 5) };
            parent.Controls.Add(child);
            try
            {
                MyGui.Reset(new RecordingRenderer());
                MyGui.Render();
                Assert.Equal(new[] { new PointF(110, 55) }, child.DrawnAt);

                parent.Visible = false;
                MyGui.Render();
                // Hiding the parent stops the child from being drawn as well, so its list still
                // holds only the first origin.
                Assert.Single(child.DrawnAt);
            }
            finally
            {
                // Done in finally, so a failed assertion still leaves no probe in MyGui for later
                // tests.
                MyGui.Gadgets.Remove(parent);
                MyGui.Gadgets.Remove(child);
            }
        }

        [Fact]
        public void LabelAutoSizesToItsLinesPlusPadding()
        {
            // The expected width reads as the longer line "cdef", 4 characters at 7 px each, plus
            // 10 px of padding.
            var label = Unregistered(new MyLabel("ab\ncdef"));
            label.OnPaint(new RecordingRenderer());
            // The first line advances by 1.2 times its height.
            Assert.Equal(new Size(4 * 7 + 10, 12 + 10 + 5), label.Size);

            // With AutoSize off, painting keeps the size that was set instead of measuring the
            // text.
            label.AutoSize = false;
            label.Size = new Size(200, 30);
            label.OnPaint(new RecordingRenderer());
            Assert.Equal(new Size(200, 30), label.Size);
        }
    }
}
