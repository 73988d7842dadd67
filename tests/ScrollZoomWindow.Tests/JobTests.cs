/*
 * Drives the control through its public API and TestWindow's mouse helpers, then checks what
 * reached the screen. Host.Shows reads pixels with a screen capture and retries for up to 5 s, so
 * the host form has to stay visible and uncovered while the tests run. Each test builds and
 * disposes its own Host, which closes the form and removes the control's gadgets from MyGui.
 * Gadget state is read through Host's accessors, which depend on the order in which the control
 * registers its gadgets.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace ScrollZoomWindow.Tests
{
    /// <summary>
    /// One test a job of JOBS.md, through the control on a host form. The 415x315 window fits an
    /// 800x600 frame at a zoom of 0.5, drawn at 7.5..407.5 by 7.5..307.5.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The colour these tests expect wherever the control shows no frame. Gray frames make the
        /// image area easy to tell apart from it.
        /// </summary>
        static readonly Color Background = Color.FromArgb(22, 81, 156);
        static readonly Color Gray = Color.FromArgb(200, 200, 200);

        [Fact]
        public void FrameIsShownFittedAndUpsideDown()
        {
            using (var host = new Host())
            {
                // 200x100 fits the 415x315 window at (415 - 15) / 200 = 2: 400x200 around (207, 157).
                host.Live(Host.Frame(200, 100, Color.Red, Color.Blue));

                // The 400x200 image spans x 7..407 and y 57..257. Blue, the frame's bottom half,
                // shows in the upper half of that area, which proves the frame is drawn upside
                // down. Points left of x 7 or above y 57 show the background.
                Assert.True(host.Shows(30, 100, Color.Blue));
                Assert.True(host.Shows(30, 220, Color.Red));
                Assert.True(host.Shows(3, 157, Background));
                Assert.True(host.Shows(207, 40, Background));
                Assert.Equal(2f, host.Window.ZoomFactor);

                // A frame of another size rebuilds the tiles and refits: 100x200 at 1.5.
                host.Window.UpdateImage(Host.Frame(100, 200, Color.Red, Color.Blue));
                // The 100x200 frame fits at min(400 / 100, 300 / 200) = 1.5, giving 150x300 at x
                // 132..282 and y 7..307. So x 30 is background, and the upper half at (180, 100)
                // is blue.
                Assert.True(Host.WaitFor(() => host.Window.ZoomFactor == 1.5f));
                Assert.True(host.Shows(30, 100, Background));
                Assert.True(host.Shows(180, 100, Color.Blue));
            }
        }

        [Fact]
        public void WheelZoomsAndTheLabelShowsThePercentage()
        {
            using (var host = new Host())
            {
                host.Show(Host.Frame(800, 600, Gray, Gray));
                Assert.Equal(0.5f, host.Window.ZoomFactor);

                host.Window.Wheel(100, 100, 120);
                Assert.Equal(0.6f, host.Window.ZoomFactor, 5);
                // The zoom label shows the new percentage after a wheel step and then hides again
                // by itself.
                Assert.True(Host.WaitFor(() => host.ZoomLabel.Visible && host.ZoomLabel.Text == "60%"));
                Assert.True(Host.WaitFor(() => !host.ZoomLabel.Visible));

                host.Window.Wheel(100, 100, -120);
                Assert.Equal(0.5f, host.Window.ZoomFactor, 5);

                // 100 is capped at 50, and 0 falls back to the fitted 0.5, the lowest zoom
                // allowed.
                host.Window.ZoomFactor = 100;
                Assert.Equal(50f, host.Window.ZoomFactor);
                host.Window.ZoomFactor = 0;
                Assert.Equal(0.5f, host.Window.ZoomFactor);

                // The wheel point is the control's own, wherever the control sits on the form.
                host.Window.ZoomFactor = 2;
                host.Window.Wheel(100, 100, 120);
                var zoomedAt100 = host.Window.Origin;
                // The control is moved inside the form, and the zoom is taken back to the fitted
                // minimum and then to 2. The test expects the same wheel point to give the same
                // Origin as before, so the point must be taken in the control's own coordinates.
                host.Window.Dock = DockStyle.None;
                host.Window.Bounds = new Rectangle(30, 20, 415, 315);
                host.Window.ZoomFactor = 0;
                host.Window.ZoomFactor = 2;
                host.Window.Wheel(100, 100, 120);
                Assert.Equal(zoomedAt100, host.Window.Origin);
            }
        }

        [Fact]
        public void DraggingTheZoomedImagePansIt()
        {
            using (var host = new Host())
            {
                host.Show(Host.Frame(800, 600, Gray, Gray));
                host.Window.ZoomFactor = 2;
                var before = host.Window.Origin;

                host.Window.Down(100, 100);
                host.Window.Drag(60, 70);
                host.Window.Up(60, 70);

                // A drag of (-40, -30) control pixels moves Origin by exactly that amount, even at
                // zoom 2.
                Assert.Equal(before.X - 40, host.Window.Origin.X, 3);
                Assert.Equal(before.Y - 30, host.Window.Origin.Y, 3);
            }
        }

        [Fact]
        public void DraggingAHandleSelectsARegion()
        {
            using (var host = new Host())
            {
                host.Show(Host.Frame(800, 600, Gray, Gray));
                host.Window.SnapSize = new Size(800, 600);
                RectangleF? reported = null;
                host.Window.RegionUpdate += (s, e) => reported = e.Rectangle;

                // The bottom-right handle of the whole-image region, to the window's centre.
                host.Window.Down(407, 307);
                // The fitted image ends at 407.5 by 307.5, so the press lands on the bottom-right
                // handle of the region that covers the whole image.
                host.Window.Drag(205, 155);

                // reported starts as null, so this also proves that RegionUpdate was raised during
                // the drag, carrying CropRectangle.
                Assert.Equal(host.Window.CropRectangle, reported);
                Assert.Equal(new Rectangle(0, 0, 399, 299), host.Window.PixelRegion);
                Assert.True(Host.WaitFor(() => host.RegionLabel.Visible && host.RegionLabel.Text == "x:0 y:0 width:399 height:299"));
                // Inside the region the gray frame shows unchanged, outside it the test expects a
                // dimmed gray, and it expects a third shade at (207, 156), by the dragged corner.
                Assert.True(host.Shows(100, 100, Gray));
                Assert.True(host.Shows(300, 100, Color.FromArgb(100, 100, 100)));
                Assert.True(host.Shows(207, 156, Color.FromArgb(150, 150, 150)));

                host.Window.Up(205, 155);
                // Releasing the mouse hides the region label again.
                Assert.True(Host.WaitFor(() => !host.RegionLabel.Visible));
            }
        }

        [Fact]
        public void QuarterTurnAndFlipTurnAndMirrorTheImage()
        {
            using (var host = new Host())
            {
                host.Show(Host.Frame(800, 600, Color.Red, Color.Blue));

                // At 90 degrees the frame's top half is on the left: 300 px wide at 57.5..357.5.
                host.Window.Angle = 90;
                // After the quarter turn DataSize reports the turned 600x800 size.
                Assert.Equal(new Size(600, 800), host.Window.DataSize);
                Assert.True(host.Shows(120, 100, Color.Red));
                Assert.True(host.Shows(300, 100, Color.Blue));

                host.Window.VFlip = true;
                // VFlip swaps the red and blue halves, which after the turn lie left and right.
                Assert.True(host.Shows(120, 100, Color.Blue));
                Assert.True(host.Shows(300, 100, Color.Red));
            }
        }

        [Fact]
        public void PerspectiveOutlineFollowsTheImage()
        {
            using (var host = new Host())
            {
                var dark = Color.FromArgb(50, 50, 50);
                host.Show(Host.Frame(800, 600, dark, dark));
                // The four points are image coordinates of the 800x600 frame, not control
                // coordinates.
                host.Window.PerspectiveRoi = new[] { new Point(100, 100), new Point(700, 100), new Point(700, 500), new Point(100, 500) };
                host.Window.PerspectiveRoiEnabled = true;

                // Upside down: (100, 100) lands on (57, 257), and the edge to (700, 100) passes (207, 257).
                Assert.True(host.Shows(57, 257, Color.Red));
                // The test expects red at the first point and lime along the edge to the second.
                // The dark frame still shows at the centre (207, 157), so the outline is not
                // filled.
                Assert.True(host.Shows(207, 257, Color.Lime));
                Assert.True(host.Shows(207, 157, dark));

                host.Window.HFlip = true;
                // HFlip mirrors the outline about the image centre x 207.5, so the first point
                // moves from 57 to 357.
                Assert.True(host.Shows(357, 257, Color.Red));
            }
        }

        [Fact]
        public void WaitErrorAndLiveScreens()
        {
            using (var host = new Host())
            {
                host.Show(Host.Frame(800, 600, Gray, Gray));

                // The spinner's 12 dots lie 50 px around the centre, one of them below it.
                host.Window.End();
                // After End no frame is shown. The check at (207, 207), 50 px below the centre,
                // waits for the spinner dot described above.
                Assert.True(host.Shows(30, 100, Background));
                Assert.True(Host.WaitFor(() => !Host.Near(host.Pixel(207, 207), Background)));

                host.Window.ShowError("Camera {0} lost", 3);
                // The format arguments are applied as with string.Format, and the error screen
                // replaces the spinner.
                Assert.True(Host.WaitFor(() => !host.Loading.Visible && host.ErrorLabel.Visible));
                Assert.Equal("Camera 3 lost", host.ErrorLabel.Text);

                host.Live(Host.Frame(800, 600, Gray, Gray));
                // Going live again shows the frame and hides the error label.
                Assert.True(host.Shows(30, 100, Gray));
                Assert.False(host.ErrorLabel.Visible);
            }
        }

        [Fact]
        public void AutofocusBarFillsAboveTheCentre()
        {
            using (var host = new Host())
            {
                host.Show(Host.Frame(800, 600, Gray, Gray));

                host.Window.IsWaiting = true;
                // The bar's value climbs while the control is waiting. The test waits for at least
                // 10 before checking its place above and left of the centre (207, 157) and a lit
                // cell at (135, 94).
                Assert.True(Host.WaitFor(() => host.Autofocus.Value >= 10));
                Assert.Equal(new Point(132, 82), host.Autofocus.Location);
                Assert.True(host.Shows(135, 94, Color.White));

                host.Window.IsWaiting = false;
                // Ending the wait removes the bar, so the frame's gray shows there again.
                Assert.True(host.Shows(135, 94, Gray));
            }
        }

        [Fact]
        public void HostDrawsOnTheOverlay()
        {
            using (var host = new Host())
            {
                // The handler is added before the first frame arrives, so every overlay pass runs
                // it. It sets the whole renderer state itself because that state carries over from
                // earlier draws.
                host.Window.OverlayUpdate += (s, e) =>
                {
                    e.Renderer.Origin = PointF.Empty;
                    e.Renderer.Scaling = new SizeF(1, 1);
                    e.Renderer.Rotation = 0;
                    e.Renderer.Alpha = 1;
                    e.Renderer.Color = Color.Lime;
                    e.Renderer.DrawFilledRectangle(300, 200, 20, 20);
                };
                host.Show(Host.Frame(800, 600, Gray, Gray));

                // The filled square covers 300..320 by 200..220, and (310, 210) is its middle.
                Assert.True(host.Shows(310, 210, Color.Lime));
            }
        }

        [Fact]
        public void NewGadgetIsDrawnAndFades()
        {
            using (var host = new Host())
            {
                host.Show(Host.Frame(800, 600, Gray, Gray));
                var label = new MyLabel("hi") { AutoSize = false, Size = new Size(40, 30), Location = new Point(300, 200), BackColor = Color.Magenta };
                // Creating the label registers it in MyGui, where the control draws it. Adding it
                // to host.Gadgets makes Host.Dispose remove it from MyGui again.
                host.Gadgets.Add(label);
                // (335, 225) lies inside the label's 300..340 by 200..230 area.
                Assert.True(host.Shows(335, 225, Color.Magenta));

                label.FadeDelay = 0;
                label.FadeOutTime = 100;
                // With no delay and a 100 ms fade, the label soon ends up invisible.
                label.FadeOut();
                Assert.True(Host.WaitFor(() => !label.Visible));
                Assert.True(host.Shows(335, 225, Gray));

                label.FadeInTime = 100;
                label.FadeIn();
                // FadeIn makes the label visible again and raises its Alpha until it reaches 1.
                Assert.True(Host.WaitFor(() => label.Alpha == 1));
                Assert.True(host.Shows(335, 225, Color.Magenta));
            }
        }
    }
}
