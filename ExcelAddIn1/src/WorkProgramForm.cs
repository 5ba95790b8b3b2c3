/*
 * Shows a WorkProgramTaskPaneControl in its own floating window, filling the form, and passes
 * theme changes and task refreshes down to it. It also re-raises the control's dock-mode toggle
 * event as the form's own event.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    public sealed class WorkProgramForm : Form
    {
        private readonly WorkProgramTaskPaneControl _content;

        public WorkProgramForm(Func<ImageViewerControl> viewerResolver)
        {
            Text = UiLocalization.T("Autopilot", "Autopilot", "Autopilot");
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(480, 420);
            Size = new Size(720, 640);
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            _content = new WorkProgramTaskPaneControl(viewerResolver, showDockButton: false)
            {
                Dock = DockStyle.Fill
            };
            // Re-raised with the form as sender, and only when someone has subscribed.
            _content.DockModeToggleRequested += delegate
            {
                DockModeToggleRequested?.Invoke(this, EventArgs.Empty);
            };
            Controls.Add(_content);
        }

        public event EventHandler DockModeToggleRequested;

        public void ApplyTheme(bool useDark, Color? customBackColor = null)
        {
            _content.ApplyTheme(useDark, customBackColor);
            // Read back after theming, so the form's color matches whatever the control applied.
            BackColor = _content.BackColor;
        }

        public void RefreshTasks()
        {
            _content.RefreshTasks();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Errors from the content are swallowed so that base disposal still runs.
                try { _content?.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
