using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using System.Collections.Concurrent;
using Core = CysaFen.Core;

namespace ExcelAddIn1
{
    public partial class Ribbon1
    {
        internal static int? GetThemePreferenceSetting(IEnumerable<(string SubKey, string ValueName)> sources)
        {
            foreach (var source in sources)
            {
                try
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(source.SubKey))
                    {
                        object value = key?.GetValue(source.ValueName);
                        if (value is int intValue)
                            return intValue;
                        if (value is string textValue && int.TryParse(textValue, out int parsedValue))
                            return parsedValue;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        internal static int? GetDarkThemeOverrideSetting(IEnumerable<(string SubKey, string ValueName)> sources)
        {
            foreach (var source in sources)
            {
                try
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(source.SubKey))
                    {
                        object value = key?.GetValue(source.ValueName);
                        if (value is int intValue)
                            return intValue;
                        if (value is string textValue && int.TryParse(textValue, out int parsedValue))
                            return parsedValue;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        private sealed class NativeWindowOwner : IWin32Window
        {
            public NativeWindowOwner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }

        private void InitializeComponent()
        {
            this.tab1 = this.Factory.CreateRibbonTab();
            this.group1 = this.Factory.CreateRibbonGroup();
            this.group2 = this.Factory.CreateRibbonGroup();
            this.group3 = this.Factory.CreateRibbonGroup();
            this.groupAi = this.Factory.CreateRibbonGroup();
            this.group5 = this.Factory.CreateRibbonGroup();
            this.group6 = this.Factory.CreateRibbonGroup();
            this.group7 = this.Factory.CreateRibbonGroup();
            this.import = this.Factory.CreateRibbonButton();
            this.toggleViewer = this.Factory.CreateRibbonButton();
            this.snipText = this.Factory.CreateRibbonToggleButton();
            this.snipTable = this.Factory.CreateRibbonToggleButton();
            this.tickSnip = this.Factory.CreateRibbonToggleButton();
            this.sumSnip = this.Factory.CreateRibbonToggleButton();
            this.omitSnip = this.Factory.CreateRibbonToggleButton();
            this.undoCysaFen = this.Factory.CreateRibbonButton();
            this.redoCysaFen = this.Factory.CreateRibbonButton();
            this.addNote = this.Factory.CreateRibbonToggleButton();
            this.removeSplit = this.Factory.CreateRibbonSplitButton();
            this.removeChoose = this.Factory.CreateRibbonButton();
            this.removeNoSnips = this.Factory.CreateRibbonButton();
            this.removeNoExceptionSnips = this.Factory.CreateRibbonButton();
            this.redactSnip = this.Factory.CreateRibbonToggleButton();
            this.errorSnip = this.Factory.CreateRibbonToggleButton();
            this.docSync = this.Factory.CreateRibbonButton();
            this.findSums = this.Factory.CreateRibbonButton();
            this.multiDocExtract = this.Factory.CreateRibbonButton();
            this.aiExtractButton = this.Factory.CreateRibbonButton();
            this.excelAgentButton = this.Factory.CreateRibbonButton();
            this.workProgramButton = this.Factory.CreateRibbonButton();
            this.evidenceReviewButton = this.Factory.CreateRibbonButton();
            this.exportSplit = this.Factory.CreateRibbonButton();
            this.learnButton = this.Factory.CreateRibbonButton();
            this.extViewer = this.Factory.CreateRibbonToggleButton();
            this.processImagesRibbon = this.Factory.CreateRibbonButton();
            this.settingsButton = this.Factory.CreateRibbonButton();
            this.licenseButton = this.Factory.CreateRibbonButton();
            this.tab1.SuspendLayout();
            this.group1.SuspendLayout();
            this.group2.SuspendLayout();
            this.SuspendLayout();
            // tab1
            this.tab1.ControlId.ControlIdType = Microsoft.Office.Tools.Ribbon.RibbonControlIdType.Office;
            this.tab1.Groups.Add(this.group1);
            this.tab1.Groups.Add(this.group2);
            this.tab1.Groups.Add(this.group3);
            this.tab1.Groups.Add(this.groupAi);
            this.tab1.Groups.Add(this.group5);
            this.tab1.Groups.Add(this.group6);
            this.tab1.Groups.Add(this.group7);
            this.tab1.Label = "CysaFen";
            this.tab1.Name = "tab1";
            // group1
            this.group1.Items.Add(this.import);
            this.group1.Items.Add(this.removeSplit);
            this.group1.Items.Add(this.exportSplit);
            this.group1.Label = "Documents";
            this.group1.Name = "group1";
            // group2
            this.group2.Items.Add(this.snipText);
            this.group2.Items.Add(this.errorSnip);
            this.group2.Items.Add(this.tickSnip);
            this.group2.Items.Add(this.snipTable);
            this.group2.Items.Add(this.sumSnip);
            this.group2.Items.Add(this.omitSnip);
            this.group2.Items.Add(this.addNote);
            this.group2.Items.Add(this.redactSnip);
            this.group2.Items.Add(this.undoCysaFen);
            this.group2.Items.Add(this.redoCysaFen);
            this.group2.Label = "Snips";
            this.group2.Name = "group2";
            // group3
            this.group3.Items.Add(this.findSums);
            this.group3.Items.Add(this.docSync);
            this.group3.Items.Add(this.multiDocExtract);
            this.group3.Items.Add(this.evidenceReviewButton);
            this.group3.Label = "Workflows";
            this.group3.Name = "group3";
            // groupAi
            this.groupAi.Items.Add(this.workProgramButton);
            this.groupAi.Items.Add(this.excelAgentButton);
            this.groupAi.Label = "AI";
            this.groupAi.Name = "groupAi";
            // group5
            this.group5.Items.Add(this.extViewer);
            this.group5.Items.Add(this.learnButton);
            this.group5.Label = "Info";
            this.group5.Name = "group5";
            // group6
            this.group6.Items.Add(this.licenseButton);
            this.group6.Items.Add(this.processImagesRibbon);
            this.group6.Items.Add(this.settingsButton);
            this.group6.Label = "";
            this.group6.Name = "group6";
            // group7
            this.group7.Items.Add(this.toggleViewer);
            this.group7.Label = "";
            this.group7.Name = "group7";
            // import
            this.import.Label = "Import";
            this.import.Name = "import";
            this.import.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.import_Click);
            // toggleViewer
            this.toggleViewer.Label = "Toggle Viewer";
            this.toggleViewer.Name = "toggleViewer";
            this.toggleViewer.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.toggleViewer_Click);
            // snipText
            this.snipText.Label = "Text Cut";
            this.snipText.Name = "snipText";
            this.snipText.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.snipText_Click);
            // snipTable
            this.snipTable.Label = "Table Cut";
            this.snipTable.Name = "snipTable";
            this.snipTable.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.snipTable_Click);
            // tickSnip
            this.tickSnip.Label = "Tick Cut";
            this.tickSnip.Name = "tickSnip";
            this.tickSnip.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.tickSnip_Click);
            // errorSnip
            this.errorSnip.Label = "Error Cut";
            this.errorSnip.Name = "errorSnip";
            this.errorSnip.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.errorSnip_Click);
            // sumSnip
            this.sumSnip.Label = "Sum Cut";
            this.sumSnip.Name = "sumSnip";
            this.sumSnip.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.sumSnip_Click);
            // omitSnip
            this.omitSnip.Label = "Remove Cut";
            this.omitSnip.Name = "omitSnip";
            this.omitSnip.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.omitSnip_Click);
            // undoCysaFen
            this.undoCysaFen.Label = "Undo Cut";
            this.undoCysaFen.Name = "undoCysaFen";
            this.undoCysaFen.ScreenTip = "Undo a CysaFen snip (may clear Excel Undo history)";
            this.undoCysaFen.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.undoCysaFen_Click);
            // redoCysaFen
            this.redoCysaFen.Label = "Redo Cut";
            this.redoCysaFen.Name = "redoCysaFen";
            this.redoCysaFen.ScreenTip = "Redo a CysaFen snip (may clear Excel Undo history)";
            this.redoCysaFen.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.redoCysaFen_Click);
            // addNote
            this.addNote.Label = "Add Note";
            this.addNote.Name = "addNote";
            this.addNote.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.addNote_Click);
            // removeSplit
            this.removeSplit.Items.Add(this.removeChoose);
            this.removeSplit.Items.Add(this.removeNoSnips);
            this.removeSplit.Items.Add(this.removeNoExceptionSnips);
            this.removeSplit.Label = "Remove";
            this.removeSplit.Name = "removeSplit";
            this.removeSplit.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.removeSplit_Click);
            // removeChoose
            this.removeChoose.Label = "Choose document to remove..";
            this.removeChoose.Name = "removeChoose";
            this.removeChoose.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.removeChoose_Click);
            // removeNoSnips
            this.removeNoSnips.Label = "Remove pages without cuts";
            this.removeNoSnips.Name = "removeNoSnips";
            this.removeNoSnips.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.removeNoSnips_Click);
            // removeNoExceptionSnips
            this.removeNoExceptionSnips.Label = "Remove pages without error cuts";
            this.removeNoExceptionSnips.Name = "removeNoExceptionSnips";
            this.removeNoExceptionSnips.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.removeNoExceptionSnips_Click);
            // docSync
            this.docSync.Label = "Doc Sync";
            this.docSync.Name = "docSync";
            this.docSync.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.docSync_Click);
            // findSums
            this.findSums.Label = "Find Sums";
            this.findSums.Name = "findSums";
            this.findSums.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.findSums_Click);
            // multiDocExtract
            this.multiDocExtract.Label = "Multi-Doc Extract";
            this.multiDocExtract.Name = "multiDocExtract";
            this.multiDocExtract.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.multiDocExtract_Click);
            // aiExtractButton
            this.aiExtractButton.Label = "AI Extract";
            this.aiExtractButton.Name = "aiExtractButton";
            this.aiExtractButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.aiExtractButton_Click);
            // excelAgentButton
            this.excelAgentButton.Label = "Excel Agent";
            this.excelAgentButton.Name = "excelAgentButton";
            this.excelAgentButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.excelAgentButton_Click);
            // workProgramButton
            this.workProgramButton.Label = "Autopilot";
            this.workProgramButton.Name = "workProgramButton";
            this.workProgramButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.workProgramButton_Click);
            // evidenceReviewButton
            this.evidenceReviewButton.Label = "Evidence Review";
            this.evidenceReviewButton.Name = "evidenceReviewButton";
            this.evidenceReviewButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.evidenceReviewButton_Click);
            // exportSplit
            this.exportSplit.Label = "Export";
            this.exportSplit.Name = "exportSplit";
            this.exportSplit.Image = ResizeForRibbon(Properties.Resources.ExportIcon, RibbonLargeIconPx);
            this.exportSplit.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.exportSplit_Click);
            // learnButton
            this.learnButton.Label = "Learn";
            this.learnButton.Name = "learnButton";
            this.learnButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.learnButton_Click);
            // processImagesRibbon
            this.processImagesRibbon.Label = "Auto";
            this.processImagesRibbon.Name = "processImagesRibbon";
            this.processImagesRibbon.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.processImagesRibbon_Click);
            // settingsButton
            this.settingsButton.Label = "Settings";
            this.settingsButton.Name = "settingsButton";
            this.settingsButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.settingsButton_Click);
            // licenseButton
            this.licenseButton.Label = "Activate License";
            this.licenseButton.Name = "licenseButton";
            this.licenseButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.licenseButton_Click);
            // extViewer
            this.extViewer.Label = "Ext. Viewer";
            this.extViewer.Name = "extViewer";
            this.extViewer.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.extViewer_Click);
            // redactSnip
            this.redactSnip.Label = "Redact Doc";
            this.redactSnip.Name = "redactSnip";
            this.redactSnip.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.redactSnip_Click);
            // Ribbon1
            this.Name = "Ribbon1";
            this.RibbonType = "Microsoft.Excel.Workbook";
            this.Tabs.Add(this.tab1);
            this.Load += new Microsoft.Office.Tools.Ribbon.RibbonUIEventHandler(this.Ribbon1_Load);
            this.tab1.ResumeLayout(false);
            this.tab1.PerformLayout();
            this.group1.ResumeLayout(false);
            this.group1.PerformLayout();
            this.group2.ResumeLayout(false);
            this.group2.PerformLayout();
            this.ResumeLayout(false);

        }

        private sealed class InternalViewerContext
        {
            public int WindowHwnd { get; set; }
            public Excel.Window Window { get; set; }
            public Microsoft.Office.Tools.CustomTaskPane Pane { get; set; }
            public UserControl Host { get; set; }
            public Panel Container { get; set; }
            public ImageViewerControl Viewer { get; set; }

            public bool SnipTextActive { get; set; }
            public bool SnipTableActive { get; set; }
            public bool SnipErrorActive { get; set; }
            public bool SnipTickActive { get; set; }
            public bool SnipSumActive { get; set; }
            public bool SnipOmitActive { get; set; }
            public bool SnipNoteActive { get; set; }
            public bool SnipRedactActive { get; set; }
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
    internal sealed class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase
    {
        internal Ribbon1 Ribbon1
        {
            get { return this.GetRibbon<Ribbon1>(); }
        }

        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory) : base(factory)
        {
        }
    }
}
