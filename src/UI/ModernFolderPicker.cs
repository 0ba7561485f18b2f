/*
 * Shows the Windows folder-selection dialog through COM and returns the chosen file-system path,
 * or null when the user cancels, the dialog cannot be created, or a call fails. Pick creates the
 * dialog object and puts it into folder mode. It applies the title and an optional start folder
 * through SetStartFolder, shows the dialog modally over the owner window and reads the result back
 * as a path string. COM objects are released in finally blocks and errors are logged, not thrown,
 * so callers only check for null.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    internal static class ModernFolderPicker
    {
        /// <summary>
        /// COM binds these methods by position in the interface's function table, so the
        /// declarations must keep this exact order, with Show from the base modal-window interface
        /// first; reordering or dropping one would call a different native method.
        /// </summary>
        [ComImport]
        [Guid("42F85136-DB7E-439C-85F1-E4075D135FC8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            /// <summary>
            /// PreserveSig hands back the raw HRESULT instead of throwing, so a cancelled dialog
            /// arrives as a non-zero value that Pick treats as no selection.
            /// </summary>
            [PreserveSig]
            int Show(IntPtr parent);
            void SetFileTypes(uint fileTypeCount, IntPtr filterSpec);
            void SetFileTypeIndex(uint fileType);
            void GetFileTypeIndex(out uint fileType);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem folder);
            void SetFolder(IShellItem folder);
            void GetFolder(out IShellItem folder);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
            void AddPlace(IShellItem place, int order);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
            void Close([MarshalAs(UnmanagedType.Error)] int result);
            void SetClientGuid(ref Guid client);
            void ClearClientData();
            void SetFilter(IntPtr filter);
        }

        /// <summary>
        /// These members must also stay in native order; GetDisplayName is the one Pick calls.
        /// </summary>
        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid interfaceId, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
            void GetAttributes(uint mask, out uint attributes);
            void Compare(IShellItem other, uint hint, out int order);
        }

        /// <summary>
        /// Reports failure through its HRESULT rather than an exception; LPStruct passes the Guid
        /// by pointer as the native signature expects.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            string path,
            IntPtr bindContext,
            [MarshalAs(UnmanagedType.LPStruct)] Guid interfaceId,
            out IShellItem item);

        private static readonly Guid CLSID_FileOpenDialog = new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7");
        private static readonly Guid IID_IShellItem = new Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE");
        /// <summary>
        /// These bits are OR-ed onto the dialog's existing options: folders instead of files,
        /// file-system items only, and the chosen path must exist.
        /// </summary>
        private const uint FOS_PICKFOLDERS = 0x00000020;
        private const uint FOS_FORCEFILESYSTEM = 0x00000040;
        private const uint FOS_PATHMUSTEXIST = 0x00000800;
        private const uint SIGDN_FILESYSPATH = 0x80058000;

        public static string Pick(IntPtr owner, string title, string startFolder)
        {
            // Declared outside the try so the finally can release the dialog whether Pick returns
            // early, succeeds or throws.
            object rcw = null;
            try
            {
                // A null type means the class cannot be created here, and Pick returns null
                // without showing anything.
                var dialogType = Type.GetTypeFromCLSID(CLSID_FileOpenDialog);
                if (dialogType == null)
                    return null;

                rcw = Activator.CreateInstance(dialogType);
                var dialog = (IFileDialog)rcw;
                // The current options are read first so the defaults the dialog already has are
                // kept when the new bits are added.
                dialog.GetOptions(out uint options);
                dialog.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
                dialog.SetTitle(title);
                SetStartFolder(dialog, startFolder);

                // Zero means the user confirmed a folder; anything else, cancel included, yields
                // null before GetResult is touched.
                if (dialog.Show(owner) != 0)
                    return null;

                dialog.GetResult(out var item);
                if (item == null)
                    return null;

                try
                {
                    item.GetDisplayName(SIGDN_FILESYSPATH, out string path);
                    // An empty path is turned into null so callers have a single value meaning
                    // nothing was picked.
                    return string.IsNullOrEmpty(path) ? null : path;
                }
                finally
                {
                    // The shell item is released even when GetDisplayName throws; the outer catch
                    // then logs and returns null.
                    Marshal.ReleaseComObject(item);
                }
            }
            catch (Exception ex)
            {
                Log.Error("ModernFolderPicker.Pick", ex);
                return null;
            }
            finally
            {
                if (rcw != null && Marshal.IsComObject(rcw))
                {
                    // Release failures are swallowed so cleanup cannot replace the method's result
                    // with an exception.
                    try { Marshal.ReleaseComObject(rcw); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Points the dialog at folder only when it names an existing directory; any failure leaves
        /// the dialog's own start location and is logged rather than thrown, so Pick still goes on
        /// to Show.
        /// </summary>
        private static void SetStartFolder(IFileDialog dialog, string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
                return;

            IShellItem item = null;
            try
            {
                if (!System.IO.Directory.Exists(folder))
                    return;
                // A non-zero HRESULT or a null item means the path could not become a shell item,
                // so the start folder is skipped.
                if (SHCreateItemFromParsingName(folder, IntPtr.Zero, IID_IShellItem, out item) != 0 || item == null)
                    return;
                // SetFolder, unlike SetDefaultFolder, opens the dialog in this folder even if it
                // would otherwise reopen a remembered one.
                dialog.SetFolder(item);
            }
            catch (Exception ex)
            {
                Log.Error("ModernFolderPicker.SetStartFolder", ex);
            }
            finally
            {
                if (item != null)
                {
                    try { Marshal.ReleaseComObject(item); }
                    catch { }
                }
            }
        }
    }
}
