/*
 * Event argument types for snip-mode changes, OCR request running state, a selection rectangle
 * with its endpoint, and requests to add a document. Values set in the constructor are read-only,
 * except Handled, which handlers can set.
 */
using System;
using System.Drawing;

namespace ExcelAddIn1
{
    public sealed class SnipModeChangedEventArgs : EventArgs
    {
        public SnipModeChangedEventArgs(string snipKey, bool isActive)
        {
            SnipKey = snipKey;
            IsActive = isActive;
        }

        public string SnipKey { get; }
        public bool IsActive { get; }
    }

    public sealed class OcrRequestStateChangedEventArgs : EventArgs
    {
        public OcrRequestStateChangedEventArgs(string snipKey, string endpoint, bool isRunning)
        {
            SnipKey = snipKey;
            Endpoint = endpoint;
            IsRunning = isRunning;
        }

        public string SnipKey { get; }
        public string Endpoint { get; }
        public bool IsRunning { get; }
    }

    public sealed class ImageViewerSelectionEventArgs : EventArgs
    {
        public ImageViewerSelectionEventArgs(Rectangle selectionRect, string endpoint)
        {
            SelectionRect = selectionRect;
            Endpoint = endpoint;
        }

        public Rectangle SelectionRect { get; }
        public string Endpoint { get; }
        /// <summary>
        /// Settable so a handler can mark the selection as dealt with; the code that raised the
        /// event can read it afterwards.
        /// </summary>
        public bool Handled { get; set; }
    }

    public sealed class ImageViewerAddDocumentEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }
}
