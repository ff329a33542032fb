/*
 * Detects USB drives for the main form and drives the page where the user picks a system image to
 * copy onto a USB stick. Device-change messages set a dirty flag and start a timer; the timer
 * clears the caches and queues a scan on the thread pool. Volume letters are mapped to physical
 * disk numbers and drive models by trying several sources in turn: the Km* helpers, a volume
 * IOCTL, the USBSTOR registry tree and finally WMI. Results are kept in two static caches that
 * every lookup shares until a device change clears them. The rest draws the system-pick page and
 * hit-tests clicks on it with the same row and tab geometry, and toggles blink phases for the
 * update hint and the input caret.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ValriNo.Core;

namespace ValriNo.App
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Standard Windows device-change message and the two event codes in WParam that mean a
        /// device was added or fully removed.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        /// <summary>
        /// Delay in milliseconds between the first device-change event and the rescan, so that a
        /// burst of arrival and removal messages leads to a single scan.
        /// </summary>
        private const int USBSCAN_MS = 900;
        /// <summary>
        /// Drive letters the user has ticked; RebuildUsbSummary checks each device's Letter against
        /// this set.
        /// </summary>
        private readonly HashSet<char> _usbSel = new HashSet<char>();

        // ---------------- 导航栏图标 ----------------
        private static void DrawNavGlyph(Graphics g, int icon, Rectangle r, Color c)
        {
            // Shapes are placed relative to the horizontal centre and the top edge of r, so each
            // glyph moves with the rectangle and keeps its size; case 2 treats r.Y + 52 as the
            // bottom, so it expects a rectangle about 52 pixels tall.
            int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            using (Pen p = new Pen(c, 2.2f))
            {
                // Round caps keep the short arrow strokes from showing square, clipped ends at the
                // 2.2 pixel pen width.
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                // Any icon value other than 0, 1 or 2 falls through to the default glyph, so an
                // out-of-range index still draws something.
                switch (icon)
                {
                    // A 42×25 frame with a downward arrow inside it, and a short post and base
                    // below it.
                    case 0:
                        g.DrawRectangle(p, cx - 21, r.Y + 6, 42, 25);
                        g.DrawLine(p, cx, r.Y + 10, cx, r.Y + 22);
                        g.DrawLine(p, cx - 5, r.Y + 17, cx, r.Y + 22);
                        g.DrawLine(p, cx + 5, r.Y + 17, cx, r.Y + 22);
                        g.DrawLine(p, cx, r.Y + 31, cx, r.Y + 34);
                        g.DrawLine(p, cx - 9, r.Y + 34, cx + 9, r.Y + 34);
                        break;
                    // Three stacked rectangles that widen toward the bottom, with two short bars
                    // on the largest one.
                    case 1:
                        g.DrawRectangle(p, cx - 6, r.Y + 3, 12, 9);
                        g.DrawRectangle(p, cx - 5, r.Y + 12, 10, 7);
                        g.DrawRectangle(p, cx - 10, r.Y + 19, 20, 28);
                        g.DrawLine(p, cx - 4, r.Y + 27, cx + 4, r.Y + 27);
                        g.DrawLine(p, cx - 4, r.Y + 33, cx + 4, r.Y + 33);
                        break;
                    // A circle of diameter 36 centred in r, with two filled triangles at opposite
                    // corners, mirrored top-right and bottom-left.
                    case 2:
                        g.DrawEllipse(p, cx - 18, cy - 18, 36, 36);
                        using (SolidBrush b = new SolidBrush(c))
                        {
                            Point[] aTri = { new Point(cx + 11, r.Y + 4), new Point(cx + 15, r.Y + 11), new Point(cx + 6, r.Y + 9) };
                            Point[] bTri = { new Point(cx - 11, r.Y + 52 - 4), new Point(cx - 15, r.Y + 52 - 11), new Point(cx - 6, r.Y + 52 - 9) };
                            g.FillPolygon(b, aTri); g.FillPolygon(b, bTri);
                        }
                        break;
                    // Two overlapping frames with an inner box crossed by two lines.
                    default:
                        g.DrawRectangle(p, cx - 22, r.Y + 8, 20, 12);
                        g.DrawRectangle(p, cx - 24, r.Y + 14, 48, 28);
                        g.DrawRectangle(p, cx - 13, r.Y + 21, 26, 16);
                        g.DrawLine(p, cx - 13, r.Y + 26, cx + 13, r.Y + 26);
                        g.DrawLine(p, cx - 13, r.Y + 31, cx + 13, r.Y + 31);
                        break;
                }
            }
        }

        // 卷所在物理磁盘号(IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS)，失败返回 -1
        private static int DiskIndexOf(char letter)
        {
            // Every failure path returns -1, including exceptions thrown by the interop calls, so
            // callers only need to check for a negative result.
            try
            {
                // Opens the volume path \\.\X: with no access rights requested, which is enough
                // for this query; the handle is closed in the outer finally.
                IntPtr h = DiskCreateFile("\\\\.\\" + letter + ":", 0u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
                // An invalid handle value of -1 means the volume could not be opened, for example
                // when the letter is unused.
                if (h == new IntPtr(-1)) return -1;
                try
                {
                    // 64 bytes holds the extent count plus at least one DISK_EXTENT; only the
                    // first extent's disk number is read, so a volume spanning several disks
                    // reports the first one.
                    byte[] buf = new byte[64];
                    // The buffer is pinned so the native call can write into it through a fixed
                    // address; the handle is freed in the inner finally even when the call fails.
                    GCHandle gh = GCHandle.Alloc(buf, GCHandleType.Pinned);
                    try
                    {
                        uint ret = 0u;
                        // VOLUME_DISK_EXTENTS：首个 DISK_EXTENT 按 8 字节对齐，DiskNumber 位于偏移 8
                        if (!DiskDeviceIoControl(h, 0x560000u, IntPtr.Zero, 0u, gh.AddrOfPinnedObject(), (uint)buf.Length, out ret, IntPtr.Zero) || ret < 12u)
                            return -1;
                        // Example: for a volume on disk 2, the bytes at offset 8 hold 2, so 2 is
                        // returned; the check that ret is at least 12 ensures those four bytes
                        // were actually written.
                        return Marshal.ReadInt32(gh.AddrOfPinnedObject(), 8);
                    }
                    finally { gh.Free(); }
                }
                finally { DiskCloseHandle(h); }
            }
            catch { return -1; }
        }

        /// <summary>
        /// Counts as warm only when both caches are filled; either one being null sends
        /// EnsureUsbWmiWarm into its waiting path.
        /// </summary>
        private static bool UsbWmiWarm()
        {
            return _usbExtCache != null && _usbDiskMapCache != null;
        }

        /// <summary>
        /// Clearing both caches makes the next lookup query again; this is called on every
        /// device-change event and before each timed rescan.
        /// </summary>
        private static void InvalidateUsbWmiCache()
        {
            _usbExtCache = null;
            _usbDiskMapCache = null;
        }

        // 等待后台预热(最多约 1.5 秒)，仍未就绪则当前线程直接查询
        private static void EnsureUsbWmiWarm()
        {
            // Polls every 10 ms for up to 150 rounds, about 1.5 seconds, but stops early as soon
            // as _usbWmiBusy is false, because then no background warm-up is running to wait for.
            try
            {
                for (int i = 0; i < 150 && !UsbWmiWarm(); i++)
                {
                    if (!_usbWmiBusy) break;
                    Thread.Sleep(10);
                }
                // If the wait ends without warm caches, both WMI queries run on the calling
                // thread; each has its own try, so a failure in one still lets the other fill its
                // cache.
                if (UsbWmiWarm()) return;
                try { _usbExtCache = UsbExternalModelsRaw(); } catch { }
                try { _usbDiskMapCache = AllVolumeDiskIndexMapRaw(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when the letter resolves to a non-negative disk number, appears in the
        /// model map, and querying that map key again gives the same disk number.
        /// </summary>
        private static bool IsUsbBusLetter(char letter)
        {
            try
            {
                int disk = KmVolumeDiskNumber.Query(letter);
                if (disk < 0) return false;
                Dictionary<char, string> models = UsbModelsFromRegistry();
                if (models == null) return false;
                foreach (KeyValuePair<char, string> kv in models)
                {
                    // The comparison ignores case, so a map keyed with lower-case letters still
                    // matches.
                    if (char.ToUpperInvariant(kv.Key) == char.ToUpperInvariant(letter))
                        return KmVolumeDiskNumber.Query(kv.Key) == disk;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Lookup order is the cache, then the registry and Km helpers, then WMI; the WMI result is
        /// cached even when empty, so no further lookups are made until InvalidateUsbWmiCache runs.
        /// </summary>
        private static Dictionary<char, string> UsbExternalModels()
        {
            // _usbExtCache is shared with UsbModelsNoWmiForScan, so whichever method fills it
            // first decides what the other returns.
            if (_usbExtCache != null) return _usbExtCache;
            Dictionary<char, string> reg = UsbModelsFromRegistry();
            if (reg != null && reg.Count > 0) { _usbExtCache = reg; return reg; }
            Dictionary<char, string> wmi = UsbExternalModelsRaw();
            _usbExtCache = wmi;
            return wmi;
        }

        // 扫描用：不走 WMI
        private static Dictionary<char, string> UsbModelsNoWmiForScan()
        {
            try
            {
                // Unlike UsbExternalModels, an empty result is stored here without trying WMI, and
                // UsbExternalModels will then return that empty map until the cache is cleared.
                if (_usbExtCache != null) return _usbExtCache;
                Dictionary<char, string> reg = UsbModelsFromRegistry();
                if (reg == null) reg = new Dictionary<char, string>();
                _usbExtCache = reg;
                return reg;
            }
            catch { return new Dictionary<char, string>(); }
        }

        private static Dictionary<char, int> AllVolumeDiskIndexMap()
        {
            // Prefers the per-volume IOCTL map and falls back to WMI only when the IOCTL route
            // finds nothing; as with the model cache, the WMI result is stored even if empty.
            if (_usbDiskMapCache != null) return _usbDiskMapCache;
            Dictionary<char, int> ioctl = AllVolumeDiskIndexMapByIoctl();
            if (ioctl != null && ioctl.Count > 0) { _usbDiskMapCache = ioctl; return ioctl; }
            Dictionary<char, int> wmi = AllVolumeDiskIndexMapRaw();
            _usbDiskMapCache = wmi;
            return wmi;
        }

        // USBSTOR 注册表项：(磁盘号, 友好名称)，磁盘号未知为 -1
        private static List<KeyValuePair<int, string>> UsbStorEntries()
        {
            // Walks the USBSTOR tree as device key, then instance key; each instance with a
            // FriendlyName adds one entry, so the same name can appear more than once.
            List<KeyValuePair<int, string>> list = new List<KeyValuePair<int, string>>();
            try
            {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USBSTOR"))
                {
                    if (root == null) return list;
                    foreach (string dev in root.GetSubKeyNames())
                    {
                        using (RegistryKey devKey = root.OpenSubKey(dev))
                        {
                            if (devKey == null) continue;
                            foreach (string inst in devKey.GetSubKeyNames())
                            {
                                using (RegistryKey instKey = devKey.OpenSubKey(inst))
                                {
                                    if (instKey == null) continue;
                                    string name = instKey.GetValue("FriendlyName") as string;
                                    if (string.IsNullOrEmpty(name)) continue;
                                    // Stays -1 when there is no Partmgr subkey or no DiskId value,
                                    // or when Convert.ToInt32 throws on a value that is not
                                    // numeric, because the inner catch keeps the entry with -1.
                                    int diskId = -1;
                                    try
                                    {
                                        using (RegistryKey pm = instKey.OpenSubKey("Device Parameters\\Partmgr"))
                                        {
                                            if (pm != null)
                                            {
                                                object v = pm.GetValue("DiskId");
                                                if (v != null) diskId = Convert.ToInt32(v);
                                            }
                                        }
                                    }
                                    catch { }
                                    // The name is trimmed so trailing spaces in registry strings
                                    // do not show in the UI.
                                    list.Add(new KeyValuePair<int, string>(diskId, name.Trim()));
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return list;
        }

        private static Dictionary<char, int> AllVolumeDiskIndexMapByIoctl()
        {
            // Only letters whose disk-number query returns 0 or more are added, so every value in
            // the map is non-negative.
            Dictionary<char, int> map = new Dictionary<char, int>();
            try
            {
                Dictionary<char, uint> types;
                // The drive-type dictionary returned through out is not used here; only the letter
                // list matters.
                foreach (char c in KmVolumeDiskNumber.LettersByDriveType(out types))
                {
                    // Each letter has its own try, so one failing volume does not drop the rest of
                    // the map.
                    try
                    {
                        int disk = KmVolumeDiskNumber.Query(c);
                        if (disk >= 0) map[c] = disk;
                    }
                    catch { }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Tries three sources in turn and returns the first that yields any entry: KmDiskEnum,
        /// then a time-limited model query per ready drive, then USBSTOR registry names matched to
        /// volumes by disk number.
        /// </summary>
        private static Dictionary<char, string> UsbModelsFromRegistry()
        {
            Dictionary<char, string> map = new Dictionary<char, string>();
            try
            {
                Dictionary<char, string> byEnum = KmDiskEnum.ModelsByLetter();
                if (byEnum != null && byEnum.Count > 0) return byEnum;
            }
            catch { }
            try
            {
                foreach (DriveInfo di in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (!di.IsReady) continue;
                        // Network and unmounted drives are skipped because they have no local
                        // physical disk to query.
                        if (di.DriveType == DriveType.Network || di.DriveType == DriveType.NoRootDirectory) continue;
                        char letter = char.ToUpperInvariant(di.Name[0]);
                        // The 250 argument limits each per-drive model query, so one unresponsive
                        // drive cannot hold up the whole loop.
                        string model = KmVolumeDiskNumber.ModelOfVolumeTimed(letter, 250);
                        if (!string.IsNullOrEmpty(model)) map[letter] = model;
                    }
                    catch { }
                }
                if (map.Count > 0) return map;

                List<KeyValuePair<int, string>> stor = UsbStorEntries();
                if (stor.Count == 0) return map;
                // Example: if the volume map is {E: 2} and USBSTOR lists (-1, "A") and (2, "B"), E
                // maps to "B"; entries with -1 never match, since this map only holds non-negative
                // disk numbers.
                Dictionary<char, int> volDisk = AllVolumeDiskIndexMapByIoctl();
                foreach (KeyValuePair<char, int> vol in volDisk)
                {
                    foreach (KeyValuePair<int, string> s in stor)
                    {
                        // The first USBSTOR entry with a matching disk number wins; break stops
                        // later duplicates from overwriting it.
                        if (s.Key == vol.Value) { map[vol.Key] = s.Value; break; }
                    }
                }
            }
            catch { }
            return map;
        }

        // WMI：所有逻辑盘 -> 磁盘号
        private static Dictionary<char, int> AllVolumeDiskIndexMapRaw()
        {
            Dictionary<char, int> map = new Dictionary<char, int>();
            try
            {
                // First pass: partition DeviceID to DiskIndex, used to resolve the association
                // objects in the second query.
                Dictionary<string, int> partDisk = new Dictionary<string, int>();
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT DeviceID,DiskIndex FROM Win32_DiskPartition"))
                {
                    foreach (ManagementObject mo in s.Get())
                    {
                        object id = mo["DeviceID"], idx = mo["DiskIndex"];
                        int n;
                        if (id != null && idx != null && int.TryParse(idx.ToString(), out n)) partDisk[id.ToString()] = n;
                    }
                }
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Antecedent,Dependent FROM Win32_LogicalDiskToPartition"))
                {
                    foreach (ManagementObject mo in s.Get())
                    {
                        object ant = mo["Antecedent"], dep = mo["Dependent"];
                        if (ant == null || dep == null) continue;
                        string antStr = ant.ToString();
                        int disk = -1;
                        foreach (KeyValuePair<string, int> kv in partDisk)
                        {
                            // The partition is found by searching for each known partition
                            // DeviceID as a substring of the Antecedent path, case-insensitively;
                            // the first hit in dictionary order is used.
                            if (antStr.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0) { disk = kv.Value; break; }
                        }
                        if (disk < 0) continue;
                        string depStr = dep.ToString();
                        // The Dependent path carries the logical disk's DeviceID in double quotes.
                        // Example: ...Win32_LogicalDisk.DeviceID="E:" gives "E:", which becomes
                        // key 'E'.
                        int q1 = depStr.IndexOf('"'), q2 = depStr.LastIndexOf('"');
                        if (q1 < 0 || q2 <= q1) continue;
                        string vol = depStr.Substring(q1 + 1, q2 - q1 - 1).TrimEnd('\\');
                        // Keys are upper-cased so they line up with the letters produced by the
                        // other mapping methods.
                        if (vol.Length >= 1 && vol[1] == ':') map[char.ToUpperInvariant(vol[0])] = disk;
                    }
                }
            }
            catch { }
            return map;
        }

        // WMI：USB 接口磁盘上的逻辑盘 -> 型号
        private static Dictionary<char, string> UsbExternalModelsRaw()
        {
            Dictionary<char, string> map = new Dictionary<char, string>();
            try
            {
                // Only disks whose InterfaceType contains USB are collected, so volumes on
                // internal disks never reach the map; a disk with no Model is stored as an empty
                // string.
                Dictionary<int, string> byIndex = new Dictionary<int, string>();
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Index,Model FROM Win32_DiskDrive WHERE InterfaceType LIKE '%USB%'"))
                {
                    foreach (ManagementObject mo in s.Get())
                    {
                        object idx = mo["Index"], model = mo["Model"];
                        int n;
                        if (idx != null && int.TryParse(idx.ToString(), out n))
                            byIndex[n] = model != null ? model.ToString().Trim() : "";
                    }
                }
                // With no USB disks there is nothing to map, so the two association queries are
                // skipped.
                if (byIndex.Count == 0) return map;

                Dictionary<string, int> partDisk = new Dictionary<string, int>();
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT DeviceID,DiskIndex FROM Win32_DiskPartition"))
                {
                    foreach (ManagementObject mo in s.Get())
                    {
                        object idx = mo["DiskIndex"], id = mo["DeviceID"];
                        int n;
                        // Partitions on non-USB disks are filtered out here, which keeps the
                        // substring search below limited to USB partitions.
                        if (idx != null && id != null && int.TryParse(idx.ToString(), out n) && byIndex.ContainsKey(n))
                            partDisk[id.ToString()] = n;
                    }
                }
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Antecedent,Dependent FROM Win32_LogicalDiskToPartition"))
                {
                    foreach (ManagementObject mo in s.Get())
                    {
                        object ant = mo["Antecedent"], dep = mo["Dependent"];
                        if (ant == null || dep == null) continue;
                        string antStr = ant.ToString();
                        int disk = -1;
                        foreach (KeyValuePair<string, int> kv in partDisk)
                        {
                            if (antStr.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0) { disk = kv.Value; break; }
                        }
                        if (disk < 0) continue;
                        string depStr = dep.ToString();
                        int q1 = depStr.IndexOf('"'), q2 = depStr.LastIndexOf('"');
                        if (q1 < 0 || q2 <= q1) continue;
                        string vol = depStr.Substring(q1 + 1, q2 - q1 - 1).TrimEnd('\\');
                        if (vol.Length >= 1 && vol[1] == ':')
                        {
                            string model = "";
                            // The model may be an empty string when WMI reported no Model for that
                            // disk, or listed no such disk.
                            if (!byIndex.TryGetValue(disk, out model)) model = "";
                            map[char.ToUpperInvariant(vol[0])] = model;
                        }
                    }
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Rebuilt from the current category whenever the category changes; only entries flagged
        /// for USB use that have at least one link are listed.
        /// </summary>
        private void BuildUsbSysList()
        {
            _usbSysList.Clear();
            if (_config == null || _cat < 0 || _cat >= _cats.Length || _cats[_cat] == null) return;
            foreach (OsEntry e in _cats[_cat])
                if (e.UsbCatFlag && e.Links != null && e.Links.Links != null && e.Links.Links.Count > 0) _usbSysList.Add(e);
            // An empty list clears both the selected index and the selected entry, so the
            // make-with-system button cannot act on a stale choice.
            if (_usbSysList.Count == 0) { _usbSysSel = -1; _usbSysEntry = null; return; }
            // A selection beyond the new list length is reset to -1.
            if (_usbSysSel >= _usbSysList.Count) _usbSysSel = -1;
        }
        private void EnterUsbMakeSelect()
        {
            // When the config turns off the system list, the tool goes straight to a PE-only build
            // without showing the pick page.
            if (_config != null && !_config.UqdShowOs) { MakeSelectedUsb(null); return; }
            if (_config == null || _config.OsEntries == null || _config.OsEntries.Count == 0)
            {
                // With no system list loaded, the user is asked whether to build PE only; the
                // default button is No, so pressing Enter cancels.
                DialogResult dr = MessageBox.Show("未获取到系统列表(需联网加载配置)。\r\n是否仅制作PE启动盘?",
                    "一键制作U盘", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (dr != DialogResult.Yes) return;
                MakeSelectedUsb(null); return;
            }
            // Each entry to the page starts at category 0 with no scroll and no selection before
            // page 5 is shown.
            _cat = 0; _usbSysScroll = 0; _usbSysSel = -1; _usbSysEntry = null;
            BuildUsbSysList();
            SetPage(5);
            Invalidate(RcContent);
        }
        private void DrawUsbSysPick(Graphics g)
        {
            DrawBtn(g, "返回", RcSysBack, Color.FromArgb(245, 247, 249), Color.FromArgb(0, 102, 204), Color.FromArgb(0, 102, 204), 9f);
            DrawText(g, "请选择要一并复制到U盘的系统(制作时写入数据分区, 可离线安装):", new Rectangle(120, 142, 660, 18),
                Color.FromArgb(64, 76, 90), 9.5f, TextFormatFlags.Default);

            // The tab and row geometry here (tabs 104 pixels apart from x 148, four 64-pixel rows
            // from y 224) must match OnUsbSysPickClick, which hit-tests the same rectangles.
            int tabX = 148;
            for (int i = 0; i < CatNames.Length; i++)
                DrawTab(g, CatNames[i], new Rectangle(tabX + i * 104, 178, 88, 26), i == _cat);

            List<OsEntry> lst = _usbSysList;
            // Only four rows are shown, starting at _usbSysScroll. Example: with scroll 2, k = 1
            // draws item 3 at y 288 to 352.
            for (int k = 0; k < 4; k++)
            {
                int idx = _usbSysScroll + k;
                if (idx >= lst.Count) break;
                Rectangle r = new Rectangle(0, 224 + k * 64, 800, 64);
                bool sel = (idx == _usbSysSel);
                // Unselected rows alternate between white and a light tint by their position on
                // screen, not by list index.
                using (SolidBrush abg = new SolidBrush(sel ? ClrRowSel : ((k % 2 == 1) ? Color.FromArgb(250, 251, 253) : Color.White))) g.FillRectangle(abg, r);
                if (sel)
                    using (SolidBrush leftbar = new SolidBrush(Color.FromArgb(43, 138, 92))) g.FillRectangle(leftbar, r.X, r.Y + 6, 5, r.Height - 12);

                OsEntry e = lst[idx];
                // Falls back to the shared row logo when no logo is available for the entry.
                Image logo = GetOsLogo(e, 72, 50);
                if (logo == null) logo = _rowLogo;
                if (logo != null) g.DrawImage(logo, 22, r.Y + 6);

                // A USB-specific title takes precedence over the general title when one is set.
                string title = string.IsNullOrEmpty(e.UsbCatTitle) ? e.Title : e.UsbCatTitle;
                DrawText(g, title, new Rectangle(110, r.Y + 10, 560, 22),
                    Color.FromArgb(38, 48, 60), 10.5f, TextFormatFlags.EndEllipsis);
                if (!string.IsNullOrEmpty(e.UsbCatReference))
                    DrawText(g, e.UsbCatReference, new Rectangle(110, r.Y + 31, 560, 14),
                        Color.FromArgb(108, 118, 130), 9f, TextFormatFlags.EndEllipsis);

                string localTag = "";
                // The local-file lookup runs on every repaint; any exception only leaves the tag
                // off.
                try { if (!string.IsNullOrEmpty(e.Filename) && FindLocalOsFile(e.Filename).Length > 0) localTag = "   [本地已有]"; }
                catch { }
                string sz2 = "文件大小：" + StripLabel(e.Size, "文件大小") + "   更新时间：" + StripLabel(e.Date, "更新时间") + localTag;
                DrawText(g, sz2, new Rectangle(110, r.Y + 46, 580, 14), ClrTextGray, 8f, TextFormatFlags.Default);

                // The radio circle is 18 pixels wide and centred vertically on the row at r.Y +
                // 32.
                int ry = r.Y + 32;
                Rectangle rr = new Rectangle(706, ry - 9, 18, 18);
                using (SolidBrush ebg = new SolidBrush(Color.White)) g.FillEllipse(ebg, rr);
                using (Pen rp = new Pen(sel ? Color.FromArgb(43, 138, 92) : Color.FromArgb(150, 160, 172), 1.5f)) g.DrawEllipse(rp, rr);
                if (sel)
                    using (SolidBrush rdot = new SolidBrush(Color.FromArgb(43, 138, 92)))
                        g.FillEllipse(rdot, rr.X + 4, rr.Y + 4, rr.Width - 8, rr.Height - 8);
            }
            // The empty-list message is drawn only when the category has no usable entries.
            if (lst.Count == 0)
                DrawText(g, "该分类下暂无系统镜像(请联网加载配置或切换分类)", new Rectangle(0, 360, 800, 30), ClrTextGray, 12f, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            DrawBtn(g, "仅制作启动U盘", RcSysPeOnly, Color.White, Color.FromArgb(196, 204, 212), ClrTextDark, 11f);
            Color withBg = Color.FromArgb(0, 116, 214);
            using (GraphicsPath wp = RoundedPath(RcSysWith, 7))
            { using (SolidBrush abg = new SolidBrush(withBg)) g.FillPath(abg, wp); }
            DrawText(g, "制作U盘带系统", RcSysWith, Color.White, 11.5f, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        /// <summary>
        /// Tests the back button first, then the tabs, then the rows, then the two action buttons;
        /// the first hit handles the click and returns.
        /// </summary>
        private void OnUsbSysPickClick(Point p)
        {
            if (RcSysBack.Contains(p)) { SetPage(4); Invalidate(RcContent); return; }
            for (int ci = 0; ci < CatNames.Length; ci++)
            {
                int tabX = 148;
                // Clicking the tab that is already active does nothing; switching tabs resets the
                // scroll and selection and rebuilds the list.
                if (new Rectangle(tabX + ci * 104, 178, 88, 26).Contains(p))
                { if (_cat != ci) { _cat = ci; _usbSysScroll = 0; _usbSysSel = -1; _usbSysEntry = null; BuildUsbSysList(); Invalidate(RcContent); } return; }
            }
            for (int k = 0; k < 4; k++)
            {
                int idx = _usbSysScroll + k;
                if (idx >= _usbSysList.Count) break;
                Rectangle rr = new Rectangle(0, 224 + k * 64, 800, 64);
                // Row rectangles match DrawUsbSysPick, so the clicked index is the scroll offset
                // plus the visible row number.
                if (rr.Contains(p)) { _usbSysSel = idx; _usbSysEntry = _usbSysList[idx]; Invalidate(RcContent); return; }
            }
            if (RcSysPeOnly.Contains(p)) { MakeSelectedUsb(null); return; }
            if (RcSysWith.Contains(p))
            {
                // Building with a system needs a selected entry; otherwise the user is told to
                // choose one and nothing starts.
                if (_usbSysEntry == null) { MessageBox.Show("请选择需要下载的系统。", "一键制作U盘", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                MakeSelectedUsb(_usbSysEntry);
            }
        }

        /// <summary>
        /// Joins the Letters text of every selected device in _usbDevs order. Example: with E and F
        /// ticked, the result is "E:, F:" or similar, depending on each device's Letters string.
        /// </summary>
        private void RebuildUsbSummary()
        {
            _usbDrives = "";
            foreach (UsbDev d in _usbDevs)
                if (_usbSel.Contains(d.Letter))
                { if (_usbDrives.Length > 0) _usbDrives += ", "; _usbDrives += d.Letters; }
        }

        private void SoftVerBlinkTick()
        {
            try
            {
                // The update hint blinks only when an update check succeeded and found an update,
                // no VIP session is active, and page 0 is showing.
                bool need = _softUpd != null && _softUpd.Ok && _softUpd.HasUpdate
                    && !KmVipSession.Active && _page == 0;
                if (!need)
                {
                    // -1 marks "not blinking"; the hint area is repainted once when blinking stops
                    // so it does not stay in the off phase.
                    if (_blinkSoftVerLastPhase != -1) { _blinkSoftVerLastPhase = -1; Invalidate(RcUpdateHint); }
                }
                else
                {
                    // TickCount / 500 flips its lowest bit every 500 ms; casting to uint first
                    // keeps the division consistent after TickCount wraps negative.
                    int phase = (int)((uint)Environment.TickCount / 500u) & 1;
                    // Repaints only when the phase changes, so a timer faster than 500 ms does not
                    // cause extra repaints.
                    if (phase != _blinkSoftVerLastPhase)
                    {
                        _blinkSoftVerLastPhase = phase;
                        Invalidate(RcUpdateHint);
                    }
                }

                // The caret uses the same 500 ms phase and the same -1 reset, and blinks only
                // while the VIP gate is on, still locked, focused and typed into.
                if (VipGateOn && !_vipUnlocked && _vipFocus && _vipTyped)
                {
                    int cph = (int)((uint)Environment.TickCount / 500u) & 1;
                    if (cph != _vipCaretLastPhase)
                    {
                        _vipCaretLastPhase = cph;
                        Invalidate(RcVipInput);
                    }
                }
                else if (_vipCaretLastPhase != -1)
                {
                    _vipCaretLastPhase = -1;
                    Invalidate(RcVipInput);
                }
            }
            catch { }
        }

        private void UsbScanTick()
        {
            try
            {
                // Clears the dirty flag only if it was 1; if no device change is pending the tick
                // returns and the finally block still stops the timer.
                try { if (Interlocked.CompareExchange(ref _usbDirty, 0, 1) != 1) return; } catch { return; }
                // The caches are cleared again right before scanning, because the earlier clear in
                // WndProc may have been refilled during the delay.
                InvalidateUsbWmiCache();
                ScanUsbDrives();
            }
            catch { }
            finally { try { _usbScanTimer.Stop(); } catch { } }
        }

        /// <summary>
        /// 监听系统 USB 热插拔通知。这里只置位 dirty 并启动定时器, 真正扫描在定时器中进行。
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // The base handler runs first so normal message processing happens no matter what this
            // code does.
            base.WndProc(ref m);
            try
            {
                if (m.Msg != WM_DEVICECHANGE) return;
                int ev = m.WParam.ToInt32();
                if (ev == DBT_DEVICEARRIVAL || ev == DBT_DEVICEREMOVECOMPLETE)
                {
                    try
                    {
                        // Only the event that moves the flag from 0 to 1 restarts the timer; later
                        // events in the same burst leave it running, so the scan follows the first
                        // event by USBSCAN_MS.
                        if (Interlocked.CompareExchange(ref _usbDirty, 1, 0) == 0)
                        {
                            InvalidateUsbWmiCache();
                            _usbScanTimer.Interval = USBSCAN_MS;
                            _usbScanTimer.Stop(); _usbScanTimer.Start();
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Two device lists with the same letters and labels in the same order give equal strings;
        /// an exception while reading the list returns what was built so far.
        /// </summary>
        private string UsbRowSig()
        {
            StringBuilder sb = new StringBuilder();
            try { foreach (UsbDev d in _usbDevs) sb.Append(d.Letters).Append('|').Append(d.Label).Append(';'); } catch { }
            return sb.ToString();
        }

        // 请求一次 U 盘扫描；已有扫描在进行时只记下 pending
        private void ScanUsbDrives()
        {
            try
            {
                // The pending flag is set on every request, even when a scan is already running,
                // so the request is recorded and not lost.
                _usbScanPending = true;
                AppendDiag("U盘扫描请求: pending=" + _usbScanPending + " work=" + _usbScanWork + " 勾选=" + _usbShowRemovable);
                if (_usbScanWork) return;
                _usbScanWork = true;
                // The removable-drive checkbox is read once here, so the queued scan uses the
                // value it had when the scan began.
                _usbShowAtScan = _usbShowRemovable;
                AppendDiag("U盘扫描: 已排队(勾选=" + _usbShowAtScan + ")");
                ThreadPool.QueueUserWorkItem(new WaitCallback(UsbScanWorker));
            }
            catch { _usbScanWork = false; }
        }

        // 快速枚举：后台线程收集，结果回到 UI 线程合并。
        private void ScanUsbFast()
        {
            try
            {
                // Runs on its own background thread at above-normal priority rather than the
                // thread pool, so it does not wait behind a queued full scan and does not keep the
                // process alive on exit.
                new Thread(delegate()
                {
                    try
                    {
                        List<UsbDev> quick = UsbFastCollect();
                        // Merging is sent to the UI thread because it changes form state;
                        // exceptions from collecting are swallowed, so a failed fast scan leaves
                        // the current list as it is.
                        InvokeUi((MethodInvoker)delegate { MergeUsbScan(quick); });
                    }
                    catch { }
                })
                { IsBackground = true, Priority = ThreadPriority.AboveNormal }.Start();
            }
            catch { }
        }
    }
}
