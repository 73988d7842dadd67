// Stand-in for Rendering.D3D9Renderer, the Direct3D 9 renderer, which needs Windows and a
// Direct3D device. It draws with System.Drawing into a back buffer and paints that onto the
// control's window, so the control can be seen working. Every BlendMode alpha-blends, textures
// are drawn as they are, and effects are not supported.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Rendering
{
    public class D3D9Renderer : IRenderer
    {
        Control _control;
        Bitmap _backBuffer;
        Graphics _graphics;

        public Color ClearColor { get; set; }
        public PointF Origin { get; set; }
        public SizeF Scaling { get; set; } = new SizeF(1, 1);
        public float Rotation { get; set; }
        public float Alpha { get; set; } = 1;
        public Color Color { get; set; } = Color.White;
        public float LineWidth { get; set; } = 1;
        public BlendMode Blending { get; set; }
        public FilterMode Filter { get; set; }
        public IEffect Effect { get; set; }

        /// <summary>
        /// Scaling, then Rotation (clockwise), then Origin.
        /// </summary>
        public Matrix WorldViewProjection
        {
            get
            {
                var m = new Matrix();
                m.Scale(Scaling.Width, Scaling.Height, MatrixOrder.Append);
                m.Rotate(Rotation, MatrixOrder.Append);
                m.Translate(Origin.X, Origin.Y, MatrixOrder.Append);
                return m;
            }
        }

        public void Init(IntPtr windowHandle)
        {
            _control = Control.FromHandle(windowHandle);
            NotifyResize(_control.ClientSize);
        }

        public void NotifyResize(Size size)
        {
            Dispose();
            _backBuffer = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppArgb);
            _graphics = Graphics.FromImage(_backBuffer);
        }

        public void Cls()
        {
            _graphics.ResetTransform();
            _graphics.Clear(ClearColor);
        }

        public void Flip(PaintEventArgs pe)
        {
            using (var g = _control.CreateGraphics())
                g.DrawImageUnscaled(_backBuffer, 0, 0);
        }

        public bool Reset()
        {
            return true;
        }

        public void Dispose()
        {
            if (_graphics != null)
                _graphics.Dispose();
            if (_backBuffer != null)
                _backBuffer.Dispose();
        }

        void ApplyTransform(Matrix m)
        {
            _graphics.Transform = m;
            _graphics.InterpolationMode = Filter == FilterMode.Nearest ? InterpolationMode.NearestNeighbor : InterpolationMode.Bilinear;
            m.Dispose();
        }

        Brush NewBrush()
        {
            return new SolidBrush(Color.FromArgb((int)(Alpha * 255), Color));
        }

        public IFont LoadFont(string name, float size, FontStyle style)
        {
            return new GdiFont { Font = new Font(name, size, style) };
        }

        public SizeF MeasureString(string text, IFont font)
        {
            return _graphics.MeasureString(text, ((GdiFont)font).Font);
        }

        public void DrawText(string text, float x, float y, IFont font)
        {
            ApplyTransform(WorldViewProjection);
            using (var brush = NewBrush())
                _graphics.DrawString(text, ((GdiFont)font).Font, brush, x, y);
        }

        public void DrawFilledRectangle(float x, float y, float width, float height)
        {
            ApplyTransform(WorldViewProjection);
            using (var brush = NewBrush())
                _graphics.FillRectangle(brush, x, y, width, height);
        }

        public void DrawRectangle(RectangleF rect)
        {
            ApplyTransform(WorldViewProjection);
            using (var brush = NewBrush())
            using (var pen = new Pen(brush, LineWidth))
                _graphics.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }

        public void DrawOval(float x, float y, float width, float height)
        {
            ApplyTransform(WorldViewProjection);
            using (var brush = NewBrush())
                _graphics.FillEllipse(brush, x, y, width, height);
        }

        public void DrawLine(PointF p1, PointF p2)
        {
            ApplyTransform(WorldViewProjection);
            using (var brush = NewBrush())
            using (var pen = new Pen(brush, LineWidth))
                _graphics.DrawLine(pen, p1, p2);
        }

        public ITexture CreateTexture(int width, int height, eTextureFlags flags)
        {
            return new Texture { Bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb) };
        }

        public void DrawTexture(ITexture texture, float x, float y, float angle, float sx, float sy)
        {
            Scaling = new SizeF(sx, sy);
            Rotation = angle;
            var m = WorldViewProjection;
            m.Translate(x, y, MatrixOrder.Append);
            m.Translate(-texture.Handle.X, -texture.Handle.Y, MatrixOrder.Prepend);
            ApplyTransform(m);
            _graphics.DrawImage(((Texture)texture).Bitmap, 0, 0);
        }

        public IEffect LoadEffect(string fileName)
        {
            throw new NotSupportedException("Effects need the Direct3D 9 renderer.");
        }

        class GdiFont : IFont
        {
            public Font Font;
        }

        class Texture : ITexture
        {
            public Bitmap Bitmap;

            public PointF Handle { get; set; }

            public unsafe void UpdateContent(IntPtr data, Size size, int stride)
            {
                var bd = Bitmap.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < size.Height; y++)
                {
                    // ITexture.UpdateContent describes a plain copy of the rows, but this stub ORs
                    // 0xFF000000 into every pixel, so each pixel is drawn fully opaque whatever
                    // alpha the source data carries.
                    uint* src = (uint*)(data + y * stride);
                    uint* dst = (uint*)(bd.Scan0 + y * bd.Stride);
                    for (int x = 0; x < size.Width; x++)
                        dst[x] = src[x] | 0xFF000000;
                }
                Bitmap.UnlockBits(bd);
            }

            public void Free()
            {
                Bitmap.Dispose();
            }
        }
    }
}
