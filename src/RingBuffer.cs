/*
 * Passes frames from a producer to a display consumer using three 32bpp ARGB bitmaps of the same
 * size. A bitmap leaves the free list through GetFreeBuffer and comes back through PushBuffer as
 * the newest frame. GetDisplayBuffer then makes it the displayed frame and returns the old
 * displayed frame to the free list. Every member that changes state locks the free list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Windows.Forms;

using SizeI = System.Drawing.Size;

namespace ScrollZoomWindow
{
    class RingBuffer : IDisposable
    {
        bool disposed = false;
        /// <summary>
        /// Free bitmaps. It is also the lock object for all shared state.
        /// </summary>
        List<Bitmap> _buffers;


        /// <summary>
        /// Newest pushed frame not yet taken for display. A newer push sends it back to the free
        /// list, so frames the display never took are dropped.
        /// </summary>
        Bitmap _filled = null;
        /// <summary>
        /// Frame last returned by GetDisplayBuffer. It is kept until a newer frame replaces it, so
        /// the caller can redraw it.
        /// </summary>
        Bitmap _toBeDisplayed = null;

        public int Width { get; private set; }
        public int Height { get; private set; }

        public RingBuffer(SizeI s)
        {
            Width = s.Width;
            Height = s.Height;

            _buffers = new List<Bitmap>()
            {
                new Bitmap(s.Width, s.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb),
                new Bitmap(s.Width, s.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb),
                new Bitmap(s.Width, s.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb),
            };
        }
        ~RingBuffer() { Dispose(false); }

        #region IDisposable メンバ

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Only bitmaps in the free list or the two slots are disposed. A bitmap taken
                    // by GetFreeBuffer and not yet pushed is not.
                    lock (_buffers)
                    {
                        if (_filled != null)
                        {
                            _filled.Dispose();
                            _filled = null;
                        }

                        if (_toBeDisplayed != null)
                        {
                            _toBeDisplayed.Dispose();
                            _toBeDisplayed = null;
                        }

                        foreach (Bitmap b in _buffers)
                        {
                            b.Dispose();
                        }
                        _buffers.Clear();
                    }
                }
                this.disposed = true;
            }
        }


        #endregion

        public Bitmap GetFreeBuffer()
        {
            lock (_buffers)
            {
                if (_buffers.Count > 0)
                {
                    Bitmap ret = _buffers[0];
                    _buffers.RemoveAt(0);

                    return ret;
                }

                // Null when every bitmap is out, for example one filled, one displayed and one
                // held by the producer.
                return null;
            }
        }

        public void PushBuffer(Bitmap buffer)
        {
            lock (_buffers)
            {
                // 前回のが表示されていない
                if (_filled != null)
                {
                    _buffers.Add(_filled);
                }

                _filled = buffer;
            }
        }

        public Bitmap GetDisplayBuffer()
        {
            lock (_buffers)
            {
                // 新しいデータがある場合は
                if (_filled != null)
                {
                    if (_toBeDisplayed != null)
                        _buffers.Add(_toBeDisplayed);

                    _toBeDisplayed = _filled;
                    _filled = null;
                }

                // Null before the first push. Without a new push, repeated calls return the same
                // bitmap.
                return _toBeDisplayed;
            }
        }
    }
}
