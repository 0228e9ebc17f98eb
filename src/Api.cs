/*
 * Declares Win32 entry points and message constants for extracting icons, sending window messages
 * such as system move commands, reading special-folder paths and moving the cursor.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace SELDABEX
{
    static class Api
    {
        /// <summary>
        /// Writes icon handles from lpszFile, starting at nIconIndex, into the two arrays and
        /// returns a count. The caller must release the handles it receives.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "ExtractIconEx")]
        public static extern uint ExtractIconEx(
        string lpszFile,int nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, uint nIcons);

        //用于移动窗体
        public const Int32 WM_SYSCOMMAND = 0x0112;
        public const Int32 WM_MOVING = 534;
        public const Int32 SC_MOVE = 0xF010;
        public const int TCAPTION = 0x2;
        public const int HTCAPTION = 0x2;
        public const int WM_NCHITTEST = 0x0084;
        public const int HTCLIENT = 0x1;
        public const int SC_MAXIMIZE = 0xF030;
        public const int SC_MINIMIZE = 61472;
        /// <summary>
        /// 使系统思考在鼠标当前位置有工作正在繼续使可继续拖动窗体
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        /// <summary>
        /// 发送当前窗体的消息
        /// </summary>
        /// <param name="hwnd">当前窗口句柄</param>
        /// <param name="wMsg">信息</param>
        /// <param name="wParam">消息参数值</param>
        /// <param name="lParam">消息参数值</param>
        [DllImport("user32.dll")]
        public static extern bool SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);

        /// <summary>
        /// Writes the folder path into lpszPath, which needs room for MAX_PATH characters. A return
        /// value of 0 (S_OK) means success.
        /// </summary>
        [DllImport("shfolder.dll", CharSet = CharSet.Auto)]
        public static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, int dwFlags, System.Text.StringBuilder lpszPath);

        /// <summary> 
        /// 更改光标的位置 
        /// </summary> 
        /// <param name="x">坐标x</param> 
        /// <param name="y">坐标y</param> 
        [DllImport("User32")]
        public extern static int SetCursorPos(int x, int y);
    }
}
