/*
 * Routes mouse clicks on the USB page to fixed screen rectangles and turns them into actions on
 * the selected USB device. OnUsbClick handles the format dropdown, refresh, the removable-disk
 * toggle, device-row selection and the action buttons, and passes button presses to UsbBigAction
 * by their caption string. UsbBigAction first gives a selected letterless device a drive letter,
 * then dispatches to ISO mode, initialisation, lossless upgrade or the make flow. The selection
 * lives in _usbSel, keyed by drive letter, and must match an entry's Letter in _usbDevs;
 * SelectedTarget later resolves that letter to a disk number. The remaining helpers search local
 * folders for PE images and other files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ValriNo.Core;

namespace ValriNo.App
{
    public partial class
 MainForm
    {
        /// <summary>
        /// While the format dropdown is open, a click inside its list picks a row and consumes the
        /// click. A click anywhere outside the box closes the list and still goes on to the hit
        /// tests below.
        /// </summary>
        private void OnUsbClick(Point p)
        {
            if (_fmtDrop)
            {
                if (RcFmtList.Contains(p))
                {
                    // Rows are 27 pixels high under a one-pixel border. A click 30 pixels below
                    // the list top gives (30-1)/27 = 1 and sets exFAT, row 0 clears _usbExfat, and
                    // any later row only closes the list.
                    int row = (p.Y - RcFmtList.Y - 1) / 27;
                    if (row == 0) _usbExfat = false;
                    else if (row == 1) _usbExfat = true;
                    _fmtDrop = false;
                    Invalidate(RcContent);
                    return;
                }
                if (!RcFmtBox.Contains(p)) _fmtDrop = false;
            }
            if (RcFmtBox.Contains(p)) { _fmtDrop = !_fmtDrop; Invalidate(RcContent); return; }
            // Setting _usbPaintPending before the rescan marks the repaint as urgent, so
            // ApplyUsbScan invalidates the list even when the rows did not change.
            if (RcRefreshBtn.Contains(p)) { Interlocked.Exchange(ref _usbPaintPending, 1); ScanUsbDrives(); Invalidate(RcContent); return; }
            // Turning the removable-disk option on shows a warning first, but turning it off does
            // not. Either way a rescan follows, since ScanUsbDrivesCore lists fixed external disks
            // only when the option is on.
            if (new Rectangle(520, 165, 160, 24).Contains(p))
            {
                if (!_usbShowRemovable)
                    KmConfirmBox.Alert(this, "显示移动硬盘", null,
   "制作启动盘建议使用U盘，移动盘制作成功率低，不建议制作！");
                _usbShowRemovable = !_usbShowRemovable;
                AppendDiag("显示移动硬盘 -> " + (_usbShowRemovable ? "开" : "关") + ", 触发重扫");
                Interlocked.Exchange(ref _usbPaintPending, 1);
                ScanUsbDrives();
                Invalidate(RcContent);
                return;
            }
            // Rows start at y=192 and are 34 pixels apart, and a row counts only if it ends at
            // least 4 pixels above y=360. That puts rows at 192, 226, 260 and 294, so at most four
            // devices can be clicked.
            int ry = 192, rowH = 34;
            int boxBottom = 360;
            for (int i = 0; i < _usbDevs.Count && ry + rowH <= boxBottom - 4; i++, ry += rowH)
            {
                var d = _usbDevs[i];
                Rectangle rr = new Rectangle(140, ry, 520, rowH - 4);
                if (rr.Contains(p))
                {
                    // Clicking the selected device clears the selection, and clicking another one
                    // replaces it, so a click here leaves at most one letter selected.
                    if (_usbSel.Contains(d.Letter)) _usbSel.Remove(d.Letter);
                    else { _usbSel.Clear(); _usbSel.Add(d.Letter); }
                    // The pick time lets ApplyUsbScan keep this choice during its grace window
                    // instead of applying its default selection.
                    _usbUserPickTick = Environment.TickCount;
                    RebuildUsbSummary();
                    Invalidate(RcContent);
                    return;
                }
            }
            // These four actions need a selected device, while installing the local PE and the
            // boot-hotkey lookup work without one.
            if (_usbSel.Count > 0)
            {
                if (new Rectangle(320, 414, 160, 54).Contains(p)) { UsbBigAction("一键制作"); return; }
                if (new Rectangle(188, 428, 116, 40).Contains(p)) { UsbBigAction("无损升级"); return; }
                if (new Rectangle(496, 428, 116, 40).Contains(p)) { UsbBigAction("初始化U盘"); return; }
                if (new Rectangle(345, 500, 120, 36).Contains(p)) { UsbBigAction("ISO格式"); return; }
            }
            if (new Rectangle(170, 500, 150, 36).Contains(p)) { UsbBigAction("安装本地PE"); return; }
            if (new Rectangle(490, 500, 150, 36).Contains(p)) { UsbBigAction("启动热键查询"); return; }
        }
        /// <summary>
        /// Actions that never touch a USB device run before the device check, and all others need
        /// at least one detected drive.
        /// </summary>
        private void UsbBigAction(string act)
        {
            if (act == "启动热键查询")
            {
                using (var hk = new HotKeyForm()) hk.ShowDialog(this);
                return;
            }
            if (act == "安装本地PE")
            {
                if (_peLocalInstalled) UninstallLocalPe();
                else InstallLocalPe();
                return;
            }
            if (_usbDrives.Length == 0) { MessageBox.Show("未检测到U盘, 请先插入U盘后重试!", "U盘制作", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try
            {
                // Only the first selected device is examined. A device that already has a letter,
                // or a blank disk, needs nothing here; otherwise EnsureLetterFor assigns one, and
                // 0 means it failed, with the reason in why.
                foreach (var d in _usbDevs)
                {
                    if (_usbSel.Contains(d.Letter))
                    {
                        if (!d.NoLetter || d.BlankDisk) break;
                        string why;
                        char nl = EnsureLetterFor(d, out why);
                        if (nl == 0)
                        {
                            MessageBox.Show("这块U盘当前没有盘符, 自动分配盘符失败:\r\n" + why
                                + "\r\n\r\n可以拔下重插一次, 或在磁盘管理里手动分配盘符后重试。",
                                "U盘制作", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        // The placeholder key is replaced by the new letter.
                        _usbSel.Remove(d.Letter); d.Letter = nl;
                        _usbSel.Add(nl);
                        Invalidate(RcContent);
                        break;
                    }
                }
            }
            catch { }
            if (act == "初始化U盘") { InitSelectedUsb(); return; }
            // A blank disk has no partition to keep, so the lossless upgrade is refused and the
            // user is sent to initialisation instead.
            if (IsSelectedBlankDisk() && act == "无损升级")
            {
                KmConfirmBox.Alert(this, "无损升级", "这块U盘当前"
                    + "**没有任何分区**, 无法无损升级。\r\n请先点「初始化U盘」把它重建为可用分区。");
                return;
            }
            if (act == "无损升级") { LosslessUpgradeUsb(); return; }
            // ISO mode is a toggle, and _isoEnabled and _isoBar always change together. Enabling
            // it needs confirmation in IsoConfirmForm, while disabling it does not.
            if (act == "ISO格式")
            {
                if (!_isoEnabled)
                {
                    using (var pop = new IsoConfirmForm())
                        if (pop.ShowDialog(this) == DialogResult.OK)
                        {
                            _isoEnabled = true;
                            _isoBar = true;
                            UpdateIsoBar();
                            Invalidate(RcContent);
                        }
                }
                else
                {
                    _isoEnabled = false;
                    _isoBar = false;
                    UpdateIsoBar();
                    Invalidate(RcContent);
                }
                return;
            }
            if (act == "一键制作")
            {
                // With ISO mode on, the one-click make writes an ISO instead. When a loaded config
                // hides the OS list, making starts at once with no OS chosen; a null config, or
                // one that shows the list, opens the OS selection screen.
                if (_isoEnabled) { MakeUsbInIsoMode(); return; }
                if (_config != null && !_config.UqdShowOs)
                {
                    MakeSelectedUsb(null);
                    return;
                }
                EnterUsbMakeSelect();
                return;
            }
            MessageBox.Show("U盘: " + _usbDrives + "\r\n\r\n「" + act + "」功能即将接入真实写盘流程。",
                "U盘制作", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Burns an existing ISO to the USB device, or builds the ISO when the file is missing.
        /// After a build, successful or not, the method returns without burning, so only a click
        /// with the ISO already present reaches IsoBurnUsb.
        /// </summary>
        private void MakeUsbInIsoMode()
        {
            // A missing text box or an empty entry falls back to IsoDefaultPath.
            string isoPath = _isoPath != null && _isoPath.Text != null ? _isoPath.Text.Trim() : "";
            if (isoPath.Length == 0) isoPath = IsoDefaultPath();
            if (!File.Exists(isoPath))
            {
                RoundWaitForm wp = new RoundWaitForm(this, "正在生成可启动ISO镜像，请等待...");
                ValriNo.Core.ProcResult isoR = null;
                string isoTarget = isoPath;
                // Without an engine, a temporary InstallEngine is set up from the local ISO and
                // the USB download folder.
                Thread isoThread = new Thread(delegate()
                {
                    isoR = (_engine ?? new InstallEngine { SelectedIsoLocalPath = FindLocalIso(), WorkspaceOverride = UsbDownloadDir() }).BuildIso(isoTarget);
                    // The worker closes the wait form only after isoR is assigned, so the result
                    // is ready once the loop below sees the form gone.
                    try { BeginInvoke(new MethodInvoker(delegate { wp.Close(); })); } catch { }
                });
                isoThread.IsBackground = true;
                wp.Show();
                isoThread.Start();
                // Messages are pumped every 50 ms until the wait form closes, so the window stays
                // responsive while this method waits for the build.
                while (!wp.IsDisposed && wp.Visible)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                try { wp.Dispose(); } catch { }
                // A null result or a non-zero exit code is reported together with the tool's
                // trimmed output.
                if (isoR == null || isoR.ExitCode != 0)
                    MessageBox.Show("生成ISO失败：\n" + (isoR != null ? isoR.OutputText.Trim() : ""), "ISO格式", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            IsoBurnUsb(isoPath);
        }

        /// <summary>
        /// Picks one WIM from a list after a case-insensitive sort, which also reorders the
        /// caller's array. The first name containing "pe64" wins, then the first containing "pe",
        /// then the first file. For example, a.wim, b_pe.wim and x_pe64.wim give x_pe64.wim, and
        /// without the last they give b_pe.wim. A null or empty list gives "".
        /// </summary>
        private static string PickBestWim(string[] files)
        {
            if (files == null || files.Length == 0) return "";
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            string fallback = "";
            foreach (string f in files)
            {
                string n = Path.GetFileName(f);
                if (n.IndexOf("km10pe64", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("pe64", StringComparison.OrdinalIgnoreCase) >= 0)
                    return f;
                if (fallback.Length == 0 && n.IndexOf("pe", StringComparison.OrdinalIgnoreCase) >= 0)
                    fallback = f;
            }
            if (fallback.Length > 0) return fallback;
            return files.Length > 0 ? files[0] : "";
        }

        /// <summary>
        /// Search order is the ValriNo\pe folder on the system drive, then the KMOS folder on each
        /// ready fixed drive; an empty string means nothing was found.
        /// </summary>
        private static string FindPeWim()
        {
            // A missing or unreadable system-drive folder falls through to the drive scan. There
            // drives come in DriveInfo order, and the first KMOS folder holding any WIM wins.
            try
            {
                string sysRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                string pe = Path.Combine(sysRoot, "ValriNo", "pe");
                if (Directory.Exists(pe))
                {
                    string w = PickBestWim(Directory.GetFiles(pe, "*.wim", SearchOption.TopDirectoryOnly));
                    if (w.Length > 0) return w;
                }
            }
            catch { }
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    try
                    {
                        string folder = Path.Combine(d.RootDirectory.FullName, "KMOS");
                        if (Directory.Exists(folder))
                        {
                            string w = PickBestWim(Directory.GetFiles(folder, "*.wim", SearchOption.TopDirectoryOnly));
                            if (w.Length > 0) return w;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Returns the full path of a named file from the first place it exists, or "" if none. It
        /// checks the ValriNo\pe folder on the system drive, then the engine's workspace folder,
        /// then the KMOS folder on each ready fixed drive.
        /// </summary>
        private string FindLocalPeFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return "";
            try
            {
                string sysRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                string p = Path.Combine(sysRoot, "ValriNo", "pe", fileName);
                if (File.Exists(p)) return p;
            }
            catch { }
            try
            {
                // If _engine is null, the exception is caught and the search moves on to the
                // drives.
                if (!string.IsNullOrEmpty(_engine.WorkspaceDir))
                {
                    string p = Path.Combine(_engine.WorkspaceDir, fileName);
                    if (File.Exists(p)) return p;
                }
            }
            catch { }
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    try
                    {
                        string p = Path.Combine(d.RootDirectory.FullName, "KMOS", fileName);
                        if (File.Exists(p)) return p;
                    }
                    catch { }
                }
            }
            catch { }
            // As a last pass each KMOS folder is listed and names are compared in lower case, so a
            // name that differs only in case is still found.
            try
            {
                string want = fileName.ToLowerInvariant();
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    try
                    {
                        string kf = Path.Combine(d.RootDirectory.FullName, "KMOS");
                        if (!Directory.Exists(kf)) continue;
                        foreach (string f in Directory.GetFiles(kf))
                        {
                            if (Path.GetFileName(f).ToLowerInvariant() == want) return f;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Looks in the download folder first, then in the KMOS folder of each ready fixed drive.
        /// An empty name or no match gives "".
        /// </summary>
        private string FindLocalOsFile(string filename)
        {
            if (string.IsNullOrEmpty(filename)) return "";
            try
            {
                if (!string.IsNullOrEmpty(_downloadDir))
                {
                    string p = Path.Combine(_downloadDir, filename);
                    if (File.Exists(p)) return p;
                }
            }
            catch { }
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    try
                    {
                        string folder = Path.Combine(d.RootDirectory.FullName, "KMOS");
                        if (!Directory.Exists(folder)) continue;
                        string p = Path.Combine(folder, filename);
                        if (File.Exists(p)) return p;
                    }
                    catch { }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Resolves the first selected device, in _usbDevs order, to its letter and disk number.
        /// The device's own DiskNo is used when set; otherwise DiskIndexOf and then the full
        /// volume-to-disk map are tried. Returns false with letter '\0' when nothing is selected,
        /// or with disk -1 when no disk number is found.
        /// </summary>
        private  bool SelectedTarget(out char letter, out int disk)
        {
            letter = '\0';
            disk = -1;
            foreach (var d in _usbDevs)
                if (_usbSel.Contains(d.Letter)) { letter = d.Letter; disk = d.DiskNo; break; }
            if (letter == 0) return false;
            if (disk >= 0) return true;
            disk = DiskIndexOf(letter);
            if (disk < 0)
            {
                var dm = AllVolumeDiskIndexMap();
                if (!dm.TryGetValue(letter, out disk)) disk = -1;
            }
            return disk >= 0;
        }

        /// <summary>
        /// Compares the disk number with the disk holding the Windows folder's drive letter, and
        /// any exception counts as not the system disk.
        /// </summary>
        private static bool IsSystemDisk(int disk)
        {
            try
            {
                char sysL = Path.GetPathRoot(Environment.GetFolderPath(
                    Environment.SpecialFolder.Windows))[0];
                return DiskIndexOf(sysL) == disk;
            }
            catch { return false; }
        }
    }
}
