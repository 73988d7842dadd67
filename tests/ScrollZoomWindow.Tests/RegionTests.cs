/*
 * Tests the crop region of ScrollZoomWindow through simulated presses, drags and double clicks on
 * a Host window. CropRectangle is held as fractions of the frame, so a drag in window pixels
 * changes it by the pixel distance divided by the frame's shown size. Handle converts a fractional
 * point of the region into a window pixel for the tests to press. The tests cover all nine
 * handles, edges dragged past each other, starting a new region with ControlEnable, PixelRegion
 * under rotation, and extending the region by double click.
 */
using System;
using System.Drawing;
using Xunit;

namespace ScrollZoomWindow.Tests
{
    public class RegionTests
    {
        /// <summary>A host showing an 800x600 frame at 0.5, with SnapSize 800x600.</summary>
        static Host RegionHost()
        {
            var host = new Host();
            host.Show(Host.Frame(800, 600, Color.Gray, Color.Gray));
            host.Window.SnapSize = new Size(800, 600);
            return host;
        }

        /// <summary>Where a handle of the region is in the window.</summary>
        static Point Handle(ScrollZoomWindow w, float fx, float fy)
        {
            // Converts the fractional region to frame pixels, then shifts it by Origin to get
            // window coordinates. An fx or fy of 0, 0.5 or 1 picks the near edge, the middle or
            // the far edge.
            var r = w.RectRelativeToAbsolute(w.CropRectangle);
            r.Offset(w.Origin);
            // The point is rounded to whole pixels, so a press can land up to half a pixel from
            // the exact handle. The assertions allow for this with tolerances.
            return new Point((int)Math.Round(r.Left + fx * r.Width), (int)Math.Round(r.Top + fy * r.Height));
        }

        static void Near(float expected, float actual)
        {
            // Compares to three decimal places.
            Assert.Equal(expected, actual, 3);
        }

        /// <summary>
        /// Along one axis, a handle at 0 moves the near edge by delta, at 1 the far edge, at 0.5
        /// neither.
        /// </summary>
        static void Edges(float f, float delta, float near0, float far0, float near, float far)
        {
            // The 0.01 tolerance absorbs the rounding of the pressed point.
            Assert.Equal(near0 + (f == 0 ? delta : 0), near, 0.01);
            Assert.Equal(far0 + (f == 1 ? delta : 0), far, 0.01);
        }

        [Fact]
        public void EachHandleKeepsTheOppositeEdges()
        {
            using (var host = RegionHost())
            {
                var w = host.Window;
                // 20 by 16 px at a zoom of 0.5 on 800x600.
                float dx = 0.05f, dy = 16f / 300;
                foreach (float fx in new[] { 0f, 0.5f, 1f })
                    foreach (float fy in new[] { 0f, 0.5f, 1f })
                    {
                        // The region is reset before each of the nine drags so every handle starts
                        // from the same rectangle.
                        var before = new RectangleF(0.25f, 0.25f, 0.5f, 0.5f);
                        w.CropRectangle = before;
                        var p = Handle(w, fx, fy);
                        w.Down(p.X, p.Y);
                        w.Drag(p.X + 20, p.Y + 16);
                        w.Up(p.X + 20, p.Y + 16);
                        var after = w.CropRectangle;

                        if (fx == 0.5f && fy == 0.5f)
                        {
                            // The middle handle moves the region and keeps its size.
                            Assert.Equal(before.X + dx, after.X, 0.01);
                            Assert.Equal(before.Y + dy, after.Y, 0.01);
                            Near(before.Width, after.Width);
                            Near(before.Height, after.Height);
                        }
                        else
                        {
                            // A corner handle moves one edge on each axis. An edge-middle handle
                            // has 0.5 on the other axis, so it moves only one edge.
                            Edges(fx, dx, before.Left, before.Right, after.Left, after.Right);
                            Edges(fy, dy, before.Top, before.Bottom, after.Top, after.Bottom);
                        }
                    }
            }
        }

