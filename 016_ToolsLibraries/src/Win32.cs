/*
 * Wraps the user32 window-style and window-move calls. SetWindowLong chooses between the 32-bit
 * export and the pointer-sized export by process bitness, and converts a real failure into a
 * Win32Exception.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace ToolsLibraries
{
    public class Win32
    {
        /// <summary>
        /// Used as nIndex to read or write a window's extended style, in which WS_EX_TOOLWINDOW is
        /// one flag bit.
        /// </summary>
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_TOOLWINDOW = 0x00000080;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        public static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("kernel32.dll", EntryPoint = "SetLastError")]
        public static extern void SetLastError(int dwErrorCode);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr IntSetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern Int32 IntSetWindowLong(IntPtr hWnd, int nIndex, Int32 dwNewLong);

        [DllImport("user32.dll", EntryPoint = "MoveWindow", SetLastError = true)]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        public static IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            Int32 lastErr = 0;
            IntPtr result = IntPtr.Zero;

            SetLastError(0);
            // Win32 SetWindowLong doesn't clear error on success
            if (IntPtr.Size == 4)
            {
                // A 32-bit user32 does not export SetWindowLongPtr, so the value is narrowed to
                // Int32 for SetWindowLong.
                Int32 tempResult = IntSetWindowLong(hWnd, nIndex, IntPtrToInt32(dwNewLong));
                // The error code is read straight after the call, before another call can
                // overwrite it.
                lastErr = Marshal.GetLastWin32Error();
                result = new IntPtr(tempResult);
            }
            else
            {
                result = IntSetWindowLongPtr(hWnd, nIndex, dwNewLong);
                lastErr = Marshal.GetLastWin32Error();
            }

            // Zero is also a valid previous value, so only zero together with a nonzero error code
            // counts as failure.
            if ((result == IntPtr.Zero) && (lastErr != 0))
            {
                throw new Win32Exception(lastErr);
            }

            return result;
        }

        private static int IntPtrToInt32(IntPtr intPtr)
        {
            // The unchecked cast keeps the low 32 bits, so a value above Int32.MaxValue wraps to a
            // negative number instead of throwing OverflowException.
            return unchecked((int)intPtr.ToInt64());
        }
    }
}
