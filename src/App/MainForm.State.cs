/*
 * Holds the main form's shared state: the index that picks which page is drawn, the install engine
 * and its worker thread, progress and pause flags shared with that thread, hover flags for the
 * custom-drawn buttons, and the ticked state of the data-backup checkboxes. It also declares the
 * Win32 calls the form uses: dragging a window, adjusting a process token privilege and reading a
 * firmware environment variable.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    // MainForm state: current page, engine, hover flags, gates, and the Win32 calls the form uses.
    public partial class MainForm
    {
        int _page, _cat;                                    // 0 主页 1 选择系统 2 下载 3 PE 4 U盘 5 U盘选系统 6 备份还原 7 资料备份
        InstallEngine _engine;
        Thread _engineThread;
        /// <summary>
        /// Volatile so that a read on one thread sees the latest write from another without a lock;
        /// they are independent flags, so a check followed by a set on one of them is not atomic.
        /// </summary>
        volatile bool _paused, _aborting, _verifying, _engineDone;
        volatile int _progPct;
        bool _homeReady, _hwDone, _netOk;
        bool _hoverInstall, _hoverPE, _hoverPath, _hoverDir, _hoverManual, _hoverOptMoreSet;
        bool _hoverBkBtnBackup, _hoverBkBtnRestore, _hoverBkPathL, _hoverBkPathR;
        bool _hoverDbBtnBackup, _hoverDbBtnRestore, _hoverDbPathL, _hoverDbPathR;
        /// <summary>
        /// All six data-backup checkboxes start ticked, three for the left column (L) and three for
        /// the right (R).
        /// </summary>
        bool _dbChkDocL = true, _dbChkDeskL = true, _dbChkFavL = true;
        bool _dbChkDocR = true, _dbChkDeskR = true, _dbChkFavR = true;
        System.Windows.Forms.Timer _blTimer;
        BitLockerHelper.BlReport _blReport;
        volatile bool _blPolling, _blDoneNotified;
        bool _vipHoverLock;
        int _vipLastTick, _vipLastX, _vipLastY;
        int _verDblTick, _verDblX, _verDblY;
        int _optMorePowerPlan;
        volatile bool _rebootInProgress;
        Rectangle _paintClip;

        // VIP 口令门: 服务端下发了密码才启用
        bool VipGateOn { get { return !string.IsNullOrEmpty(_vipPwd); } }

        const int DbPathTextL = 80, DbPathTextR = 478;      // 路径框内文字起点 x (左/右列)

        /// <summary>
        /// Standard Win32 message and hit-test codes; sending WM_NCLBUTTONDOWN with HTCAPTION after
        /// ReleaseCapture makes Windows treat the press as a title-bar drag.
        /// </summary>
        const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
        /// <summary>
        /// Win32 last-error values; only the imports declared with SetLastError = true keep one for
        /// Marshal.GetLastWin32Error to read.
        /// </summary>
        const uint ERR_NOT_FOUND = 203, ERR_INSUFFICIENT_BUFFER = 122, ERR_CALL_NOT_IMPLEMENTED = 120;

        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool LookupPrivilegeValue(string systemName, string name, out Luid luid);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll, ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);
        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Returns the number of bytes written into buffer, or 0 on failure; Windows allows this
        /// read only once the process token holds the system-environment privilege.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern uint GetFirmwareEnvironmentVariableW(string name, string guid, byte[] buffer, uint size);
    }
}
