using System;
using System.Drawing;

namespace Rendering
{
    public interface ITexture
    {
        /// <summary>
        /// Copies size.Height rows of 32-bit pixels, stride bytes apart, into the texture's
        /// top-left corner.
        /// </summary>
        void UpdateContent(IntPtr data, Size size, int stride);

        /// <summary>
        /// The texture point that DrawTexture places at its x and y.
        /// </summary>
        PointF Handle { get; set; }

        void Free();
    }

    public enum eTextureFlags
    {
        RENDER_TARGET,
    }
}