        [Fact]
        public void DraggingAnEdgePastTheOtherNormalizes()
        {
            using (var host = RegionHost())
            {
                var w = host.Window;
                w.CropRectangle = new RectangleF(0.25f, 0.25f, 0.5f, 0.5f);
                // Dragging the left-middle handle 250 px at zoom 0.5 moves it 250 / 400 = 0.625,
                // from 0.25 to 0.875. That is past the right edge at 0.75.
                var left = Handle(w, 0, 0.5f);
                w.Down(left.X, left.Y);
                w.Drag(left.X + 250, left.Y);

                // After normalizing, the old right edge becomes the left edge and the width is
                // about 0.875 - 0.75 = 0.125.
                Near(0.75f, w.CropRectangle.Left);
                Assert.True(w.CropRectangle.Width > 0.1f);
            }
        }

        [Fact]
        public void WithControlEnableAPressStartsANewRegionRoundedToSnapPixels()
        {
            using (var host = new Host())
            {
                // 1024x768 at 0.5 is 512x384, so a window x maps to (x + 50.5) / 512 of the width.
                host.Show(Host.Frame(1024, 768, Color.Gray, Color.Gray));
                host.Window.ZoomFactor = 0.5f;
                // This SnapSize differs from the frame size, so the rounding happens in snap
                // pixels, not frame pixels.
                host.Window.SnapSize = new Size(512, 576);
                host.Window.CropRectangle = new RectangleF(0.5f, 0.5f, 0.1f, 0.1f);
                host.Window.ControlEnable = true;

                // A 100 px drag is 100 / 512 of the width, which is 100 snap pixels. Vertically it
                // is 100 / 384 of the height, which is 150 of 576 snap pixels.
                host.Window.Down(55, 100);
                host.Window.Drag(155, 200);

                var r = host.Window.CropRectangle;
                // x 105.5 stays at 105 (half rounds down); y 204.75 goes up to 205.
                Assert.Equal(105f, r.X * 512);
                Near(205f, r.Y * 576);
                Near(100f, r.Width * 512);
                Near(150f, r.Height * 576);
            }
        }

        [Fact]
        public void PixelRegionFollowsTheAngle()
        {
            using (var host = new Host())
            {
                var w = host.Window;
                w.SnapSize = new Size(640, 480);
                w.CropRectangle = new RectangleF(0.25f, 0.5f, 0.5f, 0.25f);
                // 0.25 × 640 = 160, 0.5 × 480 = 240, 0.5 × 640 = 320 and 0.25 × 480 = 120.
                Assert.Equal(new Rectangle(160, 240, 320, 120), w.PixelRegion);

                w.Angle = 90;
                // At 90 degrees the fractions are applied to the swapped size 480x640: 0.25 × 480
                // = 120, 0.5 × 640 = 320, 0.5 × 480 = 240 and 0.25 × 640 = 160.
                Assert.Equal(new Rectangle(120, 320, 240, 160), w.PixelRegion);

                w.CropRectangle = new RectangleF(0.5f, 0.5f, 0, 0);
                // A zero-size region still comes out as at least one pixel each way.
                Assert.Equal(new Size(1, 1), w.PixelRegion.Size);
            }
        }

        [Fact]
        public void DoubleClickOnAHandleExtendsTheRegionToTheEdges()
        {
            using (var host = RegionHost())
            {
                var w = host.Window;
                int updates = 0;
                w.RegionUpdate += (s, e) => updates++;

                w.CropRectangle = new RectangleF(0.2f, 0.3f, 0.5f, 0.4f);
                var corner = Handle(w, 0, 0);
                // A press comes before the double click at the same point, as it does with a real
                // mouse.
                w.Down(corner.X, corner.Y);
                w.DoubleClickAt(corner.X, corner.Y);
                var r = w.CropRectangle;
                // The top-left handle moves the left and top edges to 0 and keeps the far edges at
                // 0.2 + 0.5 and 0.3 + 0.4. The width and height are rounded because 0.7 is not
                // exact in float.
                Assert.Equal(new[] { 0f, 0f, 0.7f, 0.7f }, new[] { r.X, r.Y, (float)Math.Round(r.Width, 4), (float)Math.Round(r.Height, 4) });

                var middle = Handle(w, 0.5f, 0.5f);
                w.Down(middle.X, middle.Y);
                // The middle handle extends all four edges, giving the full frame.
                w.DoubleClickAt(middle.X, middle.Y);
                Assert.Equal(new RectangleF(0, 0, 1, 1), w.CropRectangle);
                // Two events in all, across the CropRectangle assignment, both presses and both
                // double clicks.
                Assert.Equal(2, updates);
            }
        }
    }
}
