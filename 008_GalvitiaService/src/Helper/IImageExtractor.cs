using System;
using System.Runtime.InteropServices;

namespace Galvitia.Service.Helper
{
    /// <summary>
    /// Defines the size of icon you would like.
    /// These are the indexes of icons in that image list.
    /// </summary>
    /// <see cref="http://msdn.microsoft.com/en-us/library/bb762185%28VS.85%29.aspx"/>
    public enum IconSizeEnum
    {
        /// <summary>
        /// The icon is 16x16 pixels in size.
        /// </summary>
        SmallIcon16 = 0x1,

        /// <summary>
        /// The icon is 32x32 pixels in size.
        /// </summary>
        MediumIcon32 = 0x0,

        /// <summary>
        /// The icon.
        /// </summary>
        LargeIcon48 = 0x2,

        /// <summary>
        /// The icon.
        /// </summary>
        ExtraLargeIcon = 0x4
    }

    /// <summary>
    /// Defines information about a file object.
    /// </summary>
    /// <see cref="http://msdn.microsoft.com/en-us/library/bb759792%28VS.85%29.aspx"/>
    public struct SHFILEINFO
    {
        /// <summary>
        /// A handle to the icon that represents the file.
        /// </summary>
        public IntPtr hIcon;

        /// <summary>
        ///  The index of the icon image within the system image list.
        /// </summary>
        public int iIcon;

        /// <summary>
        /// An array of values that indicates the attributes of the file object.
        /// </summary>
        public uint dwAttributes;

        /// <summary>
        /// A string that contains the name of the file as it appears in the Windows Shell.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;

        /// <summary>
        /// A string that describes the type of file.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szTypeName;
    }

    /// <summary>
    /// This interface allows you to retrieve large icons!
    /// It gets the image list that holds the icons and asks
    /// for the bitmap from the image list, based on the
    /// index to the icon.
    /// </summary>
    /// <see cref="http://msdn.microsoft.com/en-us/library/bb762185%28VS.85%29.aspx"/>
    [ComImport]
    [Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IImageList
    {
        /// <summary>
        /// This is a COM vtable interface, so methods must stay in native declaration order.
        /// Inserting or reordering any method before GetIcon shifts its slot and calls the wrong
        /// function.
        /// </summary>
        [PreserveSig]
        int Add(
              IntPtr hbmImage,
              IntPtr hbmMask,
              ref int pi);
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, so callers must check it.
        /// </summary>
        [PreserveSig]
        int ReplaceIcon(
              int i,
              IntPtr hicon,
              ref int pi);
        [PreserveSig]
        int SetOverlayImage(
              int iImage,
              int iOverlay);
        [PreserveSig]
        int Replace(
              int i,
              IntPtr hbmImage,
              IntPtr hbmMask);
        [PreserveSig]
        int AddMasked(
              IntPtr hbmImage,
              int crMask,
              ref int pi);
        /// <summary>
        /// The struct is passed by ref and must match the native layout field for field.
        /// </summary>
        [PreserveSig]
        int Draw(
              ref IMAGELISTDRAWPARAMS pimldp);
        [PreserveSig]
        int Remove(
              int i);
        /// <summary>
        /// Declared last, so the slot order above it is what makes this call land on the native
        /// GetIcon. On success, picon receives an icon handle that the caller owns.
        /// </summary>
        [PreserveSig]
        int GetIcon(
              int i,
              int flags,
              ref IntPtr picon);

        // rest of the interface is omitted as we are interested to use only the GetIcon function of the interface
    }

    /// <summary>
    /// Required structure used in the GetIcon function through the IImageList interface
    /// </summary>
    /// <see cref="http://msdn.microsoft.com/en-us/library/bb762179%28VS.85%29.aspx"/>
    public struct IMAGELISTDRAWPARAMS
    {
        /// <summary>
        /// Win32 convention is to set this to the struct's marshaled size before the call.
        /// </summary>
        public int cbSize;
        public IntPtr himl;
        public int i;
        public IntPtr hdcDst;
        public int x;
        public int y;
        public int cx;
        public int cy;
        public int xBitmap;
        public int yBitmap;
        public int rgbBk;
        public int rgbFg;
        public int fStyle;
        public int dwRop;
        public int fState;
        public int Frame;
        public int crEffect;
    }
}
