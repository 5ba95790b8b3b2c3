using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ExcelAddIn1
{
    /// <summary>
    /// Remembers where each dialog was and how large it was, for the rest of the Excel session, and
    /// puts the next dialog with the same key back there. The key defaults to the form's type
    /// name. Sizes are restored only for resizable dialogs, and a remembered place that no screen
    /// shows any more is ignored.
    /// </summary>
    internal static class DialogWindowStateManager
    {
        private sealed class WindowState
        {
            public Rectangle Bounds;
            public bool Maximized;
        }

        private static readonly Dictionary<string, WindowState> States =
            new Dictionary<string, WindowState>(StringComparer.Ordinal);

        public static void Attach(Form form, string key = null)
        {
            if (form == null)
            {
                return;
            }

            string stateKey = string.IsNullOrWhiteSpace(key) ? form.GetType().FullName : key.Trim();
            form.Load += (s, e) => Restore(form, stateKey);
            form.FormClosing += (s, e) =>
            {
                if (!e.Cancel)
                {
                    Remember(form, stateKey);
                }
            };
        }

        private static void Restore(Form form, string key)
        {
            WindowState state;
            lock (States)
            {
                if (!States.TryGetValue(key, out state))
                {
                    return;
                }
            }

            bool resizable = IsResizable(form);
            var bounds = resizable
                ? new Rectangle(state.Bounds.Location, new Size(
                    Math.Max(form.MinimumSize.Width, state.Bounds.Width),
                    Math.Max(form.MinimumSize.Height, state.Bounds.Height)))
                : new Rectangle(state.Bounds.Location, form.Size);
            if (!IsVisibleOnAnyScreen(bounds))
            {
                return;
            }

            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = bounds;
            if (resizable && state.Maximized && form.MaximizeBox)
            {
                form.WindowState = FormWindowState.Maximized;
            }
        }

        private static void Remember(Form form, string key)
        {
            if (form.WindowState == FormWindowState.Minimized)
            {
                return;
            }

            var bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            lock (States)
            {
                States[key] = new WindowState
                {
                    Bounds = bounds,
                    Maximized = form.WindowState == FormWindowState.Maximized
                };
            }
        }

        private static bool IsResizable(Form form)
        {
            return form.FormBorderStyle == FormBorderStyle.Sizable
                || form.FormBorderStyle == FormBorderStyle.SizableToolWindow;
        }

        private static bool IsVisibleOnAnyScreen(Rectangle bounds)
        {
            try
            {
                foreach (var screen in Screen.AllScreens)
                {
                    // At least the title bar area must be on a screen, so the window can be moved.
                    var visible = Rectangle.Intersect(screen.WorkingArea, bounds);
                    if (visible.Width >= 80 && visible.Height >= 30)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
