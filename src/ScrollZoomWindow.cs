/*
 * Hosts a WinForms control that shows a bitmap through a D3D9Renderer. The user pans with a left
 * drag, zooms with the wheel and edits a crop region that is stored as fractions of the displayed
 * image. UpdateImage copies each incoming bitmap into a staging bitmap under _lock and sets
 * _updateTexture. Redraw only signals the render thread, whose OnRender takes the same lock and
 * handles the volatile flags in a fixed order: create renderer, resize, upload texture, load
 * effects, clear, draw, raise OverlayUpdate, flip. State chooses what Render draws, and two self
 * re-arming timers fade the zoom and region labels in and out.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Util;
using Rendering;

using Size = System.Drawing.Size;
using Timer = System.Threading.Timer;
using Rectangle = System.Drawing.Rectangle;

namespace ScrollZoomWindow
{
    /// <summary>
    /// Diese Klasse stellt ein ScrollZoomWindow link.
    /// </summary>
    public partial class ScrollZoomWindow : System.Windows.Forms.UserControl
    {

        #region Events

        /// <summary>
        /// Informationen zu einem ScrollZoomWindow.
        /// </summary>
        public event EventHandler<OverlayUpdateEventArgs> OverlayUpdate;

        /// <summary>
        /// Raised by OnRegionUpdate after every interactive change of the crop region.
        /// Double-clicks and handle drags raise it, but assigning CropRectangle does not.
        /// </summary>
        public event EventHandler<RegionUpdateEventArgs> RegionUpdate;

        /// <summary>
        /// Called from OnRender inside _lock, after Render and before Flip. Handlers therefore draw
        /// on top of the image and region, on the thread that runs OnRender.
        /// </summary>
        protected virtual void OnOverlayUpdate(OverlayUpdateEventArgs e)
        {
            if (OverlayUpdate != null)
                OverlayUpdate(this, e);
        }

        protected virtual void OnRegionUpdate()
        {
            // The redraw is requested before subscribers are told. This way a handler that reads
            // CropRectangle sees the value that the next frame will draw.
            Redraw(true);

            // RectangleF is a struct, so subscribers get the value at this moment, not a live
            // reference to mCropRectangle.
            if (RegionUpdate != null)
                RegionUpdate(this, new RegionUpdateEventArgs(mCropRectangle));
        }

        /// <summary>
        /// Informationen über die Änderung der Bildauswahl.
        /// </summary>
        public class RegionUpdateEventArgs : EventArgs
        {
            public RegionUpdateEventArgs(RectangleF r)
            {
                // Values are fractions of the displayed image's width and height. For example,
                // (0.25, 0, 0.5, 1) covers the middle half horizontally and the full height.
                Rectangle = r;
            }

            public RectangleF Rectangle { get; private set; }
        }

        /// <summary>
        /// Contains the render device used for overlay rendering.
        /// </summary>
        public class OverlayUpdateEventArgs : EventArgs
        {
            /// <summary>
            /// OnRender fills this with the renderer it is using. CreateRenderer replaces that
            /// instance whenever _initRenderer is set, so handlers should not keep it between
            /// calls.
            /// </summary>
            public IRenderer Renderer { get; internal set; }
        }

        #endregion

        #region Fields
        /// <summary>
        /// Owns the OnRender callback. Redraw only calls Update on it, so all Direct3D work happens
        /// in OnRender.
        /// </summary>
        private RenderThread _renderThread = new RenderThread();
        /// <summary>
        /// Set on the UI thread by control_Resize and cleared by OnRender once the renderer has
        /// been told the new client size.
        /// </summary>
        private volatile bool _resizeGraphics = true;

        ///<summary>
        ///IntPtr window handle.
        ///</summary>
        private IntPtr _windowHandle;

        private Dictionary<eCropLock, Cursor> dict = new Dictionary<eCropLock, Cursor>();

        /// <summary>
        /// Crop region in image fractions, kept within 0..1 by the mouse code. It starts as the
        /// whole image. While a corner or edge is dragged past the opposite side, its width or
        /// height can go negative until Normalize runs.
        /// </summary>
        private RectangleF mCropRectangle = new RectangleF(0, 0, 1, 1);
        IRenderer _renderer;
        ImageFrame _currentFrame;

        /// <summary>
        /// Names the handle grabbed on mouse down. None means a left drag pans the image instead of
        /// editing the region.
        /// </summary>
        private enum eCropLock
        {
            None,
            LeftTop,
            RightTop,
            RightBottom,
            LeftBottom,
            Middle,
            Left,
            Right,
            Top,
            Bottom
        }


        #endregion

        /// <summary>
        /// Set from any thread and consumed by OnRender: re-upload _newImage into _currentFrame on
        /// the next frame.
        /// </summary>
        private volatile bool _updateTexture;
        /// <summary>
        /// When true, the next OnRender runs Init. The flag stays true if Init throws, so the
        /// creation is retried on the following frame.
        /// </summary>
        private volatile bool _initRenderer;
        /// <summary>
        /// Asks OnRender to run CreateEffects once the renderer or its size has changed.
        /// </summary>
        private volatile bool _reloadEffects;


        private Cursor _selectedCursor = Cursors.Arrow;


        ScrollZoomController _controller;

        /// <summary>
        /// Set by control_MouseDown, read by the move and double-click handlers, and reset to None
        /// by control_MouseUp.
        /// </summary>
        private eCropLock _lockCropRect;

        /// <summary>
        /// Last mouse position of an ongoing pan. Each move sends only the difference since this
        /// point to the controller.
        /// </summary>
        private Point? _dragOrigin = null;

        /// <summary>
        /// Guards _newImage and the whole body of OnRender, so a copy in UpdateImage never overlaps
        /// a texture upload or a render.
        /// </summary>
        private object _lock = new object();


        /// <summary>
        /// One-shot timer that re-arms itself at the end of each callback, so ticks come about
        /// every 32 ms and never overlap.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Drives the region label fade. OnUpdateRoiInfo re-arms it on every tick, with a 32 ms or
        /// a 750 ms delay.
        /// </summary>
        private Timer _timerRoiInfo;


        /// <summary>
        /// Alpha change per tick: +0.1 while fading in, -0.075 while fading out.
        /// </summary>
        private float _roiInfoAlphaStep = 0;
        private bool _fadeIn;
        /// <summary>
        /// Becomes true once the label has reached full alpha while fading out is requested, after
        /// a single 750 ms hold. Later ticks then fade without waiting again.
        /// </summary>
        private bool _startFadeOut;

        private ViewState _state = ViewState.None;


        //OverlayObjects
        private MyLabel _lblRegionInfo;
        private MyLabel _lblZoomInfo;
        private MyProgressBar _progressAutoFocus;
        private LoadingInfo _loadingInfo;
        private MyLabel _errorInfo;

        /// <summary>
        /// Backing field for IsWaiting. It is written on the caller's thread and read from timer
        /// callbacks.
        /// </summary>
        private volatile bool _isWaiting;


        /// <summary>
        /// Periodic 30 ms timer that exists only while IsWaiting is true. It advances the progress
        /// bar.
        /// </summary>
        private Timer _waittimer;

        /// <summary>
        /// Staging copy of the latest image. It is reused across calls while the size stays the
        /// same and is disposed whenever State is assigned.
        /// </summary>
        private Bitmap _newImage;


        public ScrollZoomWindow()
        {
            InitializeComponent();
            // The overlay labels must exist before the timers below start, because their callbacks
            // write to them straight away.
            InitializeOverlay();

            // With State None, Render draws nothing but the cleared background until Start and
            // UpdateImage supply a live image.
            State = ViewState.None;
            RegionEnabled = true;

            // Make sure we get notified when our control is being destroyed.
            Disposed += ScrollZoomWindow_Disposed;

            // Remember the window handle (HWND). Can be used when calling
            // lowlevel graphics code.
            _windowHandle = Handle;

            // Dissuade WinForms from erasing our background.
            SetStyle(ControlStyles.Opaque, true);

            // Each tick fades the zoom label, requests a frame and re-arms itself for 32 ms. The
            // timer therefore also acts as a steady redraw of about 30 frames per second.
            _timer = new Timer(o =>
            {
                OnUpdateZoomInfo();
                Redraw();
                _timer.Change(32, Timeout.Infinite);
            },
            null,
            Timeout.Infinite,
            Timeout.Infinite
            );
            // Created disarmed and started together with _timer below, and only when the control
            // runs outside the designer.
            _timerRoiInfo = new Timer(o =>
                {
                    OnUpdateRoiInfo();
                },
                null,
            Timeout.Infinite,
            Timeout.Infinite
            );

            // Hook up a render handler so that we can render into the control.
            if (LicenseManager.UsageMode == LicenseUsageMode.Runtime)
            {
                // Rendering is hooked only at runtime. In the designer, control_Paint draws a
                // plain fill instead.
                _renderThread.OnRender += (s, e) =>
                {
                    OnRender();
                };
            }

            // Hook up event handlers for receiving mouse input from the control.
            MouseDown += control_MouseDown;
            MouseMove += control_MouseMove;
            MouseUp += control_MouseUp;
            MouseDoubleClick += control_MouseDoubleClick;

            // The wheel handler is removed and added again so that repeated parent changes leave
            // exactly one subscription.
            ParentChanged += control_ParentChanged;

            MouseLeave += ScrollZoomWindow_MouseLeave;
            Paint += control_Paint;
            Resize += control_Resize;

            // The controller starts with a 256x256 image size, which CreateRenderer uses for the
            // first frame. UpdateImageInternal replaces it when a bitmap of another size arrives.
            _controller = new ScrollZoomController(this);
            _controller.ImageSize = new Size(256, 256);

            VFlip = false;
            HFlip = false;

            // Should we init the renderer right away? - There's no need to wait for
            // OnPaint in this sample.
            if (LicenseManager.UsageMode == LicenseUsageMode.Runtime)
            {
                // The first OnRender then creates the renderer straight away instead of waiting
                // for a paint message.
                _initRenderer = true;
                _renderThread.Start();

                // Trigger repaint.
                _timer.Change(32, Timeout.Infinite);
                _timerRoiInfo.Change(32, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Stops the render thread before disposing the frame and renderer that OnRender works
        /// with. Both are checked for null, because they exist only after a successful Init.
        /// </summary>
        private void ScrollZoomWindow_Disposed(object sender, EventArgs e)
        {
            if (_renderThread != null)
            {
                _renderThread.Stop();
            }
            _timer.Dispose();
            _timerRoiInfo.Dispose();
            if (_currentFrame != null)
                _currentFrame.Dispose();
            if (_renderer != null)
                _renderer.Dispose();
        }


        void control_ParentChanged(object sender, EventArgs e)
        {
            // Removing before adding keeps this idempotent: a second ParentChanged does not double
            // the zoom step per wheel notch.
            MouseWheel -= control_MouseWheel;
            MouseWheel += control_MouseWheel;
        }

        /// <summary>
        /// Keeps the image pixel under the cursor fixed. It records that point in data coordinates,
        /// zooms around the cursor, then moves the screen cursor to where that data point now
        /// lands. A Delta of zero changes nothing but still shows the zoom label.
        /// </summary>
        void control_MouseWheel(object sender, MouseEventArgs e)
        {
            // The control's own wheel event is already in its client coordinates.
            Point zoomPoint = e.Location;


            PointF dataPoint = _controller.DataPointFromWindowPoint(zoomPoint.ToPointF());

            if (e.Delta < 0)
            {
                // 5/6 is the reciprocal of 1.2, so one notch down undoes one notch up. For
                // example, 1.0 becomes 1.2 and then 1.0 again.
                _controller.Zoom(zoomPoint, 5.0f / 6.0f);
            }
            else if (e.Delta > 0)
            {
                _controller.Zoom(zoomPoint, 1.2f);
            }

            // Needed when the zoom does not keep the point exactly under the cursor. The cursor
            // follows the same image pixel, so repeated notches zoom into one spot.
            Cursor.Position = PointToScreen(_controller.WindowPointFromDataPoint(dataPoint).Round());

            ShowZoomInfo();
            Redraw();
        }

        void control_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // WinForms raises the second MouseDown before MouseDoubleClick, so _lockCropRect holds
            // the handle under the cursor. The middle handle resets the region to the whole image.
            if (_lockCropRect == eCropLock.Middle)
            {
                mCropRectangle.Width = 1;
                mCropRectangle.Height = 1;
                mCropRectangle.X = 0;
                mCropRectangle.Y = 0;

                OnRegionUpdate();
            }
            else if (_lockCropRect == eCropLock.Top || _lockCropRect == eCropLock.Bottom)
            {
                // An edge handle on the top or bottom stretches the region to the full height and
                // keeps its horizontal extent.
                mCropRectangle.Height = 1;
                mCropRectangle.Y = 0;

                OnRegionUpdate();

            }
            else if (_lockCropRect == eCropLock.Left || _lockCropRect == eCropLock.Right)
            {
                mCropRectangle.Width = 1;
                mCropRectangle.X = 0;

                OnRegionUpdate();

            }
            else if (_lockCropRect == eCropLock.RightBottom)
            {
                // The bottom-right corner extends to the image's right and bottom edges and keeps
                // X and Y. For example, X 0.2 and Y 0.3 give width 0.8 and height 0.7.
                mCropRectangle.Width = 1 - mCropRectangle.X;
                mCropRectangle.Height = 1 - mCropRectangle.Y;

                OnRegionUpdate();

            }
            else if (_lockCropRect == eCropLock.LeftBottom)
            {
                // Width + X is the right edge. It becomes the new width once X moves to 0, so the
                // right edge stays put. For example, X 0.2 and width 0.5 become X 0 and width 0.7.
                mCropRectangle.Width = mCropRectangle.Width + mCropRectangle.X;
                mCropRectangle.Height = 1 - mCropRectangle.Y;
                mCropRectangle.X = 0;

                OnRegionUpdate();

            }
            else if (_lockCropRect == eCropLock.LeftTop)
            {
                // Height and width are grown by Y and X before those are zeroed, so the bottom and
                // right edges stay where they were.
                mCropRectangle.Height = mCropRectangle.Height + mCropRectangle.Y;
                mCropRectangle.Width = mCropRectangle.Width + mCropRectangle.X;
                mCropRectangle.X = 0;
                mCropRectangle.Y = 0;
                OnRegionUpdate();

            }
            else if (_lockCropRect == eCropLock.RightTop)
            {
                // Height absorbs Y before Y is zeroed, which keeps the bottom edge. The width runs
                // from X to the right border.
                mCropRectangle.Height = mCropRectangle.Height + mCropRectangle.Y;
                mCropRectangle.Width = 1 - mCropRectangle.X;
                mCropRectangle.Y = 0;
                OnRegionUpdate();
            }

            // Called even when no handle was hit, so the view refreshes on any double-click.
            Redraw();
        }



        /// <summary>
        /// On a left press, decides whether this press edits the region or pans the image. In
        /// ControlEnable mode every press starts a new region. Otherwise 8x8 boxes around the
        /// centre, the corners and then the edge midpoints are tested in that order, and the first
        /// hit wins.
        /// </summary>
        void control_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Converts the crop region to window pixels as if the image were centred, then
                // shifts it by the controller's drawing origin so it matches where panning has put
                // the image.
                RectangleF relativeToAbsoluteRect = RectRelativeToAbsolute();
                relativeToAbsoluteRect.Offset(_controller.DrawingOrigin);

                // An 8x8 box around the cursor is tested against 8x8 boxes around each handle, so
                // a handle counts as hit within about 8 pixels on each axis.
                RectangleF mouseRect = new RectangleF(e.X - 4, e.Y - 4, 8, 8);
                // Removing the drawing origin undoes the pan before the point is converted to
                // image fractions.
                PointF mousePos = new PointF(e.X - (_controller.DrawingOrigin.X), e.Y - (_controller.DrawingOrigin.Y));

                PointF p = PointAbsoluteToRelative(mousePos);
                if (ControlEnable)
                {
                    // A new region starts as a zero-size rectangle at the clamped press point.
                    // RightBottom makes the following drag pull out its opposite corner.
                    mCropRectangle.X = p.X;
                    mCropRectangle.Y = p.Y;
                    mCropRectangle.Width = 0;
                    mCropRectangle.Height = 0;
                    _lockCropRect = eCropLock.RightBottom;
                }

                else if (RectangleF.Intersect(mouseRect, new RectangleF(relativeToAbsoluteRect.Left + relativeToAbsoluteRect.Width / 2 - 4, relativeToAbsoluteRect.Top + relativeToAbsoluteRect.Height / 2 - 4, 8, 8)) != RectangleF.Empty)
                {
                    _lockCropRect = eCropLock.Middle;
                }
                else if (RectangleF.Intersect(mouseRect, new RectangleF(relativeToAbsoluteRect.Left - 4, relativeToAbsoluteRect.Top - 4, 8, 8)) != RectangleF.Empty)
                {
                    _lockCropRect = eCropLock.LeftTop;
                }
                else if (RectangleF.Intersect(mouseRect, new RectangleF(relativeToAbsoluteRect.Right - 4, relativeToAbsoluteRect.Top - 4, 8, 8)) != RectangleF.Empty)
                {
                    _lockCropRect = eCropLock.RightTop;
                }
                else if (RectangleF.Intersect(mouseRect, new RectangleF(relativeToAbsoluteRect.Left - 4, relativeToAbsoluteRect.Bottom - 4, 8, 8)) != RectangleF.Empty)
                {
                    _lockCropRect = eCropLock.LeftBottom;
                }
                else if (RectangleF.Intersect(mouseRect, new RectangleF(relativeToAbsoluteRect.Right - 4, relativeToAbsoluteRect.Bottom - 4, 8, 8)) != RectangleF.Empty)
                {
                    _lockCropRect = eCropLock.RightBottom;
                }
                else if (RectangleF.Intersect(mouseRect, new RectangleF(relativeToAbsoluteRect.Left - 4, relativeToAbsoluteRect.Top + relativeToAbsoluteRect.Height / 2 - 4, 8, 8)) != RectangleF.Empty)
                {
                    _lockCropRect = eCropLock.Left;
                }
                else if (RectangleF.Intersect(mouseRect, new RectangleF(relativeToAbsoluteRect.Right - 4, relativeToAbsoluteRect.Top + relativeToAbsoluteRect.Height / 2 - 4, 8, 8)) != RectangleF.Empty)
                {
                    _lockCropRect = eCropLock.Right;
                }
                else if (RectangleF.Intersect(mouseRect, new RectangleF(relativeToAbsoluteRect.Left + relativeToAbsoluteRect.Width / 2 - 4, relativeToAbsoluteRect.Top - 4, 8, 8)) != RectangleF.Empty)
                {
                    _lockCropRect = eCropLock.Top;
                }
                else if (RectangleF.Intersect(mouseRect, new RectangleF(relativeToAbsoluteRect.Left + relativeToAbsoluteRect.Width / 2 - 4, relativeToAbsoluteRect.Bottom - 4, 8, 8)) != RectangleF.Empty)
                {
                    _lockCropRect = eCropLock.Bottom;
                }
                else
                    _lockCropRect = eCropLock.None;
            }
            // Panning starts only for a left press with no handle. In ControlEnable mode the lock
            // is already RightBottom, so that mode never pans.
            if (_lockCropRect == eCropLock.None && e.Button == MouseButtons.Left)
            {
                // Capture dragging position.
                _dragOrigin = e.Location;

                // Change cursor to hand.
                Cursor.Current = Cursors.Hand;
            }

            // Fades the region label in while a handle is held and starts the fade-out otherwise.
            UpdateRoiInfo(_lockCropRect != eCropLock.None);

            Redraw();
        }

        void ScrollZoomWindow_MouseLeave(object sender, EventArgs e)
        {
            // allowCross is false, so leaving the control shows the default cursor even in
            // ControlEnable mode.
            SetCursor(Cursors.Default, false);
        }

        void control_MouseMove(object sender, MouseEventArgs e)
        {
            // A 5x5 box is used for hover feedback, smaller than the 8x8 box used when the button
            // is pressed.
            RectangleF mouseRect = new RectangleF(e.X - 2, e.Y - 2, 5, 5);
            if (_lockCropRect == eCropLock.None && e.Button == MouseButtons.Left)
            {
                if (_dragOrigin != null)
                {
                    // Move image.
                    Point delta = _dragOrigin.Value - e.Location.ToSize();
                    // Delta is the previous minus the current position. Moving from (100,100) to
                    // (110,100) gives (-10,0). _dragOrigin is then moved on, so each event sends
                    // only the step since the last one.
                    _controller.Move(delta);
                }

                // Capture new dragging position.
                _dragOrigin = e.Location;

                // Set cursor to hand.
                Cursor.Current = Cursors.Hand;

                Redraw();
            }
            else if (_lockCropRect != eCropLock.None && e.Button == MouseButtons.Left)
            {
                // Same origin removal as in control_MouseDown. PointAbsoluteToRelative then clamps
                // the point to 0..1, so no edge can leave the image.
                PointF imagepos = new PointF(e.X - (_controller.DrawingOrigin.X), e.Y - (_controller.DrawingOrigin.Y));
                PointF p = PointAbsoluteToRelative(imagepos);

                // The middle handle centres the region on the cursor and then clamps it inside the
                // image. For example, width 0.4 with the cursor at 0.9 gives xdrag 0.7; since 0.7
                // + 0.4 > 1, it becomes 0.6.
                if (_lockCropRect == eCropLock.Middle)
                {
                    float xdrag = p.X - mCropRectangle.Width / 2;
                    if (xdrag < 0)
                        xdrag = 0;
                    else if (xdrag + mCropRectangle.Width > 1)
                        xdrag = 1 - (mCropRectangle.Width);

                    float ydrag = p.Y - mCropRectangle.Height / 2;
                    if (ydrag < 0)
                        ydrag = 0;
                    else if (ydrag + mCropRectangle.Height > 1)
                        ydrag = 1 - (mCropRectangle.Height);

                    mCropRectangle.X = xdrag;
                    mCropRectangle.Y = ydrag;

                    SetCursor(Cursors.SizeAll);

                }
                // LeftTop.
                else if (_lockCropRect == eCropLock.LeftTop)
                {
                    // Right and Bottom are read from the old X and Y before those are overwritten.
                    // The opposite corner stays fixed only because of this order.
                    mCropRectangle.Width = mCropRectangle.Right - p.X;
                    mCropRectangle.Height = mCropRectangle.Bottom - p.Y;
                    mCropRectangle.X = p.X;
                    mCropRectangle.Y = p.Y;
                    SetCursor(Cursors.SizeNWSE);
                }
                // RightTop
                else if (_lockCropRect == eCropLock.RightTop)
                {
                    // The height uses the old Bottom before Y moves, so the bottom edge stays
                    // fixed. The width is measured from the unchanged left edge.
                    mCropRectangle.Width = p.X - mCropRectangle.X;
                    mCropRectangle.Height = mCropRectangle.Bottom - p.Y;
                    mCropRectangle.Y = p.Y;
                    SetCursor(Cursors.SizeNESW);
                }
                // LeftBottom
                else if (_lockCropRect == eCropLock.LeftBottom)
                {
                    // Here the right edge and the top edge stay fixed, using the same
                    // read-before-write order as for the top-left corner.
                    mCropRectangle.Width = mCropRectangle.Right - p.X;
                    mCropRectangle.Height = p.Y - mCropRectangle.Y;
                    mCropRectangle.X = p.X;
                    SetCursor(Cursors.SizeNESW);
                }
                // RightBottom
                else if (_lockCropRect == eCropLock.RightBottom)
                {
                    mCropRectangle.Width = p.X - mCropRectangle.X;
                    mCropRectangle.Height = p.Y - mCropRectangle.Y;
                    SetCursor(Cursors.SizeNWSE);
                }
                // Left
                else if (_lockCropRect == eCropLock.Left)
                {
                    // The right edge is read before X changes, so only the left edge follows the
                    // cursor.
                    mCropRectangle.Width = mCropRectangle.Right - p.X;
                    mCropRectangle.X = p.X;
                    SetCursor(Cursors.SizeWE);
                }
                // Right
                else if (_lockCropRect == eCropLock.Right)
                {
                    mCropRectangle.Width = p.X - mCropRectangle.X;
                    SetCursor(Cursors.SizeWE);
                }
                // Top
                else if (_lockCropRect == eCropLock.Top)
                {
                    mCropRectangle.Height = mCropRectangle.Bottom - p.Y;
                    mCropRectangle.Y = p.Y;
                    SetCursor(Cursors.SizeNS);
                }
                // Bottom
                else if (_lockCropRect == eCropLock.Bottom)
                {
                    mCropRectangle.Height = p.Y - mCropRectangle.Y;
                    SetCursor(Cursors.SizeNS);
                }

                // Runs after every branch. Normalize handles a region dragged past its opposite
                // side, and FitRegionToPixels then snaps the result to the SnapSize pixel grid
                // before subscribers are told.
                mCropRectangle = mCropRectangle.Normalize();
                FitRegionToPixels();

                OnRegionUpdate();
            }
            else
            {
                // With no button held, this only updates the cursor shape for the handle under the
                // pointer.
                UpdateCursor(mouseRect, RectRelativeToAbsolute());
            }
        }

        void control_MouseUp(object sender, MouseEventArgs e)
        {
            RectangleF mouseRect = new RectangleF(e.X - 2, e.Y - 2, 5, 5);

            // The cursor is updated before the lock is cleared, so the hover shape matches the
            // handle under the pointer once the drag ends.
            UpdateCursor(mouseRect, RectRelativeToAbsolute());
            _lockCropRect = eCropLock.None;
            mCropRectangle = mCropRectangle.Normalize();


            // The lock is now None, so this always passes false and starts the region label's
            // hold-then-fade.
            UpdateRoiInfo(_lockCropRect != eCropLock.None);
            Redraw();
        }

        /// <summary>
        /// Tells the controller the new client size and flags the renderer for resizing on the next
        /// frame. An exception from the controller is caught here, so it never leaves the Resize
        /// event.
        /// </summary>
        void control_Resize(object sender, EventArgs e)
        {
            try
            {
                _controller.NotifyResize(ClientRectangle.Size);

                _resizeGraphics = true;

                Redraw();
            }
            catch (Exception)
            { }
        }



        /// <summary>
        /// In the designer this fills with the same colour as the runtime ClearColor. At runtime it
        /// only asks the render thread for a frame.
        /// </summary>
        void control_Paint(object sender, PaintEventArgs pe)
        {
            if (DesignMode)
            {
                // Draw a simple rendering of the control.
                Brush backgroundBrush = new SolidBrush(Color.FromArgb(22, 81, 156));
                pe.Graphics.FillRectangle(backgroundBrush, pe.ClipRectangle);
                backgroundBrush.Dispose();
            }
            else
            {
                Redraw();
            }
        }
        /// <summary>
        /// Disposes any previous renderer and creates a new one bound to the stored window handle.
        /// It then rebuilds _currentFrame on that renderer at the controller's image size. Any
        /// creation failure is rethrown as a single generic exception, which OnRender logs, leaving
        /// _initRenderer set for a retry.
        /// </summary>
        private void CreateRenderer()
        {
            if (_renderer != null)
            {
                _renderer.Dispose();
                _renderer = null;
            }
            try
            {
                // WinForms double buffering is switched off before the renderer takes over drawing
                // into the window.
                DoubleBuffered = false;
                _renderer = new D3D9Renderer();
                _renderer.Init(_windowHandle);

                if (_currentFrame != null)
                {
                    _currentFrame.Dispose();
                    _currentFrame = null;
                }

                // The old frame was built on the previous renderer, so a new one is made whenever
                // the renderer changes.
                _currentFrame = new SplittedImageFrame(_renderer, _controller.ImageSize.Width, _controller.ImageSize.Height);

                Log.WriteLine("Selected Graphics Renderer: D3D9");
            }
            catch
            {
                throw new Exception("D3D9Error:  Failed to create d3d9 renderer.");
            }

            // Applied after the try block, so these run only once a renderer was created
            // successfully.
            _renderer.ClearColor = Color.FromArgb(22, 81, 156);
            _renderer.Origin = new PointF(0, 0);
            MyGui.Reset(_renderer);
        }


        /// <summary>
        ///  This method is called by the render thread whenever the control
        ///  needs to be rendered.
        /// </summary>
        private void OnRender(PaintEventArgs pe = null)
        {
            // Everything runs under _lock, so UpdateImage and the State setter cannot change
            // _newImage mid-frame. Any exception is logged, and the flags that were not yet
            // cleared cause the step to be retried on the next frame.
            try
            {
                lock (_lock)
                {
                    // Init renderer and resources.
                    if (_initRenderer)
                    {
                        // A fresh renderer also needs the current bitmap and the effects. The init
                        // path therefore sets those flags and skips the separate resize step in
                        // the same pass.
                        Init();

                        _updateTexture = true;
                        _initRenderer = false;
                        _resizeGraphics = false;
                        _reloadEffects = true;
                    }

                    // Resize renderer
                    if (_resizeGraphics)
                    {
                        // A resize also forces a texture re-upload and an effect reload before
                        // anything is drawn at the new size.
                        _renderer.NotifyResize(ClientRectangle.Size);
                        _updateTexture = true;
                        _resizeGraphics = false;
                        _reloadEffects = true;
                    }

                    // Texture changed
                    if (_updateTexture)
                    {
                        // This can set _initRenderer on failure, which the next frame acts on.
                        UpdateImageInternal();
                        _updateTexture = false;
                    }

                    if (_reloadEffects)
                    {
                        CreateEffects();
                        _reloadEffects = false;
                    }

                    // The backbuffer is cleared every frame, so in states that draw nothing the
                    // window shows ClearColor.
                    _renderer.Cls();

                    // Render
                    Render(pe);

                    // Render overlay.
                    OnOverlayUpdate(new OverlayUpdateEventArgs(){Renderer = _renderer});

                    // Flip backbuffer to screen.
                    try
                    {
                        // If presenting fails, the device is reset. A successful reset re-uploads
                        // the texture, reloads effects and asks for another frame. A failed reset
                        // leaves that to a later Redraw.
                        _renderer.Flip(pe);
                    }
                    catch
                    {
                        if (_renderer.Reset())
                        {
                            _updateTexture = true;
                            _reloadEffects = true;
                            Redraw();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logging is the only handling, so a renderer that cannot be created shows nothing
                // until a later frame succeeds.
                Log.WriteLine("Exception in ScrollZoomWindow::OnRender():");
                Log.WriteException(e);
            }
        }

        public ViewState State
        {
            get { return _state; }
            // Every assignment drops the staging image under _lock. Because Render's Live branch
            // needs a non-null _newImage, the view draws no image after a state change until
            // UpdateImage delivers a new frame.
            set
            {
                //Do not check if we have the same state or we won't be waiting for new images
                _state = value;

                lock (_lock)
                {
                    if (_newImage != null)
                        _newImage.Dispose();
                    _newImage = null;
                }
            }
        }

        /// <summary>
        /// Picks what is drawn from State. Error shows only the error label at full size, and Wait
        /// shows only the centred loading indicator. Live draws the frame, then the perspective
        /// outline or the region, then the GUI. None, or Live without an image, draws nothing over
        /// the cleared background.
        /// </summary>
        private void Render(PaintEventArgs pe = null)
        {
            try
            {

                if (State == ViewState.Error)
                {
                    _lblZoomInfo.Visible = false;
                    _lblRegionInfo.Visible = false;
                    _loadingInfo.Visible = false;
                    _errorInfo.Visible = true;
                    _errorInfo.Size = new Size(Width, Height);


                    MyGui.Render();
                }
                else if (State == ViewState.Wait)
                {
                    _lblZoomInfo.Visible = false;
                    _lblRegionInfo.Visible = false;
                    _errorInfo.Visible = false;

                    _loadingInfo.Visible = true;
                    _loadingInfo.Location = new Point(Size.Width / 2, Size.Height / 2);
                    MyGui.Render();
                }
                else if (State == ViewState.Live && _newImage != null)
                {
                    _loadingInfo.Visible = false;
                    _errorInfo.Visible = false;

                    PointF center = new PointF((float)Size.Width / 2, (float)Size.Height / 2);
                    _renderer.Blending = BlendMode.Alpha;
                    // Bilinear filtering smooths a reduced image, while nearest keeps magnified
                    // pixels as sharp blocks. For example, zoom 0.5 uses bilinear and zoom 2 uses
                    // nearest.
                    _renderer.Filter = ZoomFactor < 1 ? FilterMode.Bilinear : FilterMode.Nearest;
                    _renderer.Alpha = 1f;
                    _renderer.Color = Color.White;

                    // A negative scale mirrors the sprite. With zoom 2: HFlip false gives 2 and
                    // true gives -2; VFlip false gives -2 and true gives 2.
                    float zoomFactorH = HFlip ? ZoomFactor * -1 : ZoomFactor;
                    float zoomFactorV = VFlip ? -ZoomFactor * -1 : -ZoomFactor;

                    // The frame is drawn with the controller's drawing origin. DrawRegion below
                    // keeps this origin, while DrawPerspectiveOverlay resets it to zero.
                    _renderer.Origin = Origin;

                    // _useEffect is true only after CreateEffects has loaded the effect file
                    // without error.
                    if (_useEffect)
                        _currentFrame.Render(_renderer, _effect, center.X, center.Y, Angle, zoomFactorH, zoomFactorV);
                    else
                        _currentFrame.Render(_renderer, center.X, center.Y, Angle, zoomFactorH, zoomFactorV);

                    // The perspective outline takes precedence, so the crop region is not drawn
                    // while PerspectiveRoiEnabled is set.
                    if (PerspectiveRoiEnabled)
                        DrawPerspectiveOverlay();
                    else if (RegionEnabled)
                        DrawRegion();

                    MyGui.Render();
                }

            }
            catch (Exception ex)
            {
                Log.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Reads the first four points of PerspectiveRoi as image pixels and draws them as a closed
        /// green quadrilateral 3 px wide. A 10 px red circle marks the first point. Each point goes
        /// through TransformPoint, which already yields window coordinates, so the renderer origin
        /// and scaling are reset first.
        /// </summary>
        private void DrawPerspectiveOverlay()
        {
            if (PerspectiveRoi == null)
                return;

            _renderer.Filter = FilterMode.Bilinear;
            _renderer.Blending = BlendMode.Add;

            _renderer.Alpha = 1;
            _renderer.Scaling = new SizeF(1, 1);
            _renderer.Rotation = 0;
            _renderer.Origin = new PointF(0, 0);

            _renderer.LineWidth = 3;
            _renderer.Color = Color.FromArgb(0, 255, 0);

            _renderer.DrawLine(TransformPoint(PerspectiveRoi[0]), TransformPoint(PerspectiveRoi[1]));
            _renderer.DrawLine(TransformPoint(PerspectiveRoi[1]), TransformPoint(PerspectiveRoi[2]));
            _renderer.DrawLine(TransformPoint(PerspectiveRoi[2]), TransformPoint(PerspectiveRoi[3]));
            _renderer.DrawLine(TransformPoint(PerspectiveRoi[3]), TransformPoint(PerspectiveRoi[0]));

            _renderer.LineWidth = 1;
            _renderer.Color = Color.FromArgb(255, 0, 0);

            PointF p = TransformPoint(PerspectiveRoi[0]);
            _renderer.DrawOval(p.X - 5, p.Y - 5, 10, 10);
        }

        /// <summary>
        /// Darkens everything outside the region with four half-transparent black bands: a
        /// full-width band above, left and right bands at the region's height, and a full-width
        /// band below, so no area is shaded twice. It then draws an 11 px cross at the centre, the
        /// outline and nine handles. Unlike DrawPerspectiveOverlay it keeps the Origin that Render
        /// assigned.
        /// </summary>
        private void DrawRegion()
        {
            RectangleF r = RectRelativeToAbsolute();
            // The region mapping applied to the unit rectangle gives the full image bounds in the
            // same coordinates, and the shaded bands are measured against those.
            RectangleF all = RectRelativeToAbsolute(new RectangleF(0f, 0f, 1f, 1f));
            float middleX = r.Left + (r.Right - r.Left) / 2;
            float middleY = r.Top + (r.Bottom - r.Top) / 2;

            _renderer.Filter = FilterMode.Bilinear;
            _renderer.Blending = BlendMode.Alpha;

            _renderer.Color = Color.Black;
            _renderer.Alpha = 0.5f;
            _renderer.Scaling = new SizeF(1, 1);
            _renderer.Rotation = 0;
            _renderer.DrawFilledRectangle(all.X, all.Y, all.Width, r.Top - all.Y);
            _renderer.DrawFilledRectangle(all.X, r.Top, r.Left - all.X, r.Height);
            _renderer.DrawFilledRectangle(r.Right, r.Top, all.Right - r.Right, r.Height);
            _renderer.DrawFilledRectangle(all.X, r.Bottom, all.Width, all.Bottom - r.Bottom);

            _renderer.Color = Color.White;
            _renderer.Alpha = 1;
            _renderer.Scaling = new SizeF(1, 1F);
            _renderer.Rotation = 0;
            _renderer.DrawFilledRectangle(middleX, middleY - 5, 1, 11);
            _renderer.DrawFilledRectangle(middleX - 5, middleY, 11, 1);
            _renderer.DrawRectangle(r);

            //Ovals
            DrawRegionOval(middleX, middleY, 7);
            DrawRegionOval(r.Left, r.Top, 7);
            DrawRegionOval(r.Right, r.Top, 7);
            DrawRegionOval(r.Left, r.Bottom, 7);
            DrawRegionOval(r.Right, r.Bottom, 7);
            DrawRegionOval(r.Left + r.Width / 2, r.Top, 7);
            DrawRegionOval(r.Left + r.Width / 2, r.Bottom, 7);
            DrawRegionOval(r.Left, r.Top + r.Height / 2, 7);
            DrawRegionOval(r.Right, r.Top + r.Height / 2, 7);
        }

        /// <summary>
        /// Draws two nested squares centred on (x, y). With size 7, hsize is 3: a light 7x7 square
        /// from x-3, then a grey 5x5 square from x-2, leaving a one-pixel light border.
        /// </summary>
        private void DrawRegionOval(float x, float y, float size)
        {
            int hsize = (int)size / 2;

            _renderer.Color = Color.FromArgb(225, 225, 225);
            _renderer.DrawFilledRectangle(x - hsize, y - hsize, size, size);
            _renderer.Color = Color.FromArgb(150, 150, 150);
            _renderer.DrawFilledRectangle(x - (hsize - 1), y - (hsize - 1), size - 2, size - 2);
        }

        /// <summary>
        /// Runs inside OnRender under _lock. When the bitmap size changes, it updates the
        /// controller, recomputes the layout for the client size and rebuilds the frame at the new
        /// size before copying pixels in. With no staging image it does nothing.
        /// </summary>
        private void UpdateImageInternal()
        {
            if (_newImage != null)
            {
                try
                {
                    if (_controller.ImageSize != _newImage.Size)
                    {
                        _controller.ImageSize = _newImage.Size;
                        _controller.NotifyResize(ClientRectangle.Size);

                        if (_currentFrame != null)
                        {
                            _currentFrame.Dispose();
                            _currentFrame = null;
                        }

                        _currentFrame = new SplittedImageFrame(_renderer, _controller.ImageSize.Width, _controller.ImageSize.Height);

                        // Going through the property also shows the zoom label and requests a
                        // redraw.
                        ZoomFactor = 0.00000001f;
                    }

                    _currentFrame.UpdateContent(_newImage);
                }
                catch (InvalidOperationException)
                {
                    // Either exception from a D3D9Renderer makes the next frame recreate the
                    // renderer and frame through Init. Any other failure is ignored and the frame
                    // keeps its previous content.
                    if (_renderer is D3D9Renderer)
                        _initRenderer = true;
                }
                catch (MaxTextureSizeException)
                {
                    if (_renderer is D3D9Renderer)
                        _initRenderer = true;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds the renderer, the frame and the effects, then shows the zoom label. OnRender
        /// calls it under _lock when _initRenderer is set.
        /// </summary>
        public void Init()
        {
            CreateRenderer();
            CreateImages();
            ShowZoomInfo();
        }
        //==========
        IEffect _effect;
        bool _useEffect = false;
        /// <summary>
        /// Switch for the shader path. While it is false, CreateEffects does nothing and frames
        /// render without an effect.
        /// </summary>
        bool ENABLE_FX_FILTER = false;

        /// <summary>
        /// Loads effect.fx, selects Technique0 and passes the renderer's world-view-projection
        /// matrix. Any failure turns _useEffect off, so Render falls back to the plain draw call.
        /// </summary>
        void CreateEffects()
        {
            if (ENABLE_FX_FILTER)
            {
                try
                {
                    _useEffect = true;
                    _effect = _renderer.LoadEffect("effect.fx");
                    _effect.CurrentTechnique = _effect.Techniques["Technique0"];
                    _effect.Parameters["worldViewProj"].SetValue(_renderer.WorldViewProjection);
                }
                catch (System.Exception)
                {
                    _useEffect = false;
                }
            }
        }
        //==========



        private void CreateImages()
        {
            CreateEffects();
        }

        /// <summary>
        /// Points in image pixels. DrawPerspectiveOverlay reads indices 0 to 3, and a null value
        /// skips the overlay.
        /// </summary>
        public Point[] PerspectiveRoi
        {
            get;
            set;
        }
        public bool PerspectiveRoiEnabled
        {
            get;
            set;
        }

        public Size DataSize { get { return _controller.DataSize; } }

        public bool VFlip { get; set; }

        public bool HFlip { get; set; }

        /// <summary>
        /// Pixel grid used by FitRegionToPixels and PixelRegion. For angles other than 0 and 180
        /// its width and height are swapped before use.
        /// </summary>
        public Size SnapSize { get; set; }

        public bool RegionEnabled { get; set; }

        bool _controlEnable;
        /// <summary>
        /// When true, every left press draws a new region and SetCursor shows a cross. Turning it
        /// off restores the default cursor immediately.
        /// </summary>
        public bool ControlEnable
        {
            get { return _controlEnable; }
            set
            {
                _controlEnable = value;
                if (!_controlEnable)
                {
                    SetCursor(Cursors.Default);
                }
            }
        }

        /// <summary>
        /// Every redraw request, from any thread, goes through the render thread's Update; drawing
        /// itself happens in OnRender.
        /// </summary>
        public void Redraw(bool invoke = false)
        {
            _renderThread.Update();
        }

        public void End()
        {
            // Centres the loading indicator and shows it before switching to Wait. The State
            // setter then drops any pending image.
            _loadingInfo.Location = new Point(Size.Width / 2,
                                                               Size.Height / 2);
            _loadingInfo.Visible = true;
            _loadingInfo.Text = "LOADING";
            State = ViewState.Wait;
        }

        public void ShowError(string message, params object[] args)
        {
            // The arguments are applied with string.Format before the text goes to the error
            // label.
            ShowError(string.Format(message, args));
        }

        public void ShowError(string message)
        {
            // The text is set before the state changes, so the Error branch of Render never shows
            // an older message.
            _errorInfo.Text = message;
            State = ViewState.Error;
        }

        public void Start()
        {
            // Clears both overlays. Because the State setter drops _newImage, nothing is drawn
            // until the next UpdateImage.
            _loadingInfo.Visible = false;
            _errorInfo.Visible = false;
            State = ViewState.Live;
        }

        /// <summary>
        /// Takes ownership of img: its pixels are copied into the staging bitmap and img is then
        /// disposed, so callers must not use it afterwards. The staging bitmap is reallocated only
        /// when the width or height changes, and a copy error is printed but still leaves
        /// _updateTexture set.
        /// </summary>
        public void UpdateImage(Bitmap img, bool redraw=true)
        {
            int w;
            int h;
            lock (_lock)
            {
                w = img.Width;
                h = img.Height;
                try
                {
                    if (_newImage != null)
                    {
                        if (_newImage.Width != img.Width ||
                            _newImage.Height != img.Height)
                        {
                            _newImage.Dispose();
                            _newImage = null;
                        }
                    }
                    if (_newImage == null)
                    {
                        // A new staging bitmap gets img's size and pixel format, which FillBuffer
                        // relies on when copying raw bytes.
                        _newImage = new Bitmap(w, h, img.PixelFormat);
                    }

                    FillBuffer(img, _newImage);
                }
                catch (Exception err)
                {
                    Console.WriteLine(err.ToString());
                }
            }
            // Disposed outside the lock, after the copy no longer needs it.
            img.Dispose(); 

            _updateTexture = true;

            if (redraw)
                Redraw(true);
        }

        /// <summary>
        /// Plain access to the fractional region. The setter does not redraw, snap or raise
        /// RegionUpdate.
        /// </summary>
        public RectangleF CropRectangle
        {
            get { return mCropRectangle; }
            set { mCropRectangle = value; }
        }

        /// <summary>
        /// Pixelposition der Auswahl.
        /// </summary>
        public Rectangle PixelRegion
        {
            // Scales the fractions by SnapSize, swapping axes unless Angle is 0 or 180; casts
            // truncate and the size is at least 1. With SnapSize 640x480 and region (0.5, 0.25,
            // 0.25, 0.5): Angle 0 gives (320, 120, 160, 240), and Angle 90 gives (240, 160, 120,
            // 320).
            get
            {
                if ((Angle == 0) || (Angle == 180))
                    return new Rectangle(
                        (int)(mCropRectangle.X * SnapSize.Width),
                        (int)(mCropRectangle.Y * SnapSize.Height),
                        (int)Math.Max(1, mCropRectangle.Width * SnapSize.Width),
                        (int)Math.Max(1, mCropRectangle.Height * SnapSize.Height));
                else
                    return new Rectangle(
                        (int)(mCropRectangle.X * SnapSize.Height),
                        (int)(mCropRectangle.Y * SnapSize.Width),
                        (int)Math.Max(1, mCropRectangle.Width * SnapSize.Height),
                        (int)Math.Max(1, mCropRectangle.Height * SnapSize.Width));
            }
        }

        public PointF Origin
        {
            get
            {
                return _controller.DrawingOrigin;
            }
        }

        /// <summary>
        /// The value is passed to the controller unchecked. The mapping code treats 0 and 180 as
        /// unrotated and any other value as swapping the axes.
        /// </summary>
        public int Angle
        {
            get
            {
                return _controller.Angle;
            }
            set
            {
                _controller.Angle = value;
                Redraw();
            }
        }

        public float ZoomFactor
        {
            get
            {
                return _controller.ZoomFactor;
            }
            // Setting the zoom also flashes the zoom label, which _timer then fades out.
            set
            {
                _controller.ZoomFactor = value;
                ShowZoomInfo();
                Redraw();
            }
        }
        public bool IsWaiting
        {
            get
            {
                return _isWaiting;
            }
            // Only a change from false to true creates the progress timer, so setting true twice
            // keeps one timer. Any assignment of false hides the bar and disposes the timer if it
            // exists.
            set
            {
                if (!_isWaiting && value)
                {
                    // Are we changing the mode?
                    _isWaiting = value;

                    _progressAutoFocus.Value = 0;
                    _progressAutoFocus.Visible = true;

                    // The timer fires at once and then every 30 ms until IsWaiting is set to
                    // false.
                    _waittimer = new Timer(o =>
                    {
                        OnUpdateAutofocusProgress();
                    });

                    // Start timer.
                    _waittimer.Change(0, 30);
                }
                else if (!value)
                {
                    // Are we changing the mode?
                    _isWaiting = value;

                    _progressAutoFocus.Visible = false;

                    if (_waittimer != null)
                    {
                        _waittimer.Dispose();
                        _waittimer = null;
                    }
                }
            }
        }

        /// <summary>
        /// Advances the bar by one per tick, about 33 steps a second. It centres the bar
        /// horizontally, 75 px above the window's middle.
        /// </summary>
        private void OnUpdateAutofocusProgress()
        {
            _progressAutoFocus.Value += 1;
            _progressAutoFocus.Location =
            new Point((int)(Size.Width / 2.0f - _progressAutoFocus.Size.Width / 2),
            (int)(Size.Height / 2.0f) - 75);

            Redraw();
        }


        /// <summary>
        /// Inverse of the region mapping: window pixels to image fractions for an image centred at
        /// (size - 3) / 2, without clamping. With window 600x400, a 200x100 image and zoom 2,
        /// xOrigin is 98.5, so a rectangle starting at x 298.5 starts at fraction 0.5.
        /// </summary>
        private RectangleF RectAbsoluteToRelative(RectangleF pixelRect)
        {
            float angle = Angle;
            float zoomFactor = ZoomFactor;

            RectangleF r = new RectangleF(0, 0, Size.Width, Size.Height);

            float spriteWidth, spriteHeight;

            spriteWidth = (angle == 0 || angle == 180 ? _controller.ImageSize.Width : _controller.ImageSize.Height);
            spriteHeight = (angle == 0 || angle == 180 ? _controller.ImageSize.Height : _controller.ImageSize.Width);

            spriteWidth *= zoomFactor;
            spriteHeight *= zoomFactor;

            float xOrigin = (r.Width - 3) / 2 - spriteWidth / 2;
            float yOrigin = (r.Height - 3) / 2 - spriteHeight / 2;

            float left = (pixelRect.Left - xOrigin) /
                                                 spriteWidth;
            float top = (pixelRect.Top - yOrigin) /
                                                  spriteHeight;

            float right = left + pixelRect.Size.Width / spriteWidth;
            float bottom = top + pixelRect.Size.Height / spriteHeight;

            return new RectangleF(left,
                                                top,
                                                right - left,
                                                bottom - top);
        }

        /// <summary>
        /// Maps mCropRectangle to window pixels with the image centred and not yet panned. Image
        /// 200x100, zoom 2, window 600x400 and region (0.25, 0.5, 0.5, 0.5) give rel (50, 50, 100,
        /// 50), xDst 2*50 + 300 - 200 = 200, yDst 100 + 200 - 100 = 200, and size 200x100.
        /// </summary>
        private RectangleF RectRelativeToAbsolute()
        {
            int imageWidth = _controller.ImageSize.Width;
            int imageHeight = _controller.ImageSize.Height;

            RectangleF r = mCropRectangle;
            RectangleF window = new RectangleF(0, 0, Size.Width, Size.Height);

            float zoomFactor = ZoomFactor;
            float angle = Angle;

            float spriteWidth, spriteHeight;

            spriteWidth = (angle == 0 || angle == 180 ? imageWidth : imageHeight);
            spriteHeight = (angle == 0 || angle == 180 ? imageHeight : imageWidth);

            RectangleF rel = new RectangleF(r.Left * spriteWidth,
                                                                  r.Top * spriteHeight,
                                                                  r.Width * spriteWidth,
                                                                  r.Height * spriteHeight);
            float xDst = zoomFactor * rel.Left + window.Width / 2 - spriteWidth * zoomFactor / 2;
            float yDst = zoomFactor * rel.Top + window.Height / 2 - spriteHeight * zoomFactor / 2;
            float x2Dst = xDst + rel.Width * zoomFactor;
            float y2Dst = yDst + rel.Height * zoomFactor;

            return new RectangleF(xDst, yDst, x2Dst - xDst, y2Dst - yDst);
        }

        /// <summary>
        /// Same mapping for any fractional rectangle. DrawRegion passes the unit rectangle to get
        /// the full image bounds.
        /// </summary>
        public RectangleF RectRelativeToAbsolute(RectangleF r0)
        {
            float angle = Angle;
            float zoomFactor = ZoomFactor;

            RectangleF r = r0;
            RectangleF window = new RectangleF(0, 0, Size.Width, Size.Height);

            float spriteWidth, spriteHeight;

            spriteWidth = (angle == 0 || angle == 180 ? _controller.ImageSize.Width : _controller.ImageSize.Height);
            spriteHeight = (angle == 0 || angle == 180 ? _controller.ImageSize.Height : _controller.ImageSize.Width);

            RectangleF rel = new RectangleF(r.Left * spriteWidth,
                                                                  r.Top * spriteHeight,
                                                                  r.Width * spriteWidth,
                                                                  r.Height * spriteHeight);
            float xDst = zoomFactor * rel.Left + window.Width / 2 - spriteWidth * zoomFactor / 2;
            float yDst = zoomFactor * rel.Top + window.Height / 2 - spriteHeight * zoomFactor / 2;
            float x2Dst = xDst + rel.Width * zoomFactor;
            float y2Dst = yDst + rel.Height * zoomFactor;

            return new RectangleF(xDst, yDst, x2Dst - xDst, y2Dst - yDst);
        }

        /// <summary>
        /// Converts an un-panned window point to image fractions and clamps each axis to 0..1, so
        /// drags outside the image pin the region to its border. Window 600x400, a 200x100 image
        /// and zoom 2 give a 400x200 sprite with xOrigin 98.5, so x 298.5 maps to 0.5.
        /// </summary>
        private PointF PointAbsoluteToRelative(PointF p)
        {
            float angle = _controller.Angle;
            float zoomFactor = _controller.ZoomFactor;

            RectangleF r = new RectangleF(0, 0, Size.Width, Size.Height);

            float spriteWidth, spriteHeight;

            spriteWidth = (angle == 0 || angle == 180 ? _controller.ImageSize.Width : _controller.ImageSize.Height);
            spriteHeight = (angle == 0 || angle == 180 ? _controller.ImageSize.Height : _controller.ImageSize.Width);

            spriteWidth *= zoomFactor;
            spriteHeight *= zoomFactor;

            float xOrigin = (r.Width - 3) / 2 - spriteWidth / 2;
            float yOrigin = (r.Height - 3) / 2 - spriteHeight / 2;

            float x = (p.X - xOrigin) / spriteWidth;
            if (x < 0)
                x = 0;
            else if (x > 1)
                x = 1;

            float y = (p.Y - yOrigin) / spriteHeight;
            if (y < 0)
                y = 0;
            else if (y > 1)
                y = 1;

            return new PointF(x, y);
        }

        /// <summary>
        /// Snaps the region to whole SnapSize pixels, rounding X, Y, width and height each on their
        /// own. Only fractions above 0.5 round up, so exactly .5 rounds down. With SnapSize 100x100
        /// at Angle 0, X 0.123 becomes 12.3, then 12, then 0.12; a width of 0.456 becomes 45.6,
        /// then 46, then 0.46.
        /// </summary>
        private void FitRegionToPixels()
        {
            float width = SnapSize.Height;
            float height = SnapSize.Width;

            if (Angle == 0 || Angle == 180)
            {
                width = SnapSize.Width;
                height = SnapSize.Height;
            }

            RectangleF r = new RectangleF(mCropRectangle.X * width,
                                                                mCropRectangle.Y * height,
                                                                mCropRectangle.Width * width,
                                                                mCropRectangle.Height * height);

            int intWidth = (int)r.Width;
            r.Width = (r.Width - intWidth > 0.5f) ? intWidth + 1 : intWidth;

            int intHeight = (int)r.Height;
            r.Height = (r.Height - intHeight > 0.5f) ? intHeight + 1 : intHeight;

            int intX = (int)r.X;
            r.X = (r.X - intX > 0.5f) ? intX + 1 : intX;

            int intY = (int)r.Y;
            r.Y = (r.Y - intY > 0.5f) ? intY + 1 : intY;

            mCropRectangle = new RectangleF(r.X / width,
                                                                    r.Y / height,
                                                                    r.Width / width,
                                                                    r.Height / height);
        }

        /// <summary>
        /// Maps an image-pixel point through the rotation and flips into data coordinates, mirrors
        /// X at the end and asks the controller for the window position. A 100x50 image with no
        /// flips: (10,20) at Angle 0 ends as (10,30); at 180 as (90,20); at 90 (width 50, height
        /// 100) as (20,10).
        /// </summary>
        PointF TransformPoint(Point p)
        {
            int imageWidth = _controller.ImageSize.Width;
            int imageHeight = _controller.ImageSize.Height;

            int width = Angle == 0 || Angle == 180 ? imageWidth : imageHeight;
            int height = Angle == 0 || Angle == 180 ? imageHeight : imageWidth;

            if (Angle == 270)
            {
                int oldValue = p.Y;
                // At 270 degrees (x,y) becomes (y, height - x) before the final mirror. The flips are
                // applied to the swapped axes: VFlip acts on X and HFlip on Y.
                p.Y = height - p.X;
                p.X = oldValue;

                if (VFlip)
                    p.X = width - p.X;
                if (HFlip)
                    p.Y = height - p.Y;
            }
            else if (Angle == 90)
            {
                int oldValue = p.X;
                p.X = width - p.Y;
                p.Y = oldValue;

                if (VFlip)
                    p.X = width - p.X;
                if (HFlip)
                    p.Y = height - p.Y;
            }
            else if (Angle == 0)
            {
                // At Angle 0 both axes are mirrored before the flips. Together with the final
                // mirror, X ends unchanged and Y mirrored when no flip is set.
                p.X = width - p.X;
                p.Y = height - p.Y;

                if (HFlip)
                    p.X = width - p.X;
                if (VFlip)
                    p.Y = height - p.Y;
            }
            else if (Angle == 180)
            {
                if (HFlip)
                    p.X = width - p.X;
                if (VFlip)
                    p.Y = height - p.Y;
            }

            return _controller.WindowPointFromDataPoint(new PointF(width - p.X, p.Y));
        }


        /// <summary>
        /// Starts fading the region info in or out.
        /// </summary>
        private void UpdateRoiInfo(bool fadeIn)
        {
            // Clearing _startFadeOut only when fading out means every release waits through the
            // 750 ms hold again before the label fades.
            _fadeIn = fadeIn;
            if (!_fadeIn)
                _startFadeOut = false;
            _roiInfoAlphaStep = _fadeIn ? 0.1f : -0.075f;
        }

        /// <summary>
        /// Each tick either moves the label alpha by _roiInfoAlphaStep, clamped to 0..1, or starts
        /// the one-time 750 ms hold once full alpha is reached while fading out. Fading in takes
        /// about 10 ticks of 32 ms, and fading out about 14. Every branch re-arms the timer, so it
        /// keeps running for the control's lifetime.
        /// </summary>
        private void OnUpdateRoiInfo()
        {

            if (!_startFadeOut)
            {
                if (_lblRegionInfo.Alpha == 1 && !_fadeIn)
                {
                    _startFadeOut = true;
                    _timerRoiInfo.Change(750, Timeout.Infinite);
                }
                else
                {
                    _lblRegionInfo.Alpha = Math.Min(1, Math.Max(0, _lblRegionInfo.Alpha + _roiInfoAlphaStep));
                    _timerRoiInfo.Change(32, Timeout.Infinite);
                }
            }
            else
            {
                _lblRegionInfo.Alpha = Math.Min(1, Math.Max(0, _lblRegionInfo.Alpha + _roiInfoAlphaStep));
                _timerRoiInfo.Change(32, Timeout.Infinite);
            }

            if (_lblRegionInfo.Alpha > 0)
            {
                if (!_lblRegionInfo.Visible)
                    _lblRegionInfo.Visible = true;

                // The text is rebuilt from PixelRegion on every visible tick, so it tracks a
                // region that is still being dragged.
                _lblRegionInfo.Text = String.Format("x:{0} y:{1} width:{2} height:{3}",
                    PixelRegion.X, PixelRegion.Y,
                    PixelRegion.Width, PixelRegion.Height);

                Redraw();
            }
            else
            {
                // Hides the label and redraws only once on reaching zero alpha. Later zero ticks
                // do no work.
                if (_lblRegionInfo.Visible)
                {
                    _lblRegionInfo.Visible = false;

                    Redraw();
                }
            }
        }

        /// <summary>
        /// Lowers the zoom label's alpha by 0.05 every 32 ms tick, so it vanishes about 20 ticks
        /// after ShowZoomInfo. While visible, it shows the zoom as a whole percentage, for example
        /// 1.2 as 120% and 5/6 as 83%.
        /// </summary>
        private void OnUpdateZoomInfo()
        {
            _lblZoomInfo.Alpha = Math.Max(0, _lblZoomInfo.Alpha - 0.05f);
            if (_lblZoomInfo.Alpha > 0)
            {
                _lblZoomInfo.Text = string.Format((int)(ZoomFactor * 100) + "%", PixelRegion.X, PixelRegion.Y,
                    PixelRegion.Width, PixelRegion.Height);
                SizeF size = _lblZoomInfo.TextSize;
                // The label is the text plus 42x12 px of padding. Subtracting half of that, 21 and
                // 6, together with half the text size centres it in the control.
                _lblZoomInfo.Location = new Point(Size.Width / 2 - (int)size.Width / 2 - 21, Size.Height / 2 - (int)size.Height / 2 - 06);
                _lblZoomInfo.Size = new Size((int)size.Width + 42, (int)size.Height + 12);
                if (!_lblZoomInfo.Visible)
                    _lblZoomInfo.Visible = true;
            }
            else
            {
                if (_lblZoomInfo.Visible)
                {
                    _lblZoomInfo.Visible = false;
                }
            }
        }


        /// <summary>
        /// Builds the overlay widgets once. The region and zoom labels start at alpha 0, and their
        /// initial texts are replaced by OnUpdateRoiInfo and OnUpdateZoomInfo whenever the alpha
        /// rises above zero. The progress bar value is reset when IsWaiting turns on, and the error
        /// label is sized by Render.
        /// </summary>
        private void InitializeOverlay()
        {
            _lblRegionInfo = new MyLabel("dfafsdfsdfsdfsdfsdfsdfsdfs");
            _lblRegionInfo.Location = new Point(5, 5);
            _lblRegionInfo.BackColor = Color.FromArgb(155, Color.FromArgb(50, 50, 50));
            _lblRegionInfo.Color = Color.White;
            _lblRegionInfo.BorderEnabled = false;
            _lblRegionInfo.AutoSize = true;
            _lblRegionInfo.Font = new System.Drawing.Font("Arial", 10, FontStyle.Regular);
            _lblRegionInfo.TextAlign = ContentAlignment.MiddleCenter;
            _lblRegionInfo.Alpha = 0;

            _lblZoomInfo = new MyLabel("dassdfsdfsdfsdf");
            _lblZoomInfo.Visible = true;
            _lblZoomInfo.BackColor = Color.FromArgb(150, 50, 50, 50);
            _lblZoomInfo.Color = Color.White;
            _lblZoomInfo.BorderEnabled = true;
            _lblZoomInfo.BorderColor = Color.FromArgb(150, 225, 225, 225);
            _lblZoomInfo.BorderWidth = 2;
            _lblZoomInfo.AutoSize = false;
            _lblZoomInfo.Font = new System.Drawing.Font("Arial", 18, FontStyle.Bold);
            _lblZoomInfo.TextAlign = ContentAlignment.MiddleCenter;
            _lblZoomInfo.Size = new Size(250, 50);
            _lblZoomInfo.Alpha = 0;

            _progressAutoFocus = new MyProgressBar("Autofocus");
            _progressAutoFocus.Location = new Point(20, 20);
            _progressAutoFocus.Visible = false;
            _progressAutoFocus.BackColor = Color.FromArgb(120, 50, 50, 50);
            _progressAutoFocus.Color = Color.FromArgb(255, 255, 255);
            _progressAutoFocus.BorderEnabled = true;
            _progressAutoFocus.BorderColor = Color.FromArgb(180, 255, 255, 255);
            _progressAutoFocus.BorderWidth = 2;
            _progressAutoFocus.Size = new Size(150, 25);
            _progressAutoFocus.Value = 50;

            _loadingInfo = new LoadingInfo();
            _loadingInfo.Location = new Point(20, 20);
            _loadingInfo.Visible = false;
            _loadingInfo.Size = new Size(100, 100);

            _errorInfo = new MyLabel("ERROR");
            _errorInfo.Location = new Point(0, 0);
            _errorInfo.Visible = false;
            _errorInfo.BackColor = Color.Transparent;
            _errorInfo.Color = Color.White;
            _errorInfo.BorderEnabled = false;
            _errorInfo.AutoSize = false;
            _errorInfo.Font = new System.Drawing.Font("Arial", 10, FontStyle.Bold);
            _errorInfo.TextAlign = ContentAlignment.MiddleCenter;
        }

        private void ShowZoomInfo()
        {
            // Full alpha restarts the fade that _timer drives in OnUpdateZoomInfo.
            _lblZoomInfo.Alpha = 1;
        }

        /// <summary>
        /// Copies raw pixels from src into dst: both are locked over dst's full size, and the
        /// destination stride times the height in bytes is copied. This requires src and dst to
        /// have the same size and pixel format, which UpdateImage ensures when it allocates the
        /// staging bitmap.
        /// </summary>
        private unsafe void FillBuffer(Bitmap src, Bitmap dst)
        {
            int w = dst.Width;
            int h = dst.Height;
            BitmapData srcLck = src.LockBits(
                            new Rectangle(0, 0, w, h),
                            ImageLockMode.ReadOnly,
                            src.PixelFormat);
            BitmapData dstLck = dst.LockBits(
                            new Rectangle(0, 0, w, h),
                            ImageLockMode.WriteOnly,
                            dst.PixelFormat);

            byte* pSrc, pDst;
            pSrc = (byte*)srcLck.Scan0.ToPointer();
            pDst = (byte*)dstLck.Scan0.ToPointer();
            memcpy(pDst, pSrc, dstLck.Stride * h);

            dst.UnlockBits(dstLck);
            src.UnlockBits(srcLck);
        }

        /// <summary>
        /// Native copy routine imported from the DLL named in the attribute with the cdecl
        /// convention. FillBuffer passes the destination, then the source, then a byte count.
        /// </summary>
        [DllImport("AutoWB.dll", EntryPoint = "optimized_memcpy", CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void* memcpy(void* dest, void* src, int count);

        void SetCursor(Cursor c, bool allowCross = true)
        {
            // In ControlEnable mode any cursor request that allows it becomes a cross, so the
            // requested cursor is shown only when allowCross is false or the mode is off.
            if (ControlEnable)
            {
                if (allowCross)
                {
                    Cursor.Current = Cursors.Cross;
                    return;
                }
            }

            Cursor.Current = c;
        }

        /// <summary>
        /// Uses the same order of handle tests and 8x8 handle boxes as control_MouseDown, so the
        /// hover cursor names the handle a press at that spot would grab. The rectangle passed in
        /// is un-panned and is shifted by the drawing origin here.
        /// </summary>
        void UpdateCursor(RectangleF mouseRect, RectangleF r)
        {
            r.Offset(_controller.DrawingOrigin);

            // Middle
            if (RectangleF.Intersect(mouseRect, new RectangleF(r.Left + r.Width / 2 - 4, r.Top + r.Height / 2 - 4, 8, 8)) != RectangleF.Empty)
            {
                SetCursor(Cursors.SizeAll);
            }
            // LeftTop
            else if (RectangleF.Intersect(mouseRect, new RectangleF(r.Left - 4, r.Top - 4, 8, 8)) != RectangleF.Empty)
            {
                SetCursor(Cursors.SizeNWSE);
            }
            // RightTop
            else if (RectangleF.Intersect(mouseRect, new RectangleF(r.Right - 4, r.Top - 4, 8, 8)) != RectangleF.Empty)
            {
                SetCursor(Cursors.SizeNESW);
            }
            // LeftBottom
            else if (RectangleF.Intersect(mouseRect, new RectangleF(r.Left - 4, r.Bottom - 4, 8, 8)) != RectangleF.Empty)
            {
                SetCursor(Cursors.SizeNESW);
            }
            // RightBottom
            else if (RectangleF.Intersect(mouseRect, new RectangleF(r.Right - 4, r.Bottom - 4, 8, 8)) != RectangleF.Empty)
            {
                SetCursor(Cursors.SizeNWSE);
            }
            // Left
            else if (RectangleF.Intersect(mouseRect, new RectangleF(r.Left - 4, r.Top + r.Height / 2 - 4, 8, 8)) != RectangleF.Empty)
            {
                SetCursor(Cursors.SizeWE);
            }
            // Right
            else if (RectangleF.Intersect(mouseRect, new RectangleF(r.Right - 4, r.Top + r.Height / 2 - 4, 8, 8)) != RectangleF.Empty)
            {
                SetCursor(Cursors.SizeWE);
            }
            // Top
            else if (RectangleF.Intersect(mouseRect, new RectangleF(r.Left + r.Width / 2 - 4, r.Top - 4, 8, 8)) != RectangleF.Empty)
            {
                SetCursor(Cursors.SizeNS);
            }
            // Bottom
            else if (RectangleF.Intersect(mouseRect, new RectangleF(r.Left + r.Width / 2 - 4, r.Bottom - 4, 8, 8)) != RectangleF.Empty)
            {
                SetCursor(Cursors.SizeNS);
            }
            else
            {
                SetCursor(Cursors.Default);
            }
        }
    }
}
