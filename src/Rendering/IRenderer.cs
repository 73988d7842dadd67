using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Rendering
{
    /// <summary>
    /// A renderer that draws into a window's back buffer; positions are offset by Origin, and
    /// primitives are drawn with the current Scaling and Rotation (degrees, clockwise).
    /// </summary>
    public interface IRenderer : IDisposable
    {
        void Init(IntPtr windowHandle);
        void NotifyResize(Size size);
        void Cls();
        void Flip(PaintEventArgs pe);
        bool Reset();

        Color ClearColor { get; set; }
        PointF Origin { get; set; }
        SizeF Scaling { get; set; }
        float Rotation { get; set; }
        float Alpha { get; set; }
        Color Color { get; set; }
        float LineWidth { get; set; }
        BlendMode Blending { get; set; }
        FilterMode Filter { get; set; }
        IEffect Effect { get; set; }
        Matrix WorldViewProjection { get; }

        IFont LoadFont(string name, float size, FontStyle style);
        SizeF MeasureString(string text, IFont font);
        void DrawText(string text, float x, float y, IFont font);
        void DrawFilledRectangle(float x, float y, float width, float height);
        void DrawRectangle(RectangleF rect);
        void DrawOval(float x, float y, float width, float height);
        void DrawLine(PointF p1, PointF p2);

        ITexture CreateTexture(int width, int height, eTextureFlags flags);
        /// <summary>
        /// Draws the texture with its Handle at Origin + (x, y), scaled by (sx, sy) and then
        /// turned clockwise by angle; Scaling and Rotation keep these values afterwards.
        /// </summary>
        void DrawTexture(ITexture texture, float x, float y, float angle, float sx, float sy);

        IEffect LoadEffect(string fileName);
    }

    public enum BlendMode
    {
        Alpha,
        AlphaBlend,
        Add,
    }

    public enum FilterMode
    {
        Bilinear,
        Nearest,
    }

    /// <summary>
    /// Thrown when a texture is larger than the device allows.
    /// </summary>
    public class MaxTextureSizeException : Exception
    {
    }
}
