using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Resources;

namespace ExcelAddIn1.Properties
{
    /// <summary>
    /// The ribbon's bitmaps. The art is not part of the sources, so every image, whether read
    /// through a property or through ResourceManager.GetObject, is a blank transparent placeholder
    /// of the ribbon's large icon size. Each read returns a new bitmap.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Width and height in pixels of every placeholder. Changing it resizes all ribbon icons at
        /// once.
        /// </summary>
        private const int PlaceholderIconPx = 64;

        /// <summary>
        /// Ordinal comparison makes lookups case-sensitive. Some names here, such as TSymbol, have
        /// no property and are reachable only through GetObject.
        /// </summary>
        private static readonly HashSet<string> BitmapNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "ImportIcon", "TextSnipIconNoBackground", "tableSnipnoBackgroundEnhanced", "XSnipIconNoBackground",
            "TickSnipIconNoBackground", "SumIconNoBackground", "RemoveSnipIcon", "CommentIcon2",
            "DocSyncIcon", "FindSums", "MultiDocumentExtract4", "RemoveIcon1",
            "ExportIcon", "ExtViewerIcon", "InformationIcon", "SettingsIcon",
            "RedactIcon", "LicenseIcon", "TSymbol", "tableSnipnoBackgroundEnhanced1",
            "RemoveCut", "AiExtractIcon", "AiAgentIcon", "WorkProgramIcon",
            "EvidenceReviewIcon", "ChevronNoBack",
        };

        private static ResourceManager resourceMan;

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        internal static ResourceManager ResourceManager
        {
            get { return resourceMan ?? (resourceMan = new PlaceholderResourceManager()); }
        }

        /// <summary>
        /// Each read builds a new bitmap, so the caller owns it, and disposing it affects no other
        /// reader.
        /// </summary>
        internal static Bitmap ImportIcon
        {
            get { return (Bitmap)ResourceManager.GetObject("ImportIcon"); }
        }

        internal static Bitmap TextSnipIconNoBackground
        {
            get { return (Bitmap)ResourceManager.GetObject("TextSnipIconNoBackground"); }
        }

        internal static Bitmap tableSnipnoBackgroundEnhanced
        {
            get { return (Bitmap)ResourceManager.GetObject("tableSnipnoBackgroundEnhanced"); }
        }

        internal static Bitmap XSnipIconNoBackground
        {
            get { return (Bitmap)ResourceManager.GetObject("XSnipIconNoBackground"); }
        }

        internal static Bitmap TickSnipIconNoBackground
        {
            get { return (Bitmap)ResourceManager.GetObject("TickSnipIconNoBackground"); }
        }

        internal static Bitmap SumIconNoBackground
        {
            get { return (Bitmap)ResourceManager.GetObject("SumIconNoBackground"); }
        }

        internal static Bitmap RemoveSnipIcon
        {
            get { return (Bitmap)ResourceManager.GetObject("RemoveSnipIcon"); }
        }

        internal static Bitmap CommentIcon2
        {
            get { return (Bitmap)ResourceManager.GetObject("CommentIcon2"); }
        }

        internal static Bitmap DocSyncIcon
        {
            get { return (Bitmap)ResourceManager.GetObject("DocSyncIcon"); }
        }

        internal static Bitmap FindSums
        {
            get { return (Bitmap)ResourceManager.GetObject("FindSums"); }
        }

        internal static Bitmap MultiDocumentExtract4
        {
            get { return (Bitmap)ResourceManager.GetObject("MultiDocumentExtract4"); }
        }

        internal static Bitmap RemoveIcon1
        {
            get { return (Bitmap)ResourceManager.GetObject("RemoveIcon1"); }
        }

        internal static Bitmap ExportIcon
        {
            get { return (Bitmap)ResourceManager.GetObject("ExportIcon"); }
        }

        internal static Bitmap ExtViewerIcon
        {
            get { return (Bitmap)ResourceManager.GetObject("ExtViewerIcon"); }
        }

        internal static Bitmap InformationIcon
        {
            get { return (Bitmap)ResourceManager.GetObject("InformationIcon"); }
        }

        internal static Bitmap SettingsIcon
        {
            get { return (Bitmap)ResourceManager.GetObject("SettingsIcon"); }
        }

        internal static Bitmap RedactIcon
        {
            get { return (Bitmap)ResourceManager.GetObject("RedactIcon"); }
        }

        internal static Bitmap LicenseIcon
        {
            get { return (Bitmap)ResourceManager.GetObject("LicenseIcon"); }
        }

        /// <summary>
        /// Only GetObject is overridden. It answers from BitmapNames rather than reading any
        /// resource file.
        /// </summary>
        private sealed class PlaceholderResourceManager : ResourceManager
        {
            public override object GetObject(string name)
            {
                // Both overloads share one rule, and the culture is ignored.
                return GetObject(name, null);
            }

            /// <summary>Null for a name the add-in has no image for, as for a missing resource.</summary>
            public override object GetObject(string name, CultureInfo culture)
            {
                if (name == null || !BitmapNames.Contains(name))
                    return null;
                // Format32bppArgb keeps an alpha channel, so the blank bitmap stays transparent.
                return new Bitmap(PlaceholderIconPx, PlaceholderIconPx, PixelFormat.Format32bppArgb);
            }
        }
    }
}
