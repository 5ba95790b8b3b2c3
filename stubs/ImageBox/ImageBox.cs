// Replacement for Cyotek's ImageBox control (Cyotek.Windows.Forms.ImageBox), which is not served
// here: a small ScrollableControl that paints an image at a zoom given in percent, scrolls it,
// pans with the left mouse button when AutoPan is on, and converts between control and image
// coordinates.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cyotek.Windows.Forms
{
    public class ImageBox : ScrollableControl
    {
        private Image _image;
        private int _zoom = 100;
        private bool _panning;
        private Point _panStartMouse;
        private Point _panStartScroll;

        public ImageBox()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            AutoScroll = true;
            AutoPan = true;
            BackColor = Color.White;
        }

        [DefaultValue(null)]
        public virtual Image Image
        {
            get => _image;
            set
            {
                if (ReferenceEquals(_image, value))
                    return;
                _image = value;
                UpdateScrollSize();
                Invalidate();
            }
        }

        /// <summary>Zoom in percent (100 = actual size).</summary>
        [DefaultValue(100)]
        public virtual int Zoom
        {
            get => _zoom;
            set
            {
                int zoom = Math.Max(1, Math.Min(3500, value));
                if (zoom == _zoom)
                    return;
                _zoom = zoom;
                UpdateScrollSize();
                Invalidate();
            }
        }

        public double ZoomFactor => _zoom / 100.0;

        /// <summary>When true, dragging with the left button scrolls the image.</summary>
        [DefaultValue(true)]
        public bool AutoPan { get; set; }


        private Size ScaledImageSize =>
            _image == null ? Size.Empty : new Size((int)Math.Round(_image.Width * ZoomFactor), (int)Math.Round(_image.Height * ZoomFactor));

        private void UpdateScrollSize() => AutoScrollMinSize = ScaledImageSize;

        /// <summary>Where the scaled image starts in client coordinates (centred when smaller than the view).</summary>
        private Point ImageOrigin
        {
            get
            {
                Size scaled = ScaledImageSize;
                int x = scaled.Width < ClientSize.Width ? (ClientSize.Width - scaled.Width) / 2 : AutoScrollPosition.X;
                int y = scaled.Height < ClientSize.Height ? (ClientSize.Height - scaled.Height) / 2 : AutoScrollPosition.Y;
                return new Point(x, y);
            }
        }

        /// <summary>The image point under a client point (not clamped to the image).</summary>
        public virtual Point PointToImage(Point point)
        {
            Point origin = ImageOrigin;
            return new Point((int)Math.Floor((point.X - origin.X) / ZoomFactor), (int)Math.Floor((point.Y - origin.Y) / ZoomFactor));
        }

        /// <summary>An image rectangle in client coordinates at the current zoom and scroll.</summary>
        public virtual Rectangle GetOffsetRectangle(Rectangle source)
        {
            RectangleF r = GetOffsetRectangle((RectangleF)source);
            return new Rectangle((int)Math.Round(r.X), (int)Math.Round(r.Y), (int)Math.Round(r.Width), (int)Math.Round(r.Height));
        }

        public virtual RectangleF GetOffsetRectangle(RectangleF source)
        {
            Point origin = ImageOrigin;
            return new RectangleF(origin.X + source.X * (float)ZoomFactor, origin.Y + source.Y * (float)ZoomFactor,
                source.Width * (float)ZoomFactor, source.Height * (float)ZoomFactor);
        }

        /// <summary>Scrolls so the image point appears at the given client point.</summary>
        public virtual void ScrollTo(Point imageLocation, Point relativeDisplayPoint)
        {
            int x = (int)Math.Round(imageLocation.X * ZoomFactor) - relativeDisplayPoint.X;
            int y = (int)Math.Round(imageLocation.Y * ZoomFactor) - relativeDisplayPoint.Y;
            AutoScrollPosition = new Point(Math.Max(0, x), Math.Max(0, y));
            Invalidate();
        }

        /// <summary>Scrolls so the image point is in the middle of the view.</summary>
        public virtual void CenterAt(Point imageLocation) =>
            ScrollTo(imageLocation, new Point(ClientSize.Width / 2, ClientSize.Height / 2));

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (_image != null)
            {
                e.Graphics.InterpolationMode = _zoom < 100 ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                Point origin = ImageOrigin;
                Size scaled = ScaledImageSize;
                e.Graphics.DrawImage(_image, new Rectangle(origin, scaled), new Rectangle(Point.Empty, _image.Size), GraphicsUnit.Pixel);
            }
            base.OnPaint(e);
        }

        protected override void OnScroll(ScrollEventArgs se)
        {
            Invalidate();
            base.OnScroll(se);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
        }

        /// <summary>The wheel scrolls; MouseWheel is raised.</summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (AutoPan && e.Button == MouseButtons.Left && _image != null)
            {
                _panning = true;
                _panStartMouse = e.Location;
                _panStartScroll = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y);
                Cursor = Cursors.SizeAll;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_panning)
                return;
            AutoScrollPosition = new Point(_panStartScroll.X - (e.X - _panStartMouse.X), _panStartScroll.Y - (e.Y - _panStartMouse.Y));
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_panning)
            {
                _panning = false;
                Cursor = Cursors.Default;
            }
        }
    }
}
