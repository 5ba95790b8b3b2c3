/*
 * Window chrome helpers. Apply hides a form's icon. TryApplyDarkTitleBar asks the desktop window
 * manager to turn dark title bars on or off, trying attribute 20 and falling back to 19.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
internal static class WindowIconHelper
{
        private const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaUseImmersiveDarkModeBefore20H1 = 19;

        internal static void Apply(Form form)
        {
            if (form == null)
            {
                return;
            }
            form.ShowIcon = false;
        }

        internal static void TryApplyDarkTitleBar(IntPtr handle, bool enabled)
        {
            if (handle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                int value = enabled ? 1 : 0;
                int size = Marshal.SizeOf<int>();
                // DwmSetWindowAttribute returns an HRESULT, so any nonzero value counts as failure
                // and triggers the retry with the older attribute id.
                if (DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref value, size) != 0)
                {
                    DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkModeBefore20H1, ref value, size);
                }
            }
            catch
            {
            }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd,
            int dwAttribute,
            ref int pvAttribute,
            int cbAttribute);
}
}
