using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScrollZoomWindow.Tests
{
    /// <summary>
    /// Raises the control's own mouse handlers, as Windows Forms does for real input.
    /// </summary>
    class TestWindow : ScrollZoomWindow
    {
        public void Down(int x, int y) { OnMouseDown(Mouse(x, y)); }
        public void Drag(int x, int y) { OnMouseMove(Mouse(x, y)); }
        public void Up(int x, int y) { OnMouseUp(Mouse(x, y)); }
        public void DoubleClickAt(int x, int y) { OnMouseDoubleClick(Mouse(x, y)); }
        public void Wheel(int x, int y, int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, x, y, delta)); }

        static MouseEventArgs Mouse(int x, int y)
        {
            return new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
        }
    }

    /// <summary>
    /// A host form with the control docked to fill its 415x315 client area; an 800x600 frame
    /// then fits at a zoom of 0.5.
    /// </summary>
    class Host : IDisposable
    {
        public readonly Form Form;
        public readonly TestWindow Window;
        /// <summary>The gadgets the control registered in MyGui, in the order it made them.</summary>
        public readonly List<MyGadget> Gadgets;

        public Host()
        {
            int before = MyGui.Gadgets.Count;
            Form = new Form { ClientSize = new Size(415, 315), StartPosition = FormStartPosition.Manual, Location = new Point(40, 40) };
            Window = new TestWindow { Dock = DockStyle.Fill };
            Gadgets = MyGui.Gadgets.Skip(before).ToList();
            Form.Controls.Add(Window);
            Form.Show();
            Pump(300);
        }

        public static Bitmap Frame(int width, int height, Color top, Color bottom)
        {
            var bmp = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(top);
                using (var b = new SolidBrush(bottom))
                    g.FillRectangle(b, 0, height / 2, width, height - height / 2);
            }
            return bmp;
        }

        public MyLabel RegionLabel { get { return (MyLabel)Gadgets[0]; } }
        public MyLabel ZoomLabel { get { return (MyLabel)Gadgets[1]; } }
        public MyProgressBar Autofocus { get { return (MyProgressBar)Gadgets[2]; } }
        public LoadingInfo Loading { get { return (LoadingInfo)Gadgets[3]; } }
        public MyLabel ErrorLabel { get { return (MyLabel)Gadgets[4]; } }

        public void Live(Bitmap frame)
        {
            Window.Start();
            Window.UpdateImage(frame);
        }

        /// <summary>Goes live with a frame and waits until the render thread has taken it.</summary>
        public void Show(Bitmap frame)
        {
            var size = frame.Size;
            Live(frame);
            Assert.True(WaitFor(() => Window.DataSize == size));
            Pump(200);
        }

        public static void Pump(int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>Pumps messages until the condition holds, for 5 s at most.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > 5000)
                    return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>The colour on the screen at a point of the control.</summary>
        public Color Pixel(int x, int y)
        {
            using (var bmp = new Bitmap(1, 1))
            {
                using (var g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(Window.PointToScreen(new Point(x, y)), Point.Empty, new Size(1, 1));
                return bmp.GetPixel(0, 0);
            }
        }

        public static bool Near(Color a, Color b)
        {
            return Math.Abs(a.R - b.R) < 20 && Math.Abs(a.G - b.G) < 20 && Math.Abs(a.B - b.B) < 20;
        }

        /// <summary>Waits until the screen shows the colour at the point.</summary>
        public bool Shows(int x, int y, Color c)
        {
            return WaitFor(() => Near(Pixel(x, y), c));
        }

        public void Dispose()
        {
            Form.Dispose();
            MyGui.Gadgets.RemoveAll(g => Gadgets.Contains(g));
        }
    }
}
