using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAddIn1
{
    public sealed partial class EvidenceReviewTaskPaneControl
    {
        /// <summary>
        /// Refreshes the pane whenever another workbook is activated. Hooking twice is a no-op, and
        /// without a running Excel nothing is hooked.
        /// </summary>
        private void HookWorkbookEvents()
        {
            if (_workbookEventsHooked)
            {
                return;
            }

            try
            {
                _appEvents = Globals.ThisAddIn?.Application as Excel.AppEvents_Event;
                if (_appEvents == null)
                {
                    return;
                }

                _appEvents.WorkbookActivate += Application_WorkbookActivate;
                _workbookEventsHooked = true;
            }
            catch (Exception ex)
            {
                _appEvents = null;
                CysaFenDebugLog.LogException("EvidenceReview", ex, "HookWorkbookEvents");
            }
        }

        private void UnhookWorkbookEvents()
        {
            if (!_workbookEventsHooked || _appEvents == null)
            {
                return;
            }

            try
            {
                _appEvents.WorkbookActivate -= Application_WorkbookActivate;
            }
            catch
            {
                // Excel may already be shutting down; the handler goes with it.
            }
            finally
            {
                _appEvents = null;
                _workbookEventsHooked = false;
            }
        }
    }
}
