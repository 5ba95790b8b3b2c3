/*
 * Shows a folder picker through the Windows shell's common file-open dialog in folder mode,
 * returning the chosen file-system path or null. ShowDialog delegates to TryShowVistaDialog. That
 * method sets options, title, a starting folder and an optional proposed folder name, shows the
 * dialog modally and reads the result as a path. When a name was proposed and the user accepts the
 * starting folder itself, the typed or proposed name is appended. This lets the caller get a
 * folder path that may not exist yet. If creating the shell dialog throws, a Windows Forms
 * FolderBrowserDialog is shown instead, and the COM object is released in the finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;

namespace ExcelAddIn1
{
    internal static partial class VistaFolderBrowser
    {
        /// <summary>
        /// Shell dialog option flags: folders instead of files, file-system items only, and the
        /// path must exist. SIGDN_FILESYSPATH asks GetDisplayName for a plain file-system path.
        /// </summary>
        private const uint FOS_FORCEFILESYSTEM = 0x00000040;
        private const uint FOS_PATHMUSTEXIST = 0x00000800;
        private const uint FOS_PICKFOLDERS = 0x00000020;
        private const uint SIGDN_FILESYSPATH = 0x80058000;

        /// <summary>
        /// Methods must stay in the native vtable order, since COM calls go by slot position;
        /// reordering or removing one breaks every later call. Show keeps its HRESULT via
        /// PreserveSig, so a cancel comes back as a nonzero value instead of an exception.
        /// </summary>
        [ComImport]
        [Guid("42F85136-DB7E-439C-85F1-E4075D135FC8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [PreserveSig]
            int Show([In] IntPtr parent);
            void SetFileTypes([In] uint cFileTypes, [In] IntPtr rgFilterSpec);
            void SetFileTypeIndex([In] uint iFileType);
            void GetFileTypeIndex(out uint piFileType);
            void Advise([In, MarshalAs(UnmanagedType.Interface)] object pfde, out uint pdwCookie);
            void Unadvise([In] uint dwCookie);
            void SetOptions([In] uint fos);
            void GetOptions(out uint pfos);
            void SetDefaultFolder([In, MarshalAs(UnmanagedType.Interface)] IShellItem psi);
            void SetFolder([In, MarshalAs(UnmanagedType.Interface)] IShellItem psi);
            void GetFolder([MarshalAs(UnmanagedType.Interface)] out IShellItem ppsi);
            void GetCurrentSelection([MarshalAs(UnmanagedType.Interface)] out IShellItem ppsi);
            void SetFileName([In, MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
            void SetTitle([In, MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            void SetOkButtonLabel([In, MarshalAs(UnmanagedType.LPWStr)] string pszText);
            void SetFileNameLabel([In, MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            void GetResult([MarshalAs(UnmanagedType.Interface)] out IShellItem ppsi);
            void AddPlace([In, MarshalAs(UnmanagedType.Interface)] IShellItem psi, int fdap);
            void SetDefaultExtension([In, MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
            void Close([MarshalAs(UnmanagedType.Error)] int hr);
            void SetClientGuid([In] ref Guid guid);
            void ClearClientData();
            void SetFilter([MarshalAs(UnmanagedType.Interface)] object pFilter);
        }

        /// <summary>
        /// Only GetDisplayName is called, but the earlier slots must stay declared to keep its
        /// vtable position.
        /// </summary>
        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid bhid, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppv);
            void GetParent([MarshalAs(UnmanagedType.Interface)] out IShellItem ppsi);
            void GetDisplayName(uint sigdnName, out IntPtr ppszName);
            void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
            void Compare([MarshalAs(UnmanagedType.Interface)] IShellItem psi, uint hint, out int piOrder);
        }

        /// <summary>
        /// Returns an HRESULT, 0 on success, with a shell item for the parsed path.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string pszPath, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem ppv);

        /// <summary>
        /// Opens the Vista-style open-file dialog in folder picker mode (Vista+).
        /// </summary>
        public static string ShowDialog(IWin32Window owner, string title, string initialPath = null, string initialFolderName = null)
        {
            // A null title becomes empty, which is then not set on the dialog. A cancel or any
            // failure returns null.
            string result;
            if (TryShowVistaDialog(owner, title ?? string.Empty, initialPath, initialFolderName, out result))
            {
                return result;
            }

            return null;
        }

        private static bool TryShowVistaDialog(IWin32Window owner, string title, string initialPath, string initialFolderName, out string selectedPath)
        {
            selectedPath = null;
            IFileDialog dialog = null;

            try
            {
                dialog = (IFileDialog)new FileOpenDialogRCW();

                uint options;
                dialog.GetOptions(out options);
                // FOS_PATHMUSTEXIST is left off when a folder name is proposed, so the dialog can
                // accept a name that does not exist yet.
                options |= FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM;
                if (String.IsNullOrWhiteSpace(initialFolderName))
                {
                    options |= FOS_PATHMUSTEXIST;
                }
                dialog.SetOptions(options);

                if (!String.IsNullOrWhiteSpace(title))
                {
                    dialog.SetTitle(title);
                }

                string folderTarget = null;
                string pendingFolderName = null;

                // When initialPath exists and initialPath plus initialFolderName already exists,
                // that folder opens directly. Otherwise the dialog opens at initialPath and the
                // name is proposed in the name box. If Path.Combine throws on invalid characters,
                // the name is proposed as well.
                if (!String.IsNullOrWhiteSpace(initialPath) && Directory.Exists(initialPath))
                {
                    if (!String.IsNullOrWhiteSpace(initialFolderName))
                    {
                        try
                        {
                            string existingTarget = Path.Combine(initialPath, initialFolderName);
                            if (Directory.Exists(existingTarget))
                                folderTarget = existingTarget;
                            else
                            {
                                folderTarget = initialPath;
                                pendingFolderName = initialFolderName;
                            }
                        }
                        catch
                        {
                            folderTarget = initialPath;
                            pendingFolderName = initialFolderName;
                        }
                    }
                    else
                    {
                        folderTarget = initialPath;
                    }
                }
                else if (!String.IsNullOrWhiteSpace(initialFolderName))
                {
                    pendingFolderName = initialFolderName;
                }

                if (!String.IsNullOrWhiteSpace(folderTarget))
                {
                    IShellItem folderShellItem;
                    // If the path cannot be parsed into a shell item, the dialog keeps its default
                    // folder.
                    int hr = SHCreateItemFromParsingName(folderTarget, IntPtr.Zero, typeof(IShellItem).GUID, out folderShellItem);
                    if (hr == 0 && folderShellItem != null)
                    {
                        dialog.SetFolder(folderShellItem);
                    }
                }

                if (!string.IsNullOrWhiteSpace(pendingFolderName))
                {
                    try
                    {
                        dialog.SetFileName(pendingFolderName);
                    }
                    catch
                    {
                        // Some shells ignore SetFileName when only folders are selectable.
                    }
                }

                // Any exception from reading owner.Handle is swallowed, and the dialog is then
                // shown unowned.
                IntPtr ownerHandle = IntPtr.Zero;
                try
                {
                    if (owner != null)
                    {
                        ownerHandle = owner.Handle;
                    }
                }
                catch
                {
                }

                // A nonzero HRESULT, including the one for cancel, means no selection.
                int showResult = dialog.Show(ownerHandle);
                if (showResult != 0)
                    return false;

                IShellItem result;
                dialog.GetResult(out result);
                if (result == null)
                    return false;

                IntPtr ptr;
                // The shell allocates this string with the COM task allocator, so it is freed with
                // FreeCoTaskMem right after copying.
                result.GetDisplayName(SIGDN_FILESYSPATH, out ptr);
                if (ptr == IntPtr.Zero)
                    return false;

                try
                {
                    selectedPath = Marshal.PtrToStringUni(ptr);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(ptr);
                }

                if (String.IsNullOrWhiteSpace(selectedPath))
                    return false;

                // When only folders are selectable, the dialog often returns the current
                // path and leaves the typed string in File name. Apply that typed value
                // only when the dialog fell back to the base directory (no row selection).
                if (!String.IsNullOrWhiteSpace(initialFolderName) && !String.IsNullOrWhiteSpace(initialPath))
                {
                    // Example: initialPath C:\Data and name Reports. If the user accepts while the
                    // dialog still shows C:\Data, the name box text (or Reports if it is empty) is
                    // trimmed of trailing dots and spaces. Path.GetFileName reduces it to its last
                    // segment, and appending it gives C:\Data\Reports. The comparison ignores only
                    // case, so C:\Data\ would not match.
                    if (String.Equals(selectedPath, initialPath, StringComparison.OrdinalIgnoreCase))
                    {
                        string fileName = null;
                        try
                        {
                            dialog.GetFileName(out fileName);
                        }
                        catch
                        {
                        }

                        if (String.IsNullOrWhiteSpace(fileName))
                        {
                            fileName = initialFolderName;
                        }

                        fileName = Path.GetFileName(fileName.Trim().TrimEnd('.', ' '));
                        if (!String.IsNullOrWhiteSpace(fileName))
                        {
                            try
                            {
                                selectedPath = Path.Combine(selectedPath, fileName);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                return !String.IsNullOrWhiteSpace(selectedPath);
            }
            catch (Exception)
            {
                // Without the shell's dialog (no COM shell, as under Mono) the Forms folder dialog asks.
                if (dialog != null)
                    return false;
                using (var fallback = new FolderBrowserDialog { Description = title, SelectedPath = initialPath ?? string.Empty })
                    selectedPath = fallback.ShowDialog(owner) == DialogResult.OK ? fallback.SelectedPath : null;
                return !String.IsNullOrWhiteSpace(selectedPath);
            }
            finally
            {
                // FinalReleaseComObject drops the runtime wrapper's hold on the native dialog at
                // once instead of waiting for finalization. Errors there are ignored.
                if (dialog != null)
                {
                    try
                    {
                        Marshal.FinalReleaseComObject(dialog);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
