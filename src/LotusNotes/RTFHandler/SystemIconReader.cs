using System;
using System.Drawing;
using System.Runtime.InteropServices;

using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    /// <summary>
    /// Provides static methods to read system icons for both folders and files.
    /// </summary>
    /// <example>
    /// <code>IconReader.GetFileIcon("c:\\general.xls", IconReader.IconSize.Small, false);</code>
    /// </example>
    public class IconReader
    {
        /// <summary>Options to specify the size of icons to return.</summary>
        public enum IconSize
        {
            /// <summary>Specify large icon - 32 pixels by 32 pixels.</summary>
            Large = 0,
            /// <summary>Specify small icon - 16 pixels by 16 pixels.</summary>
            Small = 1
        }
        /// <summary>Options to specify whether folders should be in the open or closed state.</summary>
        public enum FolderType
        {
            /// <summary>Specify open folder.</summary>
            Open = 0,
            /// <summary>Specify closed folder.</summary>
            Closed = 1
        }

        /// <summary>
        /// Returns an icon for a given file - indicated by the name parameter.
        /// </summary>
        /// <param name="name">Pathname for file.</param>
        /// <param name="size">Large or small</param>
        /// <param name="linkOverlay">Whether to include the link icon</param>
        /// <returns>System.Drawing.Icon</returns>
        public static System.Drawing.Icon GetFileIcon(string name, IconSize size, bool linkOverlay)
        {
            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();
            Icon icon = null;

            try
            {
                // SHGFI_USEFILEATTRIBUTES makes the shell choose the icon from the name and the
                // attribute passed, so the file need not exist.
                uint flags = Shell32.SHGFI_ICON | Shell32.SHGFI_USEFILEATTRIBUTES;

                if (linkOverlay)
                    flags += Shell32.SHGFI_LINKOVERLAY;

                /* Check the size specified for return. */
                if (IconSize.Small == size)
                {
                    flags += Shell32.SHGFI_SMALLICON;
                }

                Shell32.SHGetFileInfo(
                    name,                           // full path name of the file to 
                    Shell32.FILE_ATTRIBUTE_NORMAL,  // normal file type
                    ref shfi,                       // info about the object
                    (uint)Marshal.SizeOf(shfi),     // size of the structure
                    flags);                         // flags for the items we need


                // Copy (clone) the returned icon to a new object, thus allowing us to call 
                // DestroyIcon immediately
                icon = (Icon)(System.Drawing.Icon.FromHandle(shfi.hIcon)).Clone();
            }
            finally
            {
                /* Cleanup resources. */
                if (shfi.hIcon != IntPtr.Zero)
                {
                    User32.DestroyIcon(shfi.hIcon);
                }
            }

            /* Return the cloned Icon object. */
            return icon;
        }

        /// <summary>
        /// Used to access system folder icons.
        /// </summary>
        /// <param name="size">Specify large or small icons.</param>
        /// <param name="folderType">Specify open or closed FolderType.</param>
        /// <returns>System.Drawing.Icon</returns>
        public static System.Drawing.Icon GetFolderIcon(IconSize size, FolderType folderType)
        {
            uint flags = Shell32.SHGFI_ICON | Shell32.SHGFI_USEFILEATTRIBUTES;

            if (FolderType.Open == folderType)
            {
                flags += Shell32.SHGFI_OPENICON;
            }

            if (IconSize.Small == size)
            {
                flags += Shell32.SHGFI_SMALLICON;
            }

            // Get the folder icon
            Shell32.SHFILEINFO shfi = new Shell32.SHFILEINFO();
            // A null path with FILE_ATTRIBUTE_DIRECTORY and SHGFI_USEFILEATTRIBUTES gives the
            // generic folder icon, not the icon of any particular folder.
            Shell32.SHGetFileInfo(
                null,
                Shell32.FILE_ATTRIBUTE_DIRECTORY,
                ref shfi,
                (uint)Marshal.SizeOf(shfi),
                flags);
            Icon.FromHandle(shfi.hIcon);			// Get the small icon from the handle
            Icon icon = (Icon)(Icon.FromHandle(shfi.hIcon)).Clone();    // Now clone it
            User32.DestroyIcon(shfi.hIcon);

            return icon; // Return the cloned Icon
        }
    }

    public class User32
    {
        /// <summary>
        /// Returns nonzero on success; the callers here ignore the result.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "DestroyIcon")]
        public static extern int DestroyIcon(IntPtr hIcon);  //Cleans up resources
    }


    public class OLEObject
    {
        public OLEObject(string name)
        {
            Name = name;
            // Every new object starts with IsRequiredORC set to true.
            IsRequiredORC = true;
        }

        public string Name { get; set; }
        public bool IsRequiredORC { get; set; }

    }
}
