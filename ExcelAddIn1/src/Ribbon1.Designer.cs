namespace ExcelAddIn1
{
    /// <summary>The ribbon's designer part: the controls that InitializeComponent (Ribbon1.InitializeComponent.cs) creates.</summary>
    partial class Ribbon1
    {
        private System.ComponentModel.IContainer components = null;

        internal Microsoft.Office.Tools.Ribbon.RibbonTab tab1;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup group1;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup group2;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup group3;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup groupAi;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup group5;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup group6;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup group7;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton import;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton toggleViewer;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton snipText;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton snipTable;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton tickSnip;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton sumSnip;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton omitSnip;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton undoCysaFen;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton redoCysaFen;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton addNote;
        internal Microsoft.Office.Tools.Ribbon.RibbonSplitButton removeSplit;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton removeChoose;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton removeNoSnips;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton removeNoExceptionSnips;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton redactSnip;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton errorSnip;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton docSync;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton findSums;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton multiDocExtract;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton aiExtractButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton excelAgentButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton workProgramButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton evidenceReviewButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton exportSplit;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton learnButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton extViewer;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton processImagesRibbon;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton settingsButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton licenseButton;
    }
}
