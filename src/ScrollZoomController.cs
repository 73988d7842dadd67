/*
 * Keeps a view of a data image inside a window, with a data-space center that shows at the
 * window's middle, a scale in pixels per data unit, and a rotation in 90-degree steps. Move, Zoom,
 * Center, ZoomFactor, ImageSize, Angle and NotifyResize each change this state, then
 * FixDisplayParams clamps it against the window's client area and recomputes DrawingOrigin. The
 * two point methods convert between window pixels and data coordinates with the current center and
 * scale.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rendering;

namespace ScrollZoomWindow
{
	class ScrollZoomController
	{
		Control _window = null;
		/// <summary>
		/// Lets only the first ImageSize assignment reset the center to the middle of the image.
		/// </summary>
		bool hasInitialData = false;

		public ScrollZoomController(Control window)
		{
			_window = window;
		}
		public void Move(Point offset)
		{
			// The pixel offset is divided by the scale to get data units, so dragging 10 px at
			// scale 2 shifts the center by 5.
			_center += offset.ToPointF().Divide(_scale).ToSizeF();
			FixDisplayParams();
		}		
		public void Zoom(Point pos, float factor)
		{
			// The data point under the cursor becomes the new center before scaling, and zooming
			// here is capped at 25 while ZoomFactor allows up to 50.
			_center = DataPointFromWindowPoint(pos.ToPointF());
			_scale *= factor;
			_scale = Math.Min(_scale, 25);
			FixDisplayParams();
		}
		public PointF Center
		{
			get { return _center; }
			set
			{
				_center = value;
				FixDisplayParams();
			}
		}
		public float ZoomFactor
		{
			get { return _scale; }
			set
			{
				_scale = Math.Min(value, 50);
				FixDisplayParams();
			}
		}
		public PointF DataPointFromWindowPoint(PointF windowPoint)
		{
			Point windowCenter = _window.ClientRectangle.CenterPoint();
			PointF offset = windowPoint - ExtensionMethods.ToSizeF(windowCenter.ToPointF());
			// Window offset from the client center, divided by the scale, is added to the data
			// center; WindowPointFromDataPoint is the inverse.
			return _center + offset.Divide(_scale).ToSizeF();
		}
		public PointF WindowPointFromDataPoint(PointF dataPoint)
		{
			Point windowCenter = _window.ClientRectangle.CenterPoint();
			return (dataPoint - _center.ToSizeF()).Multiply(_scale) + windowCenter.ToPointF().ToSizeF();
		}
		public RectangleF CalcRenderRect()
		{
			// The data center lands at the window middle, so a data point at (0,0) sits at half
			// the size minus center times scale.
			return new RectangleF(_window.Width / 2 - _center.X * _scale,
				_window.Height / 2 - _center.Y * _scale,
				DataSize.Width * _scale,
				DataSize.Height * _scale);
		}
		public void NotifyResize(Size size)
		{
			FixDisplayParams();
		}
		void FixDisplayParams()
		{
			Rectangle bounds = _window.ClientRectangle;
			RectangleF renderRect = CalcRenderRect();
			// Smallest scale at which the data still fits with 15 px to spare, e.g. a 415x315
			// window and 200x100 data give min(2, 3) = 2.
			float minScale = Math.Min((float)(bounds.Width - 15) / DataSize.Width, (float)(bounds.Height - 15) / DataSize.Height);
			// set zoom to far 
			if (_scale < minScale)
			{
				_scale = minScale;
			}

			renderRect = CalcRenderRect();
			//Right edge
			if (renderRect.Right < bounds.Right - 10)
			{
				// Pulls the center back in data units so the right edge leaves at most a 10 px
				// gap; the left and top steps below do the same.
				_center.X -= (bounds.Right - renderRect.Right - 10) / _scale;
			}

			//Bottom edge
			if (renderRect.Bottom < bounds.Bottom - 10)
			{
				_center.Y -= (bounds.Bottom - renderRect.Bottom - 10) / _scale;
			}

			// fixing image rendering location

			renderRect = CalcRenderRect();
			//Left edge
			if (renderRect.Left > 10)
			{
				_center.X += (renderRect.Left - 10) / _scale;
			}

			//Top edge
			if (renderRect.Top > 10)
			{
				_center.Y += (renderRect.Top - 10) / _scale;
			}

			renderRect = CalcRenderRect();
			// center rendering location horizontally
			if (renderRect.Width < bounds.Width)
			{
				// Data narrower than the window is centered instead of edge-clamped.
				_center.X = renderRect.Width / 2 / _scale;
			}
			//center vertically
			if (renderRect.Height < bounds.Height)
			{
				_center.Y = renderRect.Height / 2 / _scale;
			}
			
			// set drawing origin

            renderRect = CalcRenderRect();
			PointF windowCenter = new PointF(bounds.Width / 2F, bounds.Height / 2F);

			PointF renderRectCenterVec = new PointF(windowCenter.X - renderRect.Width / 2F, windowCenter.Y - renderRect.Height / 2F);
			// Offset of the render rectangle from where it would sit if centered in the window.
			_drawingOrigin = new PointF(renderRect.X - renderRectCenterVec.X, renderRect.Y - renderRectCenterVec.Y);
		}
		public PointF DrawingOrigin {
			get { return _drawingOrigin; }
        }

		public Size DataSize {
			get { return _dataSize; }
			private set { _dataSize = value; }
		}

		public Size ImageSize {
			get { return _imageSize; }
			set {
				if (!hasInitialData)
				{
					_center = new Point(value.Width/2, value.Height/2);
					hasInitialData = true;
				}
				// Rotates back to 0 so the new size is stored unrotated, then reapplies the old
				// angle.
				int initialAngle = Angle;
				Angle = 0;
				_imageSize = value;
				DataSize = _imageSize;
				Angle = initialAngle;
			}
		}
		public int Angle {
			get { return _angle; }
			set {
				//process recieved value
				value = value % 360;

				// rotate right
				if (_angle < value)
				{
					// Turns one 90-degree step at a time, swapping DataSize each time.
					while (_angle < value)
					{
						RotateRight();
						_angle += 90;
					}
				}
				//rotate left
				if (_angle > value)
				{
					while (_angle > value)
					{
						RotateLeft();
						_angle -= 90;
					}
				}

				FixDisplayParams();
			}
		}
		void RotateLeft()
		{
			_center = new PointF(_center.Y, _dataSize.Width - _center.X);
			DataSize = DataSize.Swap();
		}
		void RotateRight()
		{
			// For 200x100 data, center (50,20) becomes (80,50) in the 100x200 rotated data.
			_center = new PointF(_dataSize.Height - _center.Y, _center.X);
			DataSize = DataSize.Swap();
		}

		Size _dataSize = Size.Empty;
		Size _imageSize = Size.Empty;
		PointF _center = PointF.Empty;
		PointF _drawingOrigin = PointF.Empty;
		int _angle = 0;
		/// <summary>
		/// Pixels per data unit.
		/// </summary>
		public float _scale = 1;
	}
}
