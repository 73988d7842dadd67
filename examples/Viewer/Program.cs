/*
 * Loads the one image named on the command line, docks a ScrollZoomWindow in an 800x600 form and
 * starts it with a copy of that image as a live frame. Single keys then call the control's API.
 * The region event prints PixelRegion to the console. The overlay handler draws the file name near
 * the bottom left each time the overlay is redrawn. Main returns 1 for a wrong argument count or
 * an unreadable image, and 0 once the form has closed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Rendering;

namespace Viewer
{
    /// <summary>
    /// Plays the host program: shows one picture as a live frame and drives the control's API
    /// from the keyboard.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Viewer.exe <image file>");
                return 1;
            }

            Bitmap image;
            try
            {
                // Any exception from the Bitmap constructor, such as for a missing file or one
                // GDI+ cannot decode, is caught below and turned into exit code 1.
                image = new Bitmap(args[0]);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Viewer: {0} is not an image: {1}", args[0], e.Message);
                return 1;
            }

            var form = new Form { Text = "Viewer", ClientSize = new Size(800, 600), KeyPreview = true };
            var window = new ScrollZoomWindow.ScrollZoomWindow { Dock = DockStyle.Fill };
            form.Controls.Add(window);
            window.SnapSize = image.Size;
            window.RegionUpdate += (s, e) => Console.WriteLine(window.PixelRegion);

            string name = Path.GetFileName(args[0]);
            IFont font = null;
            window.OverlayUpdate += (s, e) =>
            {
                // The font is loaded on the first overlay update, through the renderer that event
                // supplies, because an IFont is only valid with the renderer that loaded it. It is
                // then kept in the captured variable for later updates.
                if (font == null)
                    font = e.Renderer.LoadFont("Arial", 10, FontStyle.Regular);
                // The whole drawing state is set on every call because the renderer keeps its
                // state between draws. For example, DrawTexture leaves Scaling and Rotation at the
                // values of its last call.
                e.Renderer.Origin = new PointF(0, 0);
                e.Renderer.Scaling = new SizeF(1, 1);
                e.Renderer.Rotation = 0;
                e.Renderer.Alpha = 1;
                e.Renderer.Color = Color.Yellow;
                // The y position is measured from the control's current height. With the window
                // filling the 600 px high client area, the text's top sits at 580.
                e.Renderer.DrawText(name, 5, window.Height - 20, font);
            };

            form.KeyDown += (s, e) =>
            {
                switch (e.KeyCode)
                {
                    // Each press adds 90 degrees and the value is not wrapped here.
                    // ControllerTests shows 360 giving the same data size and centre as 0.
                    case Keys.R: window.Angle += 90; break;
                    case Keys.H: window.HFlip = !window.HFlip; break;
                    case Keys.V: window.VFlip = !window.VFlip; break;
                    case Keys.W: window.End(); break;
                    case Keys.E: window.ShowError("Camera {0} is not connected", 1); break;
                    case Keys.L:
                        window.Start();
                        // The control gets a new copy each time, so the loaded image stays
                        // available for later L presses and for the sizes the P key reads.
                        window.UpdateImage(new Bitmap(image));
                        break;
                    case Keys.A: window.IsWaiting = !window.IsWaiting; break;
                    case Keys.C: window.ControlEnable = !window.ControlEnable; break;
                    case Keys.P:
                        int w = image.Width, h = image.Height;
                        // The four corners are fixed fractions of the image, placed anew on every
                        // press before the enable flag flips. For an 800x600 image they are (160,
                        // 150), (640, 120), (600, 480) and (200, 450).
                        window.PerspectiveRoi = new[] { new Point(w / 5, h / 4), new Point(w * 4 / 5, h / 5), new Point(w * 3 / 4, h * 4 / 5), new Point(w / 4, h * 3 / 4) };
                        window.PerspectiveRoiEnabled = !window.PerspectiveRoiEnabled;
                        break;
                    case Keys.F: form.ToggleFullscreen(); break;
                }
            };

            window.Start();
            window.UpdateImage(new Bitmap(image));
            Application.Run(form);
            return 0;
        }
    }
}
