using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Galvitia.Service.Helper
{
    /// <summary>
    /// Shell icons for the cloud browsers: the system image list's icon for a file extension or for a folder.
    /// </summary>
    public static class ShellEx
    {
        private const uint SHGFI_SYSICONINDEX = 0x4000;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        private const int ILD_TRANSPARENT = 0x1;
        private static Guid IID_IImageList = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("shell32.dll", EntryPoint = "#727")]
        private static extern int SHGetImageList(int iImageList, ref Guid riid, out IImageList ppv);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// The icon Windows shows for files with this extension (".pdf"); the file need not exist.
        /// </summary>
        public static ImageSource GetFileIconFromExtension(string extension, IconSizeEnum size)
        {
            return GetIcon("file" + extension, FILE_ATTRIBUTE_NORMAL, size);
        }

        public static ImageSource GetFolderIcon(IconSizeEnum size)
        {
            return GetIcon("folder", FILE_ATTRIBUTE_DIRECTORY, size);
        }

        private static ImageSource GetIcon(string path, uint attributes, IconSizeEnum size)
        {
            var shinfo = new SHFILEINFO();
            SHGetFileInfo(path, attributes, ref shinfo, (uint)Marshal.SizeOf(shinfo), SHGFI_SYSICONINDEX | SHGFI_USEFILEATTRIBUTES);

            var hIcon = IntPtr.Zero;
            if (SHGetImageList((int)size, ref IID_IImageList, out var imageList) != 0 || imageList.GetIcon(shinfo.iIcon, ILD_TRANSPARENT, ref hIcon) != 0)
            {
                return null;
            }

            try
            {
                var icon = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                icon.Freeze();
                return icon;
            }
            finally
            {
                DestroyIcon(hIcon);
            }
        }
    }
}
