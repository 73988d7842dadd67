/*
 * Small geometry helpers for System.Drawing points, sizes and rectangles, plus a fullscreen toggle
 * for WinForms forms. Each geometry helper returns a new value and leaves its argument unchanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rendering
{
    public static class ExtensionMethods
    {
        public static PointF Multiply(this PointF pt, float val)
        {
            return new PointF(pt.X * val, pt.Y * val);
        }
        public static PointF Divide(this PointF pt, float val)
        {
            return new PointF(pt.X / val, pt.Y / val);
        }
        public static SizeF ToSizeF(this PointF pt)
        {
            return new SizeF(pt.X, pt.Y);
        }
        public static Size ToSize(this Point pt)
        {
            return new Size(pt.X, pt.Y);
        }

        public static Point CenterPoint(this Rectangle rc)
        {
            // Integer division truncates, so Rectangle(0, 0, 5, 5) gives (2, 2).
            return new Point(rc.Left + rc.Width / 2, rc.Top + rc.Height / 2);
        }
        public static PointF ToPointF(this Point pt)
        {
            return new PointF(pt.X, pt.Y);
        }
        public static Point Round(this PointF pt)
        {
            // Math.Round rounds halves to even by default, so 2.5 gives 2 and 3.5 gives 4.
            return new Point((int)Math.Round(pt.X), (int)Math.Round(pt.Y));
        }

        public static Size Round(this SizeF sz)
        {
            return new Size((int)Math.Round(sz.Width), (int)Math.Round(sz.Height));
        }

        public static Rectangle Round(this RectangleF sz)
        {
            // Location and size are rounded separately, so the right edge can differ from the
            // rounded true edge. X 1.5 with Width 1.5 gives X 2 and Width 2, a right edge of 4
            // rather than 3.
            return new Rectangle(Round(sz.Location), Round(sz.Size));
        }
        
        public static void ToggleFullscreen(this Form form)
        {
            // Fullscreen means both borderless and maximized, and any other state counts as
            // windowed. Leaving fullscreen always sets Sizable and Normal, whatever the form had
            // before.
            if (!form.IsFullscreen())
            {
                form.FormBorderStyle = FormBorderStyle.None;
                form.WindowState = FormWindowState.Maximized;
        }
        else
            {
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.WindowState = FormWindowState.Normal;
            }
        }
        public static bool IsFullscreen(this Form form)
        {
            return form.WindowState == FormWindowState.Maximized && form.FormBorderStyle == FormBorderStyle.None;
        }
        
        public static Size Swap(this Size sz)
        {
            return new Size(sz.Height, sz.Width);
        }

        public static Rectangle Inflate(this Rectangle rc, int left, int top, int right, int bottom)
        {
            Rectangle newRect = rc;
            newRect.X -= left;
            newRect.Y -= top;
            // Grows each side independently: Inflate(1, 2, 3, 4) on (10, 10, 20, 20) gives (9, 8,
            // 24, 26).
            newRect.Width += left + right;
            newRect.Height += top + bottom;
            return newRect;
        }

        public static Rectangle Deflate(this Rectangle rc, int left, int top, int right, int bottom)
        {
            Rectangle newRect = rc;
            newRect.X += left;
            newRect.Y += top;
            // Deflating by more than the size leaves a negative width or height.
            newRect.Width -= left + right;
            newRect.Height -= top + bottom;
            return newRect;
        }

        public static RectangleF Normalize(this RectangleF rc)
        {
            float x = rc.X;
            float y = rc.Y;
            float width = rc.Width;
            float height = rc.Height;
            if(width < 0)
            {
                // A negative width means X is the right edge, so (10, 0, -4, 6) becomes (6, 0, 4,
                // 6).
                x += width;
                width = -width;
            }
            if(height < 0)
            {
                y += height;
                height = -height;
            }
            return new RectangleF(x, y, width, height);
        }
    }
}
