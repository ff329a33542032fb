/*
 * Holds the state for the USB page, the system pick page and ISO generation, and declares the
 * Win32 calls the USB code uses for mount points, file attributes, raw disk I/O and setting-change
 * broadcasts. The letter-to-model and letter-to-disk caches are static, so every form instance
 * shares them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    // USB page (4), system pick (5) and ISO state, with the Win32 calls the USB code uses.
    public partial class MainForm
    {
        static volatile Dictionary<char, string> _usbExtCache;      // 盘符 -> 型号
        /// <summary>
        /// Volatile reference so that a scan thread sees a newly assigned map; a null value makes
        /// UsbFastCollect query disk numbers itself.
        /// </summary>
        static volatile Dictionary<char, int> _usbDiskMapCache;     // 盘符 -> 物理磁盘号
        static volatile bool _usbWmiBusy;
        /// <summary>
        /// _usbShowAtScan is a copy of _usbShowRemovable taken at the start of each scan, so the
        /// results match the toggle they were collected under.
        /// </summary>
        bool _usbShowRemovable, _usbShowAtScan, _usbExfat, _fmtDrop;
        int _usbSysScroll;
        OsEntry _usbSysEntry;
        /// <summary>
        /// _usbScanWork is cleared when UsbScanWorker exits; _usbScanPending asks that worker for
        /// one more pass.
        /// </summary>
        volatile bool _usbMaking, _usbScanWork, _usbScanPending;
        int _usbPaintPending, _usbDirty, _usbApplyCount;
        int _usbUserPickTick, _usbScanTick;
        bool _usbFresh, _usbAllReadySaid;
        bool _isoEnabled, _isoBar, _hoverRefresh, _peLocalInstalled;
        /// <summary>
        /// 0 or 1, set with Interlocked.Exchange so that only one no-letter scan is queued at a
        /// time.
        /// </summary>
        int _usbNoLetterBusy;
        Panel _isoBarPanel;                                       // ISO 路径框 + 生成按钮
        string PeWimPath = "";                                   // 制作时 PE wim 的本地路径

        const string AutoRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
        const string AutoRunValueName = "NoDriveTypeAutoRun";
        const int UsbUserPickGraceMs = 8000;
        /// <summary>
        /// Name of the read-only notice file written to the root of the boot partition.
        /// </summary>
        const string UsbBootWarnFileName = "此目录文件为PE引导重要文件，请勿删除！.txt";
        /// <summary>
        /// First hint shown on the wait form when USB creation starts.
        /// </summary>
        const string UsbHintPreparing = "准备中，请勿拔出U盘";
        /// <summary>
        /// Standard Win32 message that tells windows a system setting has changed.
        /// </summary>
        const int WM_SETTINGCHANGE = 0x001A;

        [DllImport("kernel32.dll")]
        static extern uint SetErrorMode(uint mode);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetVolumeMountPointW(string mountPoint, string volumeName);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool DeleteVolumeMountPointW(string mountPoint);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFileAttributesW(string path);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetFileAttributesW(string path, uint attributes);
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr DiskCreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        static extern bool DiskDeviceIoControl(IntPtr h, uint code, IntPtr inBuf, uint inSize, IntPtr outBuf, uint outSize, out uint returned, IntPtr overlapped);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        static extern bool DiskCloseHandle(IntPtr h);
    }
}
