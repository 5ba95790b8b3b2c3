/*
 * Draws a fixed 78×34 ring gauge with a label showing how much of a monthly SmartToken allowance
 * is left. UpdateUsage receives the data: it moves itself onto the UI thread and turns a usage
 * record into fields for percent, label and tooltip, then invalidates. OnPaint reads only those
 * fields and the theme colours set by ApplyThemeColors. Company billing mode shows a full ring
 * with a fixed label. A null usage resets the display only until real usage has arrived once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

#nullable disable

namespace ExcelAddIn1
{
    internal sealed class SmartTokenMeterControl : Control
    {
        /// <summary>
        /// Owned by this control and disposed in Dispose.
        /// </summary>
        private readonly ToolTip _toolTip = new ToolTip();
        /// <summary>
        /// Null means the figure is unknown; the tooltip then leaves that part out.
        /// </summary>
        private int? _monthly;
        private int? _used;
        private int? _remaining;
        /// <summary>
        /// Kept within 0–100 by CalculatePercentRemaining; OnPaint clamps it again before drawing.
        /// </summary>
        private float _percentRemaining;
        private string _labelText;
        /// <summary>
        /// Once true, later null updates are ignored, so a failed refresh keeps the last figures on
        /// screen.
        /// </summary>
        private bool _hasLoadedUsage;

        public SmartTokenMeterControl()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            BackColor = Color.Transparent;
            Size = new Size(78, 34);
            // Equal minimum and maximum sizes pin the control at the size the painting code
            // assumes.
            MinimumSize = new Size(78, 34);
            MaximumSize = new Size(78, 34);
            Cursor = Cursors.Help;
            _percentRemaining = 0f;
            _labelText = "...";
            _hasLoadedUsage = false;
            _toolTip.SetToolTip(this, "SmartTokens: loading allowance...");
        }

        public Color AccentColor { get; set; } = Color.FromArgb(147, 228, 198);
        public Color TextMutedColor { get; set; } = Color.FromArgb(162, 169, 180);
        public Color TextSecondaryColor { get; set; } = Color.Gainsboro;
        public Color WarningColor { get; set; } = Color.FromArgb(232, 183, 096);
        public Color FallbackSurfaceColor { get; set; } = Color.FromArgb(29, 31, 38);

        public void ApplyThemeColors(Color accent, Color textMuted, Color textSecondary, Color warning, Color fallbackSurface)
        {
            AccentColor = accent;
            TextMutedColor = textMuted;
            TextSecondaryColor = textSecondary;
            WarningColor = warning;
            FallbackSurfaceColor = fallbackSurface;
            Invalidate();
        }

        /// <summary>
        /// Updates that arrive before the handle exists or after disposal are dropped, not queued.
        /// Calls from other threads re-enter through BeginInvoke. Disposal races during that
        /// hand-off are swallowed.
        /// </summary>
        public void UpdateUsage(SmartTokenUsageInfo usage)
        {
            if (IsDisposed)
            {
                return;
            }

            if (!IsHandleCreated)
            {
                return;
            }

            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action<SmartTokenUsageInfo>(UpdateUsage), usage);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }

            if (usage == null)
            {
                if (!_hasLoadedUsage)
                {
                    _monthly = null;
                    _used = null;
                    _remaining = null;
                    _percentRemaining = 0f;
                    _labelText = "--";
                    _toolTip.SetToolTip(this, "SmartTokens: allowance not loaded.");
                    Invalidate();
                }
                return;
            }

            // Company billing skips the allowance maths: the ring is drawn full at 100 and counts
            // are cleared.
            if (string.Equals(usage.BillingMode, "company", StringComparison.OrdinalIgnoreCase))
            {
                _monthly = null;
                _used = null;
                _remaining = null;
                _percentRemaining = 100f;
                _labelText = "Co AI";
                _hasLoadedUsage = true;
                _toolTip.SetToolTip(this, "Company AI key: SmartToken allowance does not apply. Usage is available in the company portal.");
                Invalidate();
                return;
            }

            _monthly = usage.Monthly;
            _used = usage.Used;
            _remaining = usage.Remaining;
            _percentRemaining = CalculatePercentRemaining(_remaining, _monthly, usage.PercentRemaining);
            _labelText = FormatPercent(_percentRemaining);
            _hasLoadedUsage = true;
            string tooltip;
            // Example: 1500 remaining of 2000 with 500 used gives "SmartTokens: 1,500 of 2,000
            // left (75%); 500 used this month". Counts use current-culture grouping.
            if (_remaining.HasValue && _monthly.HasValue)
            {
                tooltip = string.Format(
                    "SmartTokens: {0:N0} of {1:N0} left ({2})",
                    _remaining.Value,
                    _monthly.Value,
                    FormatPercent(_percentRemaining));
            }
            else
            {
                tooltip = string.Format("SmartTokens: {0} left", FormatPercent(_percentRemaining));
            }

            if (_used.HasValue)
            {
                tooltip += string.Format("; {0:N0} used this month", _used.Value);
            }
            if (usage.Charged.HasValue)
            {
                tooltip += string.Format("; last request used {0:N0}", usage.Charged.Value);
            }

            _toolTip.SetToolTip(this, tooltip);
            Invalidate();
        }

        /// <summary>
        /// Prefers the exact remaining/monthly ratio when monthly is positive, then the supplied
        /// percent, then 100. For example, 1 of 3 gives 33.33, while a monthly value of 0 falls
        /// through to the supplied percent.
        /// </summary>
        private static float CalculatePercentRemaining(int? remaining, int? monthly, int? percentRemaining)
        {
            if (remaining.HasValue && monthly.HasValue && monthly.Value > 0)
            {
                return Math.Max(0f, Math.Min(100f, (float)(remaining.Value * 100.0 / monthly.Value)));
            }
            if (percentRemaining.HasValue)
            {
                return Math.Max(0f, Math.Min(100f, percentRemaining.Value));
            }
            return 100f;
        }

        /// <summary>
        /// Examples: 0.4 gives "&lt;1%", 33.33 gives "33.3%", 50.004 gives "50%", 99.97 gives
        /// "100%" and 0 gives "0%". The tolerance and the 99.95 cut-off keep near-whole values from
        /// showing a decimal.
        /// </summary>
        private static string FormatPercent(float percent)
        {
            if (percent > 0f && percent < 1f)
            {
                return "<1%";
            }
            if (percent < 99.95f && Math.Abs(percent - (float)Math.Round(percent)) > 0.01f)
            {
                return percent.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            }
            return ((int)Math.Round(percent)).ToString(CultureInfo.InvariantCulture) + "%";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _toolTip.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Fills with the nearest opaque ancestor colour so the anti-aliased ring and text blend
        /// with what sits behind the control.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(GetEffectiveParentBackColor());
        }

        /// <summary>
        /// Walks up the parent chain and skips Transparent or zero-alpha colours. Returns
        /// FallbackSurfaceColor when no ancestor has a visible colour.
        /// </summary>
        private Color GetEffectiveParentBackColor()
        {
            for (Control parent = Parent; parent != null; parent = parent.Parent)
            {
                if (parent.BackColor == Color.Transparent)
                {
                    continue;
                }
                if (parent.BackColor.A > 0)
                {
                    return parent.BackColor;
                }
            }
            return FallbackSurfaceColor;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            // A 25-pixel ring at (4,4); the label starts at x=34, to the right of it.
            Rectangle ring = new Rectangle(4, 4, 25, 25);
            float percent = Math.Max(0f, Math.Min(100f, _percentRemaining));
            // At 10% or below the warning colour is used, up to 25% a fixed amber, otherwise the
            // accent colour.
            Color accent = percent <= 10f ? WarningColor : percent <= 25f ? Color.FromArgb(232, 205, 120) : AccentColor;

            using (Pen track = new Pen(Color.FromArgb(95, TextMutedColor), 3f))
            using (Pen progress = new Pen(accent, 3f))
            using (SolidBrush textBrush = new SolidBrush(TextSecondaryColor))
            using (Font font = new Font("Segoe UI", 7.5f, FontStyle.Bold, GraphicsUnit.Point))
            {
                track.StartCap = LineCap.Round;
                track.EndCap = LineCap.Round;
                progress.StartCap = LineCap.Round;
                progress.EndCap = LineCap.Round;

                e.Graphics.DrawEllipse(track, ring);
                if (percent > 0f)
                {
                    // The arc starts at 12 o'clock (-90°) and sweeps clockwise; for example, 75%
                    // sweeps 270°.
                    e.Graphics.DrawArc(progress, ring, -90f, 360f * percent / 100f);
                }

                // Falls back to the formatted percent when the stored label is blank.
                string text = string.IsNullOrWhiteSpace(_labelText) ? FormatPercent(percent) : _labelText;
                SizeF textSize = e.Graphics.MeasureString(text, font);
                e.Graphics.DrawString(text, font, textBrush, 34f, (Height - textSize.Height) / 2f);
            }
        }
    }
}
