/*
 * Holds an image too large for one texture as a grid of 512 × 512 render-target textures from the
 * given renderer. The constructor sizes the grid by ceiling division and creates every texture at
 * once. UpdateContent copies each tile's pixels out of a locked 32-bit bitmap and sets each
 * texture's Handle from its grid position. Both Render overloads draw every tile with the same
 * position, angle and scale. Nothing renders until the first UpdateContent, and Dispose frees the
 * textures.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Rendering;

namespace ScrollZoomWindow
{
    public class SplittedImageFrame : ImageFrame, IDisposable
    {
        private IRenderer _renderer;
        private ITexture[][] _textures;
        private int _mapWidth;
        private int _mapHeight;
        private int bmpWidth;
        private int bmpHeight;
        private Size Size { get; set; }
        private Size FrameSize { get; set; }
        private Size InternalSize { get; set; }

        /// <summary>
        /// Tile size shared by all instances.
        /// </summary>
        static Size MaxSize = new Size(512, 512);
        public SplittedImageFrame(IRenderer renderer, int width, int height)
        {
            _renderer = renderer;
            Size = new Size(width, height);
            FrameSize = MaxSize;
            
            // いるだけのテクスチャ上限
            _mapWidth = width / MaxSize.Width;
            _mapHeight = height / MaxSize.Height;
            // Ceiling division: a width of 1300 gives 2 full tiles plus 1 partial tile, so 3
            // columns.
            _mapWidth += width % MaxSize.Width == 0 ? 0 : 1;
            _mapHeight += height % MaxSize.Height == 0 ? 0 : 1;
            _textures = new ITexture[_mapHeight][];
            for (int h = 0; h < _mapHeight; ++h)
            {
                _textures[h] = new ITexture[_mapWidth];
                for (int w = 0; w < _mapWidth; ++w)
                {
                    _textures[h][w] = renderer.CreateTexture( MaxSize.Width, MaxSize.Height, eTextureFlags.RENDER_TARGET);
                }
            }
        }

        bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.Collect();
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing. The textures are freed under lockObj and their slots set
            // to null.
            if (!this.disposed)
            {
                if (disposing)
                {
                    lock (lockObj)
                    {
                        for (int h = 0; h < _mapHeight; ++h)
                        {
                            for (int w = 0; w < _mapWidth; ++w)
                            {
                                if (_textures[h][w] != null)
                                {
                                    _textures[h][w].Free();
                                    _textures[h][w] = null;
                                }
                            }
                        }
                    }
                }
                this.disposed = true;
            }
        }

        #region ImageFrame メンバー

        private bool _needUpdate = true;
        private object lockObj = new object();

        void ImageFrame.UpdateContent(Bitmap bmp)
        {
            // Locks the bitmap object itself, so other code holding a lock on the same bitmap and
            // this copy exclude each other.
            lock (bmp)
            {
                int sx = this.Size.Width / 2;
                int sy = this.Size.Height / 2;

                bmpWidth = bmp.Width;
                bmpHeight = bmp.Height;
                // Format32bppRgb means 4 bytes per pixel, which the column offset below relies on.
                var bd = bmp.LockBits(new Rectangle(0, 0, bmpWidth, bmpHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                var stride = bd.Stride < 0 ? Math.Abs(bd.Stride) : bd.Stride;
                // With a negative stride, top is moved to the lowest-address row so that offsets
                // can step forward with the positive stride.
                var top = bd.Scan0 + (bd.Stride < 0 ? bd.Stride * (bd.Height - 1) : 0);

                for (int h = 0; h < _mapHeight; h++)
                {
                    for (int w = 0; w < _mapWidth; w++)
                    {
                        // Byte offset of the tile's first row: 512 bitmap rows for each tile row,
                        // plus 512 × 4 bytes for each tile column.
                        var offset = top + stride * FrameSize.Width * h + (FrameSize.Width * 4* w);
                        var tileLeft = w * FrameSize.Width;
                        var tileTop = h * FrameSize.Height;
                        var readWidth = FrameSize.Width;
                        var readHeight = FrameSize.Height;

                        // Tiles that lie wholly outside the bitmap keep their old content and
                        // Handle.
                        if (tileLeft < bmpWidth && tileTop < bmpHeight)
                        {
                            if (tileLeft + FrameSize.Width > bmpWidth)
                            {
                                // Edge tiles read only the pixels that remain: a bitmap width of
                                // 1300 at column 2 (left edge 1024) reads 1300 - 1024 = 276
                                // pixels.
                                readWidth = FrameSize.Width - (tileLeft + FrameSize.Width - bmpWidth);
                            }
                            if (tileTop + FrameSize.Height > bmpHeight)
                            {
                                readHeight = FrameSize.Height - (tileTop + FrameSize.Height - bmpHeight);
                            }

                            _textures[h][w].UpdateContent(
                                 offset
                                , new Size(readWidth, readHeight)
                                , stride);
                            // The Handle for tile (h, w) is (Size.Width / 2 - 512w, Size.Height /
                            // 2 - 512h); for 1300 × 700 that is (650, 350) for the first tile and
                            // (138, 350) for the next. Render passes the same x and y for every
                            // tile, so this is the only per-tile placement.
                            _textures[h][w].Handle = new PointF(sx, sy);
                            sx -= FrameSize.Width;
                        }
                    }
                    sx = this.Size.Width / 2;
                    sy -= FrameSize.Height;
                }
                bmp.UnlockBits(bd);
                // From this point on, both Render overloads draw.
                _needUpdate = false;
            }
        }

        void ImageFrame.Render(IRenderer renderer, IEffect effect, float x, float y, float angle, float sx, float sy)
        {
            // Nothing is drawn until UpdateContent has filled the tiles at least once.
            if (_needUpdate)
                return;
            renderer.Effect = effect;
            try
            {
                for (int i = 0; i < _mapHeight; i++)
                {
                    for (int j = 0; j < _mapWidth; j++)
                    {
                        // The effect receives each tile as its "testTexture" parameter just before
                        // that tile is drawn.
                        effect.Parameters["testTexture"].SetValue(_textures[i][j]);

                        renderer.DrawTexture(_textures[i][j], x, y, angle, sx, sy);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, and the effect is still cleared afterwards
                // so later draws are not affected.
                Util.Log.WriteException(e);
            }
            renderer.Effect = null;
        }

        void ImageFrame.Render(IRenderer renderer, float x, float y, float angle, float sx, float sy)
        {
            if (_needUpdate)
                return;

            for (int i = 0; i < _mapHeight; i++)
            {
                for (int j = 0; j < _mapWidth; j++)
                {
                    renderer.DrawTexture(_textures[i][j], x, y, angle, sx, sy);
                }
            }
        }
        #endregion

        #region ImageFrame メンバー


        /// <summary>
        /// Reports the size given to the constructor, not the bitmap's size.
        /// </summary>
        Size ImageFrame.Size
        {
            get { return Size; }
        }

        #endregion
    }
}
