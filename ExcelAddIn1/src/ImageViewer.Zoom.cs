using System;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    /// <summary>
    /// Owns ImageViewer zoom-feel preferences and wheel-event arbitration. Resolves the zoom
    /// sensitivity/smoothness preferences into a <see cref="CustomImageBox"/> and decides whether
    /// a <see cref="MouseEventArgs"/> should be marked as handled.
    /// </summary>
    internal sealed class ImageViewerZoomController
    {
        private readonly IImageViewerZoomHost _host;

        public ImageViewerZoomController(IImageViewerZoomHost host)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// Pushes the persisted zoom-sensitivity and zoom-smoothness preferences into the
        /// host's <see cref="CustomImageBox"/>; no-op when the viewer is not a <see cref="CustomImageBox"/>.
        /// </summary>
        public void ApplyZoomPreference()
        {
            if (_host.ImageViewer is CustomImageBox customBox)
            {
                customBox.ZoomSensitivity = GetZoomSensitivityPreference();
                customBox.ZoomSmoothness = GetZoomSmoothnessPreference();
            }
        }

        /// <summary>
        /// Marks a <see cref="HandledMouseEventArgs"/> as handled when Ctrl is not held.
        /// </summary>
        public void HandleMouseWheel(MouseEventArgs e)
        {
            // With Ctrl held the event is left unhandled so the image box can zoom; without it,
            // the wheel is marked handled.
            if (e is HandledMouseEventArgs hme && !Control.ModifierKeys.HasFlag(Keys.Control))
                hme.Handled = true;
        }

        /// <summary>
        /// Arms one-shot suppression of the next zoom event on the viewer when it is a
        /// <see cref="CustomImageBox"/>; otherwise no-op.
        /// </summary>
        public void SuppressNextZoomOnce()
        {
            if (_host.ImageViewer is CustomImageBox customBox)
                customBox.SuppressNextZoomOnce();
        }

        private static float GetZoomSensitivityPreference()
        {
            double value = ExcelAddIn1.Properties.Settings.Default.ZoomSensitivity;
            // NaN or non-positive values fall back to 1.0, then the result is clamped to 0.1..5.0.
            // For example, 8 becomes 5.
            if (double.IsNaN(value) || value <= 0)
                value = 1.0;

            return (float)Math.Max(0.1d, Math.Min(5.0d, value));
        }

        private static float GetZoomSmoothnessPreference()
        {
            double value = ExcelAddIn1.Properties.Settings.Default.ZoomSmoothness;
            // NaN or negative values become 0. The cap at 0.95 keeps smoothness below 1; for
            // example, 1.2 becomes 0.95.
            if (double.IsNaN(value) || value < 0)
                value = 0.0;

            return (float)Math.Max(0.0d, Math.Min(0.95d, value));
        }
    }
}
