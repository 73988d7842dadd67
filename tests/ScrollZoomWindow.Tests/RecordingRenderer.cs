/*
 * A test double for IRenderer that keeps, in public lists, the filled rectangles, the created
 * textures and the points where textures are drawn, so tests can check them after rendering. Its
 * other drawing and state calls do nothing. LoadFont returns an empty font object, and LoadEffect
 * throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Rendering;

namespace ScrollZoomWindow.Tests
{
    /// <summary>
    /// Records what is drawn; a string measures 7 px a character by 10 px.
    /// </summary>
    class RecordingRenderer : IRenderer
    {
        /// <summary>
        /// DrawFilledRectangle appends to this in call order, and nothing clears it, so it holds
        /// every call since construction.
        /// </summary>
        public readonly List<RectangleF> Filled = new List<RectangleF>();
        /// <summary>
        /// Holds one entry per CreateTexture call, in creation order, so a test can match textures
        /// by index against the sizes and handles it expects.
        /// </summary>
        public readonly List<RecordingTexture> Textures = new List<RecordingTexture>();
        /// <summary>
        /// Keeps only the x and y of each DrawTexture call and drops the texture, angle and scale,
        /// so a position can be tied to a texture only by call order.
        /// </summary>
        public readonly List<PointF> TexturePositions = new List<PointF>();

        public class RecordingTexture : ITexture
        {
            public Size Content;
            public PointF Handle { get; set; }
            /// <summary>
            /// Stores only the size, ignoring data and stride, which lets tests see how content was
            /// split across textures.
            /// </summary>
            public void UpdateContent(IntPtr data, Size size, int stride) { Content = size; }
            public void Free() { }
        }

        class Font : IFont { }

        public void Init(IntPtr windowHandle) { }
        public void NotifyResize(Size size) { }
        public void Cls() { }
        public void Flip(PaintEventArgs pe) { }
        public bool Reset() { return true; }
        public void Dispose() { }

        public Color ClearColor { get; set; }
        public PointF Origin { get; set; }
        public SizeF Scaling { get; set; }
        public float Rotation { get; set; }
        public float Alpha { get; set; }
        public Color Color { get; set; }
        public float LineWidth { get; set; }
        public BlendMode Blending { get; set; }
        public FilterMode Filter { get; set; }
        public IEffect Effect { get; set; }
        public Matrix WorldViewProjection { get { return null; } }

        public IFont LoadFont(string name, float size, FontStyle style) { return new Font(); }
        /// <summary>
        /// For example, "abc" measures 21 by 10, whatever the font.
        /// </summary>
        public SizeF MeasureString(string text, IFont font) { return new SizeF(7 * text.Length, 10); }
        public void DrawText(string text, float x, float y, IFont font) { }
        public void DrawFilledRectangle(float x, float y, float width, float height) { Filled.Add(new RectangleF(x, y, width, height)); }
        public void DrawRectangle(RectangleF rect) { }
        public void DrawOval(float x, float y, float width, float height) { }
        public void DrawLine(PointF p1, PointF p2) { }

        public ITexture CreateTexture(int width, int height, eTextureFlags flags)
        {
            var t = new RecordingTexture();
            Textures.Add(t);
            return t;
        }

        public void DrawTexture(ITexture texture, float x, float y, float angle, float sx, float sy)
        {
            TexturePositions.Add(new PointF(x, y));
        }

        public IEffect LoadEffect(string fileName) { throw new NotSupportedException(); }
    }
}
