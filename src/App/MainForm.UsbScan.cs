/*
 * Turns detected drives into the USB device list, one entry per physical disk, and keeps the
 * selection in step with it. ScanUsbDrivesCore enumerates ready drives, merges volumes of the same
 * disk and rebuilds _usbDevs directly. ApplyUsbScan installs a list built elsewhere, dropping it
 * if the removable-disk option changed since that scan began. Both remove selected letters that no
 * longer exist, and when the set of device letters changes they select the only device or clear
 * the selection for several. ApplyUsbScan also honours a grace window after a user click and
 * decides whether the list needs repainting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Text;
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
        /// Errors in the first block are swallowed, so the repaint check and ScheduleNoLetterScan
        /// still run.
        /// </summary>
        private void ApplyUsbScan(List<UsbDev> scanned)
        {
            try
            {
                if (_usbDevs == null || _usbSel == null) return;
                // A scan taken under the other removable-disk setting would list the wrong kind of
                // drives, so its result is dropped.
                if (_usbShowRemovable != _usbShowAtScan)
                    return;
                _usbDevs.Clear();
                if (scanned != null)
                    for (int i = 0; i < scanned.Count; i++)
                        _usbDevs.Add(scanned[i]);
                if (_usbDevs.Count == 0)
                    _usbSel.Clear();
                else
                {
                    // Selected letters with no matching device are removed, so _usbSel keeps only
                    // letters present in _usbDevs.
                    var stale = new List<char>();
                    foreach (char l in _usbSel)
                    {
                        bool has = false;
                        foreach (var d in _usbDevs)
                            if (d.Letter == l)
                            {
                                has = true;
                                break;
                            }
                        if (!has) stale.Add(l);
                    }
                    if (stale != null)
                        foreach (char l in stale) _usbSel.Remove(l);
                }
                bool skipDefault = false;
                {
                    try
                    {
                        // The unchecked subtraction keeps the age correct across TickCount
                        // wraparound. A zero pick tick or a negative age disables the grace
                        // window.
                        int pickAge = unchecked(Environment.TickCount - _usbUserPickTick);
                        skipDefault = _usbUserPickTick != 0 && pickAge >= 0 && pickAge < UsbUserPickGraceMs;
                    }
                    catch { }
                    // The signature is the device letters in list order, for example "EG", and
                    // default selection runs only when it differs from the last one.
                    var sigSb = new StringBuilder();
                    foreach (var d in _usbDevs) sigSb.Append(d.Letter);
                    string curUsbSig = sigSb.ToString();
                    if (curUsbSig != _lastUsbSig)
                    {
                        // One device gets selected, and two or more clear the selection. Inside
                        // the grace window a non-empty user selection is kept instead, and only
                        // the signature is updated.
                        if (!skipDefault || _usbSel.Count <= 0)
                        {
                            _lastUsbSig = curUsbSig;
                            if (_usbDevs.Count == 1) { _usbSel.Clear(); _usbSel.Add(_usbDevs[0].Letter); }
                            else if (_usbDevs.Count >= 2) _usbSel.Clear();
                        }
                        else
                        {
                            _lastUsbSig = curUsbSig;
                            AppendDiag("U盘勾选: 保护窗口内保留用户选择(" + _usbSel.Count + " 项), 跳过默认选中");
                        }
                    }
                    RebuildUsbSummary();
                    _usbScanTick = Environment.TickCount;
                }
            }
            catch { }
            try
            {
                try { Interlocked.Increment(ref _usbApplyCount); } catch { }
                // Reads the urgent flag atomically without clearing it.
                bool urgent = Interlocked.CompareExchange(ref _usbPaintPending, 0, 0) != 0;
                // A null scan counts as changed; otherwise the current row signature is compared
                // with the one last shown.
                bool bodyChanged = scanned == null || UsbRowSig() != _usbRowSigShown;
                // Repainting happens only while _page is 4. The shown signature is recorded before
                // invalidating, so the next call sees these rows as shown.
                if (_page == 4)
                {
                    if (bodyChanged) MarkUsbRowsShown();
                    if (urgent || bodyChanged) Invalidate(RcUsbListBox);
                }
            }
            catch { }
            // This runs whatever happened above, including after a dropped scan.
            ScheduleNoLetterScan();
        }

        private void MarkUsbRowsShown()
        {
            try { _usbRowSigShown = UsbRowSig(); }
            catch { }
        }

        /// <summary>
        /// Rebuilds _usbDevs in place from the current drives, clearing it first.
        /// </summary>
        private void ScanUsbDrivesCore()
        {
            _usbDevs.Clear();
            var raw = new List<UsbDev>();
            var diskMap = new Dictionary<char, int>();
            try
            {
                var models = UsbExternalModels();
                diskMap = AllVolumeDiskIndexMap();
                string sysRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                foreach (var d in DriveInfo.GetDrives())
                {
                    if (!d.IsReady) continue;
                    char L = char.ToUpperInvariant(d.Name[0]);
                    bool removable = d.DriveType == DriveType.Removable;
                    string model = "";
                    if (!models.TryGetValue(L, out model)) model = "";
                    bool
 mobileCandidate = _usbShowRemovable && d.DriveType == DriveType.Fixed
                        && models.ContainsKey(L);
                    // Removable drives are always listed. Fixed drives are listed only with the
                    // removable-disk option on and an entry in the external model map, and never
                    // when they are the Windows system drive.
                    if (!removable && !mobileCandidate) continue;
                    if (mobileCandidate && string.Equals(d.RootDirectory.FullName, sysRoot, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var one = new UsbDev();
                    one.Letter = L;
                    one.Removable = removable;
                    one.Model = model;
                    bool efiParked = false, isBootStub = false;
                    // On a removable volume, an EFI folder or a size under 1 GiB marks the label
                    // as a boot or hidden partition.
                    if (removable)
                    {
                        try { efiParked = Directory.Exists(Path.Combine(d.RootDirectory.FullName, "EFI")); }
                        catch { }
                        try { isBootStub = d.TotalSize > 0 && d.TotalSize < 1024L * 1024 * 1024; }
                        catch { }
                    }
                    try { if (!string.IsNullOrEmpty(d.VolumeLabel)) one.Label = d.VolumeLabel; }
                    catch { }
                    if (one.Label.Length == 0) one.Label = removable ? "可移动磁盘" : "移动硬盘";
                    if (efiParked) one.Label += " [EFI分区]";
                    else if (isBootStub) one.Label += " [隐藏分区]";
                    try { one.FreeGB = d.AvailableFreeSpace / (1024.0 * 1024 * 1024); }
                    catch { }
                    raw.Add(one);
                }
            }
            catch { }

            // Volumes are grouped by physical disk number, taken from the volume map or
            // DiskIndexOf. Without one, a key from the model's hash and the removable flag is
            // used, so such volumes with the same model and flag merge.
            var byDisk = new Dictionary<int, UsbDev>();
            var diskLetters = new Dictionary<int, List<char>>();
            foreach (var one in raw)
            {
                int disk;
                if (!diskMap.TryGetValue(one.Letter, out disk)) disk = DiskIndexOf(one.Letter);
                if (disk < 0) disk = -((one.Model.GetHashCode() * 7) ^ (one.Removable ? 3 : 1));
                UsbDev agg;
                if (!byDisk.TryGetValue(disk, out agg)) { agg = new UsbDev(); byDisk[disk] = agg; }
                List<char> ls;
                if (!diskLetters.TryGetValue(disk, out ls)) { ls = new List<char>(); diskLetters[disk] = ls; }
                if (!ls.Contains(one.Letter)) ls.Add(one.Letter);
                agg.Removable = agg.Removable || one.Removable;
                if (agg.Model.Length == 0 && one.Model.Length > 0) agg.Model = one.Model;
                // The first label seen for a disk is kept.
                if (one.Label.IndexOf('[') < 0) { if (agg.Label.Length == 0) agg.Label = one.Label; }
                else if (agg.Label.Length == 0) agg.Label = one.Label;
                // Free space of all volumes on a disk is summed.
                agg.FreeGB += one.FreeGB;
            }
            foreach (var kv in byDisk)
            {
                var u = kv.Value;
                var ls = diskLetters[kv.Key];
                ls.Sort();
                var sb = new StringBuilder();
                for (int j = 0; j < ls.Count; j++)
                {
                    if (j > 0) sb.Append(' ');
                    sb.Append(ls[j]).Append(':');
                }
                // Letters are sorted and joined, for example "E: F:", and the lowest letter
                // becomes the key that selection uses.
                u.Letters = sb.ToString();
                u.Letter = ls[0];
                if (u.Label.Length == 0) u.Label = u.Removable ? "可移动磁盘" : "移动硬盘";
                _usbDevs.Add(u);
            }
            // Sorting by key letter keeps the list order, and so the signature, stable between
            // scans.
            _usbDevs.Sort(delegate(UsbDev a, UsbDev b) { return a.Letter.CompareTo(b.Letter); });
            // These are the same stale-selection and default-selection rules as in ApplyUsbScan,
            // but without the grace window.
            if (_usbDevs.Count == 0) _usbSel.Clear();
            else
            {
                var stale = new List<char>();
                foreach (char l in _usbSel)
                {
                    bool has = false;
                    foreach (var d in _usbDevs)
                        if (d.Letter == l) { has = true; break; }
                    if (!has) stale.Add(l);
                }
                foreach (char l in stale) _usbSel.Remove(l);
            }
            var sigSb = new StringBuilder();
            foreach (var d in _usbDevs) sigSb.Append(d.Letter);
            string curUsbSig = sigSb.ToString();
            if (curUsbSig != _lastUsbSig)
            {
                _lastUsbSig = curUsbSig;
                if (_usbDevs.Count == 1) { _usbSel.Clear(); _usbSel.Add(_usbDevs[0].Letter); }
                else if (_usbDevs.Count >= 2) _usbSel.Clear();
            }
            RebuildUsbSummary();
        }
    }
}
