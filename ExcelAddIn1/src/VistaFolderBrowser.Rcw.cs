using System.Runtime.InteropServices;

namespace ExcelAddIn1
{
    internal static partial class VistaFolderBrowser
    {
        /// <summary>
        /// The shell's FileOpenDialog coclass. Creating it gives the COM object that is cast to
        /// IFileDialog.
        /// </summary>
        [ComImport]
        [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        [ClassInterface(ClassInterfaceType.None)]
        private class FileOpenDialogRCW
        {
        }
    }
}
