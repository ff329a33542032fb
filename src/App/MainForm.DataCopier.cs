/*
 * Holds the colours, layout rectangles and lookup tables that MainForm draws with, plus
 * DataCopier, which backs up or restores a set of folders. A caller builds DataCopier with a root
 * folder and parallel lists of item names and folder paths, then calls Work, and afterwards reads
 * Ok, Err, Files and the skip counters. Cancel sets a volatile flag, so another thread can stop
 * Work between files. Work first scans every item to count files and bytes. For a backup it then
 * checks free space on the root's drive, and finally copies each tree, sending progress text out
 * through two callbacks. Paths of 240 characters or more get the \\?\ form and go through kernel32
 * calls instead of System.IO.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace ValriNo.App
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// ClrAccent and ClrBkBlue hold the same RGB value, as do ClrLabel and ClrDbLabel, so
        /// changing one of a pair leaves its twin as it was.
        /// </summary>
        static readonly Color ClrPageBg     = Color.FromArgb(237, 237, 237);
        static readonly Color ClrSideBg     = Color.FromArgb(217, 217, 217);
        static readonly Color ClrLabel      = Color.FromArgb(102, 102, 102);
        static readonly Color ClrValue      = Color.FromArgb(33, 33, 33);
        static readonly Color ClrAccent     = Color.FromArgb(7, 140, 245);
        static readonly Color ClrRowSel     = Color.FromArgb(151, 209, 237);
        static readonly Color ClrTabSel     = Color.FromArgb(213, 231, 219);
        static readonly Color ClrBtnBlue    = Color.FromArgb(56, 172, 231);
        static readonly Color ClrTextDark   = Color.FromArgb(52, 52, 52);
        static readonly Color ClrTextGray   = Color.FromArgb(163, 161, 162);
        /// <summary>
        /// Has four entries, the same count as NavRects.
        /// </summary>
        static readonly Color[] NavIconColors = {
            Color.FromArgb(0, 116, 214), Color.FromArgb(0, 158, 106),
            Color.FromArgb(242, 138, 34), Color.FromArgb(108, 96, 205)
        };
        /// <summary>
        /// Rectangles are (x, y, width, height); RcFmtList starts at y 254, two pixels below the
        /// bottom of RcFmtBox (224 + 28 = 252).
        /// </summary>
        static readonly Rectangle RcFmtLabel = new Rectangle(680, 198, 130, 20);
        static readonly Rectangle RcFmtBox    = new Rectangle(680, 224, 88, 28);
        static readonly Rectangle RcFmtList   = new Rectangle(680, 254, 88, 56);
        static readonly Rectangle RcRefreshBtn = new Rectangle(680, 322, 88, 28);
        static readonly Rectangle RcVipSysLabel = new Rectangle(50, 215, 68, 20);
        static readonly Rectangle RcAdminVer  = new Rectangle(800, 558, 100, 20);
        static readonly Rectangle RcSoftVer   = new Rectangle(800, 552, 100, 22);

        /// <summary>
        /// Streams added here stay reachable through this static list for as long as they remain in
        /// it.
        /// </summary>
        static readonly List<MemoryStream> KeepStreams = new List<MemoryStream>();
        /// <summary>
        /// Static, so cached bitmaps are shared by every MainForm; keys use the default comparer
        /// and are case-sensitive.
        /// </summary>
        static readonly Dictionary<string, Bitmap> OsLogoCache = new Dictionary<string, Bitmap>();
        static readonly Rectangle RcVipInput  = new Rectangle(550, 470, 152, 26);
        static readonly Rectangle RcVipLock   = new Rectangle(710, 470, 26, 26);
        static string GenIsoLastErr = "";
        static readonly Rectangle RcSysBack     = new Rectangle(20, 138, 78, 30);
        /// <summary>
        /// RcSysWith and RcSysPeOnly are the same 210x54 size, side by side with a 20 pixel gap
        /// (180 + 210 = 390, next at 410).
        /// </summary>
        static readonly Rectangle RcSysWith     = new Rectangle(180, 498, 210, 54);
        static readonly Rectangle RcSysPeOnly   = new Rectangle(410, 498, 210, 54);
        static readonly Rectangle RcBkFmtGho    = new Rectangle(154, 330, 54, 20);
        static readonly Rectangle RcBkFmtWim    = new Rectangle(216, 330, 54, 20);
        static readonly Rectangle RcBkPathL     = new Rectangle(30, 356, 299, 41);
        static readonly Rectangle RcBkFolderL   = new Rectangle(345, 362, 32, 28);
        static readonly Rectangle RcBkPathR     = new Rectangle(431, 356, 299, 41);
        static readonly Rectangle RcBkFolderR   = new Rectangle(746, 362, 32, 28);
        /// <summary>
        /// A one-pixel-wide vertical line at x 400, the middle of the 800-wide RcContent area,
        /// splitting the left and right halves.
        /// </summary>
        static readonly Rectangle RcBkDivider   = new Rectangle(400, 228, 1, 194);
        static readonly Rectangle RcBkChkDrv    = new Rectangle(480, 403, 128, 22);
        static readonly Rectangle RcBkAuto      = new Rectangle(301, 476, 100, 22);
        static readonly Rectangle RcBkManual    = new Rectangle(406, 476, 100, 22);
        static readonly Rectangle RcBkPe7       = new Rectangle(301, 516, 66, 22);
        static readonly Rectangle RcBkPe10      = new Rectangle(366, 516, 70, 22);
        /// <summary>
        /// Same rectangles as RcDbBtnBackup and RcDbBtnRestore further down; moving one pair does
        /// not move the other.
        /// </summary>
        static readonly Rectangle RcBkBtnBackup = new Rectangle(130, 460, 150, 40);
        static readonly Rectangle RcBkBtnRestore= new Rectangle(530, 460, 150, 40);
        static readonly Color ClrBkGreen  = Color.FromArgb(5, 133, 0);
        static readonly Color ClrBkDesc   = Color.FromArgb(108, 108, 108);
        static readonly Color ClrBkBlue   = Color.FromArgb(7, 140, 245);
        static readonly Color ClrBkOrange = Color.FromArgb(240, 143, 4);
        static readonly Color ClrBkTitleL = Color.FromArgb(74, 144, 196);
        static readonly Color ClrBkTitleR = Color.FromArgb(200, 164, 92);
        static readonly Color ClrBkBorder = Color.FromArgb(192, 192, 192);
        static readonly Color ClrBkPlate  = Color.FromArgb(224, 224, 224);
        static readonly Color ClrBkPlateIcon = Color.FromArgb(168, 168, 168);
        static readonly Color ClrBkPathText = Color.FromArgb(81, 81, 81);
        static readonly Color ClrBkPlaceholder = Color.FromArgb(200, 200, 200);
        static readonly Color ClrBkMark   = Color.FromArgb(51, 51, 51);
        static readonly Color ClrBkDisabled = Color.FromArgb(206, 206, 206);
        static readonly Color ClrDbDivider = Color.FromArgb(210, 210, 210);
        static readonly Color ClrDbChkBorder = Color.FromArgb(178, 178, 178);
        static readonly Color ClrDbLabel  = Color.FromArgb(102, 102, 102);
        static readonly Color ClrDbIcon   = Color.FromArgb(165, 165, 165);
        static readonly Rectangle RcDbDivider   = new Rectangle(400, 223, 1, 258);
        static readonly Rectangle RcDbTitleL    = new Rectangle(32, 218, 220, 40);
        static readonly Rectangle RcDbTitleR    = new Rectangle(430, 218, 220, 40);
        /// <summary>
        /// Check boxes are 13x13; each text rectangle starts just right of its box (32 + 13 = 45,
        /// text at 52) and a few pixels higher.
        /// </summary>
        static readonly Rectangle RcDbChkDocL   = new Rectangle(32, 290, 13, 13);
        static readonly Rectangle RcDbChkDeskL  = new Rectangle(202, 290, 13, 13);
        static readonly Rectangle RcDbChkFavL   = new Rectangle(32, 318, 13, 13);
        static readonly Rectangle RcDbTxtDocL   = new Rectangle(52, 284, 120, 20);
        static readonly Rectangle RcDbTxtDeskL  = new Rectangle(222, 284, 130, 20);
        static readonly Rectangle RcDbTxtFavL   = new Rectangle(52, 313, 120, 20);
        /// <summary>
        /// The right column repeats the left one shifted about 398 pixels (430 vs 32, 600 vs 202).
        /// </summary>
        static readonly Rectangle RcDbChkDocR   = new Rectangle(430, 290, 13, 13);
        static readonly Rectangle RcDbChkDeskR  = new Rectangle(600, 290, 13, 13);
        static readonly Rectangle RcDbChkFavR   = new Rectangle(430, 318, 13, 13);
        static readonly Rectangle RcDbTxtDocR   = new Rectangle(449, 284, 120, 20);
        static readonly Rectangle RcDbTxtDeskR  = new Rectangle(619, 284, 130, 20);
        static readonly Rectangle RcDbTxtFavR   = new Rectangle(449, 313, 120, 20);
        static readonly Rectangle RcDbPathL     = new Rectangle(30, 357, 300, 46);
        static readonly Rectangle RcDbPathR     = new Rectangle(426, 357, 300, 46);
        /// <summary>
        /// Each plate sits one pixel inside its path box (31 vs 30, 358 vs 357) and is two pixels
        /// shorter (44 vs 46).
        /// </summary>
        static readonly Rectangle RcDbPlateL    = new Rectangle(31, 358, 40, 44);
        static readonly Rectangle RcDbPlateR    = new Rectangle(427, 358, 40, 44);
        static readonly Rectangle RcDbIcoInL    = new Rectangle(39, 366, 24, 24);
        static readonly Rectangle RcDbIcoInR    = new Rectangle(434, 370, 25, 18);
        static readonly Rectangle RcDbFolderL   = new Rectangle(350, 364, 25, 22);
        static readonly Rectangle RcDbFolderR   = new Rectangle(750, 364, 25, 22);
        static readonly Rectangle RcDbChkOvrL   = new Rectangle(50, 413, 13, 13);
        static readonly Rectangle RcDbChkOvrR   = new Rectangle(450, 413, 13, 13);
        static readonly Rectangle RcDbTxtOvrL   = new Rectangle(66, 410, 150, 20);
        static readonly Rectangle RcDbTxtOvrR   = new Rectangle(466, 410, 150, 20);
        static readonly Rectangle RcDbBtnBackup = new Rectangle(130, 460, 150, 40);
        static readonly Rectangle RcDbBtnRestore= new Rectangle(530, 460, 150, 40);

        /// <summary>
        /// Static and internal, so every form in the assembly shares one set of cached Font objects
        /// keyed by string.
        /// </summary>
        internal static readonly Dictionary<string, Font> _uiFontCache = new Dictionary<string, Font>();

        /// <summary>
        /// Four Windows version labels followed by a final 其它 (other) entry, five in all.
        /// </summary>
        static readonly string[] CatNames = { "WIN10", "WIN11", "WIN8", "WIN7", "其它" };
        static readonly string[] PeNames = { "7PE", "10PE" };
        /// <summary>
        /// PeKeys and PeNames each have two entries in matching positions: "7PE" with "km7pe",
        /// "10PE" with "km10pe".
        /// </summary>
        static readonly string[] PeKeys = { "km7pe", "km10pe" };

        /// <summary>
        /// Four 100x100 squares stacked in one column at x 800, covering y 50 to 450.
        /// </summary>
        static readonly Rectangle[] NavRects = new Rectangle[]
        {
            new Rectangle(800,  50, 100, 100),
            new Rectangle(800, 150, 100, 100),
            new Rectangle(800, 250, 100, 100),
            new Rectangle(800, 350, 100, 100),
        };
        /// <summary>
        /// The two 28x24 boxes touch, and RcClose ends at x 900 (872 + 28), the right edge of the
        /// layout.
        /// </summary>
        static readonly Rectangle RcMin = new Rectangle(844, 0, 28, 24);
        static readonly Rectangle RcClose = new Rectangle(872, 0, 28, 24);
        static readonly Rectangle RcSite = new Rectangle(813, 475, 74, 22);
        static readonly Rectangle RcFeedback = new Rectangle(813, 514, 74, 22);
        static readonly Rectangle RcUpdateHint = new Rectangle(150, 146, 500, 30);
        static readonly Rectangle RcOptMoreSet = new Rectangle(718, 158, 40, 26);
        static readonly Rectangle RcInstall = new Rectangle(540, 250, 210, 65);
        static readonly Rectangle RcPE = new Rectangle(540, 350, 210, 65);
        static readonly Rectangle RcDownloadDirValue = new Rectangle(122, 455, 330, 20);
        static readonly Rectangle RcBack = new Rectangle(20, 150, 78, 31);
        static readonly Rectangle RcContent = new Rectangle(0, 120, 800, 460);
        static readonly Rectangle RcUsbListBox = new Rectangle(130, 150, 540, 210);
        static readonly Rectangle RcPauseBtn = new Rectangle(475, 467, 124, 38);
        static readonly Rectangle RcReselect = new Rectangle(620, 467, 124, 38);
        static readonly Rectangle RcAutoReboot = new Rectangle(100, 380, 160, 30);
        static readonly Rectangle RcPathValue = new Rectangle(160, 348, 150, 22);
        static bool _diagReset = false;

        static int _autoRunSuppressDepth = 0;
        static bool _autoRunHadValue = false;
        static int _autoRunOldValue = 0;
        /// <summary>
        /// 0xFFFF is the Win32 HWND_BROADCAST value, which sends a message to all top-level
        /// windows.
        /// </summary>
        static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        /// <summary>
        /// Ordinal comparison means a status must match character for character, so the "100%"
        /// forms are listed separately from the "..." forms.
        /// </summary>
        static readonly HashSet<string> UsbHiddenStatus = new HashSet<string>(StringComparer.Ordinal)
        {
            "正在复制增强包到U盘(pesoft.dat)...",
            "正在准备 MBR 启动菜单(grub4dos)...",
            "正在准备引导分区(记录卷标识)...",
            "正在写入PE增强包(隐藏)...",
            "正在隐藏引导分区文件...",
            "正在写入引导盘提示文本...",
            "正在复制工具 Gongju到U盘...",
            "正在复制工具 Gongju#2到U盘...",
            "正在复制工具 Gongju#3到U盘...",
            "正在复制工具 Gongju#4到U盘...",
            "正在复制工具 Gongju到U盘 100%",
            "正在复制工具 Gongju#2到U盘 100%",
            "正在复制工具 Gongju#3到U盘 100%",
            "正在复制工具 Gongju#4到U盘 100%",
        };

        /// <summary>
        /// Letters, Label and Model start empty rather than null, so callers can read them without
        /// null checks.
        /// </summary>
        class UsbDev {
            public string Letters = "";
            public char Letter;
            public bool Removable;
            public string Label = "";
            public double FreeGB;
            public bool NoLetter;
            public bool BlankDisk;
            public string Model = "";
            /// <summary>
            /// Starts at -1 so an unset disk number can be told apart from disk 0.
            /// </summary>
            public int DiskNo = -1;
        }

        // 备份/还原数据文件的后台拷贝器: 先统计总量, 备份时检查目标磁盘剩余空间, 再逐文件复制.
        // 路径过长时加 \\?\ 前缀, 改走 kernel32 Win32 API (FindFirstFile / CopyFile 等).
        sealed class DataCopier
        {
            /// <summary>
            /// The \\?\ form lifts the MAX_PATH limit for wide-character Win32 calls; UNC paths
            /// need \\?\UNC\ in its place.
            /// </summary>
            const string PfxLocal = @"\\?\";
            const string PfxUnc   = @"\\?\UNC\";
            /// <summary>
            /// GetFileAttributes returns 0xFFFFFFFF on failure; 0x400 and 0x1 are the Win32
            /// reparse-point and read-only attribute bits.
            /// </summary>
            const uint INVALID_ATTRS = 0xFFFFFFFF;
            const uint ATTR_REPARSE = 0x400;
            const uint ATTR_READONLY = 0x1;
            /// <summary>
            /// FindFirstFile returns INVALID_HANDLE_VALUE (-1) when nothing matches or the
            /// directory cannot be opened.
            /// </summary>
            static readonly IntPtr InvalidHandle = new IntPtr(-1);

            /// <summary>
            /// Root is the destination folder when backing up and the source folder when restoring;
            /// each item lives in root\name.
            /// </summary>
            readonly string _root;
            /// <summary>
            /// _names[i] and _paths[i] describe the same item, so _paths must hold at least as many
            /// entries as _names.
            /// </summary>
            readonly List<string> _names;
            readonly List<string> _paths;
            readonly bool _backup;
            readonly bool _overwrite;
            readonly Action<string> _setMain;
            readonly Action<string> _setHint;
            /// <summary>
            /// Volatile so loops in Work see a Cancel call made from another thread.
            /// </summary>
            volatile bool _cancel;
            /// <summary>
            /// Running totals filled by Scan across all items; _itemBytes keeps each item's share.
            /// </summary>
            int _totalFiles;
            long _totalBytes;
            long[] _itemBytes;
            string _curItem = "";
            /// <summary>
            /// Value of Files at the last progress report, used to throttle reports in CopyTree.
            /// </summary>
            int _lastReport;

            public bool Ok { get; private set; }
            public int Files { get; private set; }
            public int SkippedExists { get; private set; }
            public int SkippedErr { get; private set; }
            /// <summary>
            /// Holds a single message: a later failure replaces an earlier one.
            /// </summary>
            public string Err { get; private set; }
            /// <summary>
            /// Keeps only the first file that failed to copy, with its exception message.
            /// </summary>
            public string SkipNote { get; private set; }

            public DataCopier(string root, List<string> names, List<string> paths,
                              bool backup, bool overwrite, Action<string> setMain, Action<string> setHint)
            {
                _root = root; _names = names; _paths = paths; _backup = backup; _overwrite = overwrite;
                _setMain = setMain; _setHint = setHint;
                // Err and SkipNote start empty, not null, so Work can test Err.Length directly.
                Ok = false; Files = 0; SkippedExists = 0; SkippedErr = 0; Err = ""; SkipNote = "";
            }
            /// <summary>
            /// Does not interrupt a file copy already under way; the loops check the flag before
            /// each file and directory.
            /// </summary>
            public void Cancel() { _cancel = true; }
            /// <summary>
            /// Exceptions from the callbacks are swallowed so a display failure cannot abort the
            /// copy.
            /// </summary>
            void Report(string p) { try { if (_setMain != null) _setMain(p); } catch {} }
            void Hint(string p) { try { if (_setHint != null) _setHint(p); } catch {} }

            /// 这两个名字是给用户看的: 磁盘上的目录名不变, 只在显示时换掉
            static string NiceName(string n) {
                return n == "收藏夹" ? "我的收藏夹" : n == "桌面" ? "我的桌面" : n;
            }

            /// <summary>
            /// Files counts across all items and _totalFiles comes from the scan, so backing up 桌面
            /// after 25 of 300 files gives "正在备份我的桌面   25/300".
            /// </summary>
            string ProgressText() {
                return "正在" + (_backup ? "备份" : "还原") + NiceName(_curItem) +
                       "   " + Files + "/" + _totalFiles;
            }

            static void Log(string s) {
                try {
                    // Writes nothing unless the KMDBG environment variable exists; logging errors
                    // are ignored.
                    if (Environment.GetEnvironmentVariable("KMDBG") == null) return;
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "km_db.log"),
                        DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + "\r\n");
                } catch {}
            }

            public void Work() {
                Log("work start backup=" + _backup + " items=" + _names.Count + " root=" + _root);
                // Run catches its own exceptions, so this catch only sees ones thrown outside
                // Run's try block.
                try { Run(); }
                catch (Exception ex) { Err = ex.Message; Log("EXCEPTION: " + ex.Message); }
                // Ok is false after any recorded error or a cancel, even when some files were
                // copied.
                Ok = (Err.Length == 0 && !_cancel);
                Log("work end ok=" + Ok + " err=[" + Err + "] files=" + Files);
            }

            /// <summary>
            /// Returns -1 when the path has no root, the drive is not ready or a call throws; Run
            /// treats -1 as unknown and skips the space check.
            /// </summary>
            static long FreeBytes(string dir) {
                try {
                    string root = Path.GetPathRoot(Path.GetFullPath(dir));
                    if (string.IsNullOrEmpty(root)) return -1;
                    var di = new DriveInfo(root);
                    return di.IsReady ? di.AvailableFreeSpace : -1;
                } catch { return -1; }
            }

            /// <summary>
            /// Uses binary units with one decimal: 1572864 bytes gives "1.5MB", and 512 bytes gives
            /// "0.5KB".
            /// </summary>
            static string SizeText(long bytes) {
                if (bytes >= 1073741824L) return (bytes / 1073741824.0).ToString("0.0") + "GB";
                if (bytes >= 1048576L) return (bytes / 1048576.0).ToString("0.0") + "MB";
                return (bytes / 1024.0).ToString("0.0") + "KB";
            }

            void Run() {
                // 阶段1: 统计总量 — 复制前先算出总大小, 进度条才能按字节走, 用户才知道要等多久
                try {
                    // Indexed like _names; an item whose folder is missing keeps 0 bytes.
                    _itemBytes = new long[_names.Count];
                    for (int i = 0; i < _names.Count; i++) {
                        if (_cancel) break;
                        // Backup reads from the item's own path; restore reads from root\name.
                        string srcRoot = _backup ? _paths[i] : Path.Combine(_root, _names[i]);
                        if (!Directory.Exists(srcRoot)) { Log("item missing: " + srcRoot); continue; }
                        _curItem = _names[i];
                        Report("正在统计: " + NiceName(_curItem) + " ...");
                        Log("scan start: " + srcRoot);
                        long before = _totalBytes;
                        // Scan adds to the shared totals, so the item's bytes are the growth of
                        // _totalBytes during this call.
                        Scan(srcRoot, 0);
                        _itemBytes[i] = _totalBytes - before;
                        Log("scan done: files=" + _totalFiles + " bytes=" + _totalBytes);
                    }
                    // A cancel during the scan leaves Err empty, but Ok still ends false because
                    // _cancel is set.
                    if (_cancel) return;
                    // 备份前检查目标磁盘剩余空间, 逐项扣减, 放不下的项目列进错误信息
                    if (_backup && _totalBytes > 0) {
                        Log("freebytes query start");
                        long free = FreeBytes(_root);
                        Log("freebytes=" + free);
                        if (free >= 0) {
                            // needTotal is only shown in the message; the check itself uses the
                            // budget loop below.
                            long needTotal = 0; for (int i = 0; i < _names.Count; i++) needTotal += _itemBytes[i];
                            long budget = free;
                            StringBuilder over = new StringBuilder();
                            // Items are fitted in list order: with 10GB free and items of 6GB then
                            // 5GB, the first fits and leaves 4GB, and the second is listed as
                            // needing 5.0GB, short 1.0GB.
                            for (int i = 0; i < _names.Count; i++) {
                                if (_itemBytes[i] <= 0) continue;
                                if (_itemBytes[i] > budget)
                                    over.Append("\r\n· " + _names[i] + ": 需要 " + SizeText(_itemBytes[i])
                                        + ", 还差 " + SizeText(_itemBytes[i] - budget));
                                else budget -= _itemBytes[i];
                            }
                            // Any item that does not fit stops the whole backup before a single
                            // file is written.
                            if (over.Length > 0) {
                                Err = "备份的磁盘空间不足，请清理后备份！" +
                                      "\r\n备份目录: " + _root +
                                      "\r\n该磁盘可用空间: " + SizeText(free) +
                                      "\r\n选中项目共需: " + SizeText(needTotal) + over.ToString();
                                Log("space guard blocked: need=" + needTotal + " free=" + free);
                                return;
                            }
                        }
                    }
                    // 阶段2: 复制
                    Hint("请耐心等待");
                    for (int i = 0; i < _names.Count; i++) {
                        if (_cancel) break;
                        // Source and destination are swapped relative to the scan's choice:
                        // root\name is the destination for backup and the source for restore.
                        string srcRoot = _backup ? _paths[i] : Path.Combine(_root, _names[i]);
                        string dstRoot = _backup ? Path.Combine(_root, _names[i]) : _paths[i];
                        // A missing item is reported and skipped without setting Err.
                        if (!Directory.Exists(srcRoot)) { Report("跳过(不存在): " + _names[i]); continue; }
                        _curItem = _names[i];
                        Log("copy start: " + srcRoot + " -> " + dstRoot);
                        CopyTree(srcRoot, dstRoot);
                        Log("copy done: files=" + Files + " skippedExists=" + SkippedExists + " skippedErr=" + SkippedErr);
                    }
                } catch (Exception ex) { Err = ex.Message; Log("EXCEPTION: " + ex.Message); }
            }

            // ---- 长路径前缀 ----
            // 路径达到 240 字符时加 \\?\ 前缀, 跳过长度限制
            static string Lp(string p) {
                // An already-prefixed path is returned as is, so calling Lp twice never adds a
                // second prefix.
                if (string.IsNullOrEmpty(p) || p.StartsWith(PfxLocal, StringComparison.Ordinal)) return p;
                if (p.Length < 240) return p;
                // "\\server\share\x" of 240 or more characters becomes "\\?\UNC\server\share\x",
                // dropping the leading two backslashes.
                if (p.StartsWith(@"\\", StringComparison.Ordinal)) return PfxUnc + p.Substring(2);
                return PfxLocal + p;
            }
            /// <summary>
            /// The UNC prefix also begins with \\?\, so both prefixed forms count as long.
            /// </summary>
            static bool IsLong(string p) { return !string.IsNullOrEmpty(p) && p.StartsWith(PfxLocal, StringComparison.Ordinal); }

            // ---- 枚举 (长路径走 Win32, 短路径走 .NET) ----
            /// 返回项不含 . 和 ..
            static void EnumDir(string dir, List<string> files, List<string> dirs) {
                string lp = Lp(dir);
                if (!IsLong(lp)) {
                    // Separate try blocks let a failure listing files still allow directories to
                    // be listed; an unreadable folder yields empty lists.
                    try { string[] fs = Directory.GetFiles(lp); for (int i = 0; i < fs.Length; i++) files.Add(fs[i]); } catch {}
                    try { string[] ds = Directory.GetDirectories(lp); for (int i = 0; i < ds.Length; i++) dirs.Add(ds[i]); } catch {}
                    return;
                }
                // The trailing backslash is trimmed first so the pattern ends in a single "\*".
                string pattern = lp.TrimEnd('\\') + @"\*";
                FindData fd;
                IntPtr h = Nat.FindFirstFile(pattern, out fd);
                // An open failure yields no entries, the same result the short-path branch gives.
                if (h == InvalidHandle) return;
                try {
                    do {
                        // continue in a do-while jumps to the while condition, so FindNextFile
                        // still advances past these entries.
                        if (fd.Name == "." || fd.Name == "..") continue;
                        string full = lp.TrimEnd('\\') + @"\" + fd.Name;
                        // 0x10 is the Win32 directory attribute bit; everything else counts as a
                        // file.
                        if ((fd.Attr & 0x10) != 0) dirs.Add(full); else files.Add(full);
                    } while (Nat.FindNextFile(h, out fd));
                } finally { Nat.FindClose(h); }
            }
            static long FileSize(string p) {
                string lp = Lp(p);
                if (IsLong(lp)) {
                    FindData fd; IntPtr h = Nat.FindFirstFile(lp, out fd);
                    if (h == InvalidHandle) return 0;
                    Nat.FindClose(h);
                    // SizeHigh holds the upper 32 bits: SizeHigh 1 with SizeLow 0 gives 4294967296
                    // bytes.
                    return ((long)fd.SizeHigh) << 32 | fd.SizeLow;
                }
                // Unreadable files count as 0 bytes, so they add nothing to the space check.
                try { return new FileInfo(lp).Length; } catch { return 0; }
            }
            static bool Exists(string p) {
                string lp = Lp(p);
                if (!IsLong(lp)) return File.Exists(lp) || Directory.Exists(lp);
                // Any readable attributes, file or directory, count as existing.
                return Nat.GetFileAttributes(lp) != INVALID_ATTRS;
            }
            static void ClearReadonly(string p) {
                string lp = Lp(p);
                uint a = Nat.GetFileAttributes(lp);
                // A missing path or one already writable is left untouched.
                if (a == INVALID_ATTRS || (a & ATTR_READONLY) == 0) return;
                if (IsLong(lp)) Nat.SetFileAttributes(lp, a & ~ATTR_READONLY);
                else { try { File.SetAttributes(lp, File.GetAttributes(lp) & ~FileAttributes.ReadOnly); } catch {} }
            }
            static bool IsReparse(string d) {
                // If the attributes cannot be read, the directory is treated as ordinary and is
                // entered.
                uint a = Nat.GetFileAttributes(Lp(d));
                return a != INVALID_ATTRS && (a & ATTR_REPARSE) != 0;
            }
            static void MakeDir(string dst) {
                string lp = Lp(dst);
                if (!IsLong(lp)) {
                    if (!Directory.Exists(lp)) Directory.CreateDirectory(lp);
                    return;
                }
                // Creates only the last level; CopyTree makes each parent before its children, so
                // deeper levels find their parent in place.
                if (Nat.GetFileAttributes(lp) == INVALID_ATTRS && !Nat.CreateDirectory(lp, IntPtr.Zero))
                    throw new IOException("Win32 CreateDirectory 失败, 错误码 " + Marshal.GetLastWin32Error());
            }
            /// 短路径走 File.Copy, 长路径走 Win32 CopyFile
            static void CopyFileTo(string src, string dst) {
                string sp = Lp(src), dp = Lp(dst);
                // Both branches overwrite an existing target; the skip for existing files is
                // decided in CopyTree.
                if (!IsLong(sp) && !IsLong(dp)) { File.Copy(sp, dp, true); return; }
                if (!Nat.CopyFile(sp, dp, false)) throw new IOException("Win32 CopyFile 失败, 错误码 " + Marshal.GetLastWin32Error());
            }
            /// <summary>
            /// Unicode char set binds the wide-character entry points, which the \\?\ form
            /// requires; SetLastError lets Marshal.GetLastWin32Error report the failure code.
            /// </summary>
            static class Nat
            {
                [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
                internal static extern bool CopyFile(string src, string dst, bool failIfExists);
                [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
                internal static extern bool CreateDirectory(string path, IntPtr sa);
                [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
                internal static extern uint GetFileAttributes(string path);
                [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
                internal static extern bool SetFileAttributes(string path, uint attrs);
                [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
                internal static extern IntPtr FindFirstFile(string pattern, out FindData data);
                [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
                internal static extern bool FindNextFile(IntPtr h, out FindData data);
                [DllImport("kernel32.dll", SetLastError=true)]
                internal static extern bool FindClose(IntPtr h);
            }
            /// <summary>
            /// Field order mirrors WIN32_FIND_DATAW: attributes, three FILETIME values as low/high
            /// pairs, size high/low, two reserved words, then fixed 260 and 14 character names.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            struct FindData
            {
                public uint Attr, CtLow, CtHigh, AtLow, AtHigh, WtLow, WtHigh, SizeHigh, SizeLow, Reserved0, Reserved1;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string AltName;
            }

            void Scan(string dir, int depth) {
                // Recursion stops below 64 levels, and reparse points are skipped, so junction
                // loops are not followed.
                if (depth > 64 || _cancel) return;
                Log("scan dir(" + dir.Length + ",d" + depth + "): " + dir);
                var files = new List<string>(); var dirs = new List<string>();
                EnumDir(dir, files, dirs);
                for (int i = 0; i < files.Count; i++) {
                    if (_cancel) return;
                    _totalFiles++;
                    _totalBytes += FileSize(files[i]);
                    // Reports every 400 files so large folders still show movement without a
                    // callback per file.
                    if (_totalFiles % 400 == 0)
                        Report("正在统计: " + NiceName(_curItem) + "   " + _totalFiles + " 个文件, " + SizeText(_totalBytes));
                }
                for (int i = 0; i < dirs.Count; i++) {
                    if (_cancel) return;
                    if (IsReparse(dirs[i])) { Log("scan skip reparse: " + dirs[i]); continue; }
                    Scan(dirs[i], depth + 1);
                }
            }

            void CopyTree(string src, string dst) {
                if (_cancel) return;
                // A destination folder that cannot be created ends only this subtree; the caller
                // carries on with the next item.
                try { MakeDir(dst); } catch (Exception ex) { Err = ex.Message; return; }
                var files = new List<string>(); var dirs = new List<string>();
                EnumDir(src, files, dirs);
                for (int i = 0; i < files.Count; i++) {
                    if (_cancel) return;
                    string srcFile = files[i];
                    // Lp is applied here because appending the file name can push a short folder
                    // path past 240 characters.
                    string dstFile = Lp(Path.Combine(dst, Path.GetFileName(srcFile)));
                    // With overwrite off, an existing target, file or folder, is counted and left
                    // alone.
                    if (!_overwrite && Exists(dstFile)) { SkippedExists++; continue; }
                    try {
                        // A read-only target is made writable first; otherwise overwriting it
                        // would fail.
                        ClearReadonly(dstFile);
                        CopyFileTo(srcFile, dstFile);
                        Files++;
                        // Reports when 25 files have passed since the last report, and on the last
                        // file so the count ends at the total, e.g. 300/300.
                        if ((Files - _lastReport) >= 25 || Files == _totalFiles) {
                            _lastReport = Files;
                            Report(ProgressText());
                        }
                    } catch (Exception ex) {
                        // A failing file is counted and skipped rather than stopping the tree.
                        SkippedErr++;
                        if (SkipNote.Length == 0) SkipNote = Path.GetFileName(srcFile) + " (" + ex.Message + ")";
                    }
                }
                for (int i = 0; i < dirs.Count; i++) {
                    if (_cancel) return;
                    // Reparse directories are skipped here as in Scan, so the copy matches what
                    // was counted.
                    if (IsReparse(dirs[i])) continue;
                    CopyTree(dirs[i], Path.Combine(dst, Path.GetFileName(dirs[i])));
                }
            }
        }
    }
}
