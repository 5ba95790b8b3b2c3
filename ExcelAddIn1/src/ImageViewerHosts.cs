using System.Drawing;
using System.Windows.Forms;
using Cyotek.Windows.Forms;

namespace ExcelAddIn1
{
    /// <summary>
    /// What <see cref="ImageViewerStateController"/> reads from the viewer that hosts it.
    /// </summary>
    internal interface IImageViewerStateHost
    {
        /// <summary>
        /// The state controller reads this but cannot replace it.
        /// </summary>
        Control OwnerControl { get; }
        ImageBox ImageViewer { get; }
        ViewerState State { get; }
        DocumentManager DocumentManager { get; }
        ExcelService ExcelService { get; }
    }

    /// <summary>
    /// What <see cref="ImageViewerZoomController"/> reads from the viewer that hosts it.
    /// </summary>
    internal interface IImageViewerZoomHost
    {
        Control OwnerControl { get; }
        ImageBox ImageViewer { get; }
    }

    /// <summary>
    /// The viewer surface <see cref="ImageViewerSearchController"/> searches and navigates.
    /// </summary>
    internal interface IImageViewerSearchHost
    {
        DocumentManager DocumentManager { get; }
        DocumentEntry CurrentDocument { get; }
        int CurrentDocumentIndex { get; }
        int CurrentPage { get; }
        ImageBox ImageViewer { get; }
        DocumentNavigationPanel NavigationPanel { get; }

        void DisplayPage(int pageIndex);
        void ActivateDocument(int index, int? pageOverride = null);
        void HighlightRegion(Rectangle rect);
    }

    /// <summary>
    /// The viewer surface and services <see cref="ImageViewerInteractionController"/> drives
    /// for mouse, keyboard, snip and note interaction.
    /// </summary>
    internal interface IImageViewerInteractionHost
    {
        DocumentManager DocumentManager { get; }
        DocumentEntry CurrentDocument { get; }
        int CurrentPage { get; }
        string CurrentFilePath { get; }
        Bitmap CurrentImage { get; }
        ImageBox ImageViewer { get; }
        HighlightManager HighlightManager { get; }
        /// <summary>
        /// May be null. A drag or resize starts from this box as it stands at mouse down, so it
        /// should be the box under the pointer.
        /// </summary>
        HighlightEntry HoveredHighlight { get; }
        ExcelService ExcelService { get; }
        OcrService OcrService { get; }
        SelectionHandler SelectionHandler { get; }
        bool UseDarkDialogs { get; }
        Color? DialogBackColor { get; }
        /// <summary>
        /// The control whose client coordinates arrive in mouse events. Every hit test and mapping
        /// call receives it as eventSource.
        /// </summary>
        Control InteractionMouseSource { get; }
        /// <summary>
        /// May return null. The controller then shows its box menu on ImageViewer.
        /// </summary>
        Control ContextMenuSurface { get; }

        void SetContinuousStripSelectionEndpoint(string endpoint);
        void SetContinuousStripSelectionVisual(Color color);
        void ResetContinuousStripSelectionVisuals();
        bool HasInteractionDocumentSurface();
        /// <summary>
        /// False means the point is on no page, and clicks and double clicks then do nothing. The
        /// page it gives is compared against each box's Page.
        /// </summary>
        bool TryClientToPageImage(Control eventSource, Point clientInSource, out int page, out Point imagePoint);
        bool TryClientToImageOnPage(Control eventSource, Point clientInSource, int pageIndex, out Point imagePoint);
        /// <summary>
        /// Returns client coordinates for the given source. An empty rectangle makes the box
        /// unhittable for note editing and resize handles.
        /// </summary>
        Rectangle GetHighlightDisplayRect(Control eventSource, HighlightEntry hl);
        Size GetInteractionViewportClientSize(Control eventSource);
        void InvalidateInteractionSurfaces();
        void SetInteractionCursor(Cursor cursor);
        void SetInteractionAutoPan(bool enabled);
        Point MapToContextMenuClient(Control eventSource, Point clientInSource);
        Point MapClientToImageForPage(Control eventSource, Point clientInSource, int page);
        /// <summary>
        /// Set when a drag or resize starts. Cleared on mouse up, on Escape, and before an inline
        /// note edit.
        /// </summary>
        void SetInteractionMouseCapture(bool capture);
        /// <summary>
        /// Called with true when a mode is armed, and with false only when a key was active and is
        /// being cleared.
        /// </summary>
        void NotifySnipModeChanged(string snipKey, bool isActive);
        bool TryGetSnipColor(string snipKey, out Color color);

        /// <summary>
        /// A false return means the user cancelled, and the box is then left as it was.
        /// </summary>
        bool TryPromptForNote(
            string currentNote, bool currentShowOnImage,
            Color currentTextColor, Color currentBgColor, float currentFontSize,
            bool isStandaloneNoteBox,
            out string noteText, out bool showOnImage,
            out Color noteTextColor, out Color noteBgColor, out float noteFontSize);

        void GetPreferredNoteStyle(out Color noteTextColor, out Color noteBgColor, out float noteFontSize);
        void SetPreferredNoteStyle(Color noteTextColor, Color noteBgColor, float noteFontSize);
        /// <summary>
        /// isNew is true only for a note box just created from a selection, whose text starts
        /// empty.
        /// </summary>
        void BeginInlineNoteEdit(DocumentEntry document, HighlightEntry highlight, bool isNew);
        void GrowInlineNoteToFit(HighlightEntry highlight);
        void ClearLinkedCell(HighlightEntry highlight);
        void NotifyHighlightGeometryChanged();
        /// <summary>
        /// Called right after redaction changes and tool-host notes. Other edits rely on
        /// NotifyHighlightGeometryChanged.
        /// </summary>
        void PersistViewerStateAfterLocalChange();
    }

    /// <summary>
    /// The viewer state <see cref="ImageViewerDocumentController"/> reads and switches when it
    /// activates documents and pages.
    /// </summary>
    internal interface IImageViewerDocumentHost
    {
        DocumentManager DocumentManager { get; }
        DocumentEntry CurrentDocument { get; }
        /// <summary>
        /// Settable here, unlike on the other hosts, because document activation switches the
        /// current document and page.
        /// </summary>
        int CurrentDocumentIndex { get; set; }
        int CurrentPage { get; set; }
        string CurrentFilePath { get; set; }
        string DisplayedDocumentPath { get; set; }
        Panel ScrollPanel { get; }
        ImageBox ImageViewer { get; }
        HighlightManager HighlightManager { get; }
        DocumentNavigationPanel NavigationPanel { get; }
        ViewerState State { get; }
        ImageViewerSearchController SearchController { get; }
        bool UseMultiPageContinuousScroll { get; }
        bool IsContinuousScrollActive { get; }

        void SetViewerImage(Bitmap bmp);
        void UpdatePageControls();
        void UpdateDocumentSelector();
        void EnterMultiPageContinuousView(DocumentEntry doc, int pageIndex, bool landAtBottom);
        void ScrollContinuousToPage(int pageIndex, bool landAtBottom);
        void ExitMultiPageContinuousView();
    }

    /// <summary>
    /// What <see cref="ImageViewerExportController"/> reads from the viewer that hosts it.
    /// </summary>
    internal interface IImageViewerExportHost
    {
        DocumentManager DocumentManager { get; }
        int CurrentDocumentIndex { get; }
        int CurrentPage { get; }
    }
}
