/*
 * Finds USB flash drives and USB hard disks for the USB page and turns one of them into a bootable
 * stick. Scans run on the thread pool: UsbScanWorker repeats while requests are pending,
 * UsbFastCollect folds drive letters into one row per physical disk, and the rows are applied on
 * the UI thread. ScheduleNoLetterScan separately probes physical disks that have no letter, and
 * MergeUsbScan adds those rows without duplicates. MakeSelectedUsb checks the selection on the UI
 * thread, then MakeUsbWork on a background thread stages PE images, repartitions the disk with
 * diskpart, writes boot files and menus, hides the boot partition and copies downloaded data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    // U盘页: 扫描(含无盘符U盘)、一键制作、ISO 生成
    public partial class MainForm
    {
        // ---------------- 扫描 ----------------
        // 线程池上的完整扫描: 等 WMI 预热后枚举, 结果回 UI 线程套用; 排队期间又有请求就再扫一轮
        private void UsbScanWorker(object state)
        {
            // Any exception ends the loop silently; the finally block and the pending re-check
            // below still run.
            try
            {
                while (_usbScanPending)
                {
                    // Cleared before the pass, so a request that arrives during the pass sets it
                    // again and causes one more pass.
                    _usbScanPending = false;
                    // Each pass collects under the toggle as it is now, so ApplyUsbScan keeps it.
                    _usbShowAtScan = _usbShowRemovable;
                    EnsureUsbWmiWarm();
                    List<UsbDev> rows = UsbFastCollect();
                    AppendDiag("U盘扫描: 完成, " + rows.Count + " 项");
                    // rows is declared inside the loop, so each delegate captures the list from
                    // its own pass.
                    InvokeUi((MethodInvoker)delegate { ApplyUsbScan(rows); });
                }
            }
            catch { }
            finally { _usbScanWork = false; }
            // A request that came in after the loop ended would otherwise be lost.
            if (_usbScanPending) ScanUsbDrives();
        }

        // 按盘符枚举可移动盘(及勾选时的移动硬盘), 同一物理盘的卷合成一行; 不走 WMI(缓存已暖时用缓存)
        private List<UsbDev> UsbFastCollect()
        {
            var rows = new List<UsbDev>();
            // byDisk and rows hold the same UsbDev objects; byDisk finds a row by disk key and
            // rows keeps the order found.
            var byDisk = new Dictionary<int, UsbDev>();
            try
            {
                // Besides naming models, this map decides which fixed drives count as USB hard
                // disks: a fixed drive without an entry is skipped.
                Dictionary<char, string> models = UsbModelsNoWmiForScan();
                // Falls back to an IOCTL query when no cache has been filled yet.
                Dictionary<char, int> diskMap = _usbDiskMapCache ?? AllVolumeDiskIndexMapByIoctl();
                // For a Windows folder of C:\Windows this gives "C:\", so the system drive is
                // never listed as a USB hard disk.
                string sysRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try
                    {
                        // Drives that are not ready are skipped before reading any property that
                        // needs media.
                        if (!d.IsReady) continue;
                        char L = char.ToUpperInvariant(d.Name[0]);
                        bool removable = d.DriveType == DriveType.Removable;
                        // Example: a fixed E: drive with a model entry, while the toggle was on at
                        // scan time and E:\ is not the system root, is listed as a USB hard disk.
                        bool mobile = _usbShowAtScan && d.DriveType == DriveType.Fixed && models.ContainsKey(L)
                            && !string.Equals(d.RootDirectory.FullName, sysRoot, StringComparison.OrdinalIgnoreCase);
                        if (!removable && !mobile) continue;
                        string model = "", label = "";
                        models.TryGetValue(L, out model);
                        try { label = d.VolumeLabel ?? ""; } catch { }
                        if (label.Length == 0) label = removable ? "可移动磁盘" : "移动硬盘";
                        try
                        {
                            // A removable volume with an EFI folder is tagged as an EFI partition;
                            // otherwise one under 1 GiB (1,073,741,824 bytes), such as a 300 MB
                            // partition, is tagged as hidden.
                            if (removable && Directory.Exists(Path.Combine(d.RootDirectory.FullName, "EFI"))) label += " [EFI分区]";
                            else if (removable && d.TotalSize > 0 && d.TotalSize < 1024L * 1024 * 1024) label += " [隐藏分区]";
                        }
                        catch { }
                        int disk;
                        // Letters missing from the bulk map are looked up one at a time.
                        if (!diskMap.TryGetValue(L, out disk)) disk = DiskIndexOf(L);
                        // Volumes whose disk is unknown get a key of their own.
                        int key = disk >= 0 ? disk : -1 - L;
                        UsbDev u;
                        if (!byDisk.TryGetValue(key, out u))
                        {
                            u = new UsbDev(); u.Letter = L; u.DiskNo = disk; u.Label = label;
                            byDisk[key] = u; rows.Add(u);
                        }
                        else if (u.Label.IndexOf('[') >= 0 && label.IndexOf('[') < 0) u.Label = label;
                        // Builds text such as "E: F:" for a disk with two lettered volumes.
                        u.Letters += (u.Letters.Length > 0 ? " " : "") + L + ":";
                        u.Removable = u.Removable || removable;
                        if (u.Model.Length == 0 && !string.IsNullOrEmpty(model)) u.Model = model;
                        // Free space is summed over all volumes of the disk in GiB, e.g. 2 GiB
                        // plus 0.5 GiB shows 2.5.
                        try { u.FreeGB += d.AvailableFreeSpace / (1024.0 * 1024 * 1024); } catch { }
                    }
                    catch { }
                }
            }
            catch { }
            // DriveInfo lists letters in order, so each row's key letter is its lowest one.
            rows.Sort(delegate(UsbDev a, UsbDev b) { return a.Letter.CompareTo(b.Letter); });
            // Returns an empty list if enumeration itself failed.
            return rows;
        }

        // 把另一路扫描的行并入列表(启动时的快速枚举 / 无盘符U盘), 已有的盘不重复加
        private void MergeUsbScan(List<UsbDev> found)
        {
            try
            {
                if (found == null) return;
                bool added = false;
                foreach (UsbDev u in found)
                {
                    bool dup = false;
                    foreach (UsbDev d in _usbDevs)
                        if (d.Letter == u.Letter || (u.DiskNo >= 0 && d.DiskNo == u.DiskNo)) { dup = true; break; }
                    if (!dup) { _usbDevs.Add(u); added = true; }
                }
                // Nothing new means no re-sort, no summary rebuild and no repaint.
                if (!added) return;
                // No-letter rows use keys from 0xE000 upward, so they always sort after the A–Z
                // rows.
                _usbDevs.Sort(delegate(UsbDev a, UsbDev b) { return a.Letter.CompareTo(b.Letter); });
                RebuildUsbSummary();
                // Repaints only while the USB page (4) is showing.
                if (_page == 4) { MarkUsbRowsShown(); Invalidate(RcUsbListBox); }
            }
            catch { }
        }

        // 无盘符行的占位键: 私用区字符, 不与真实盘符(A-Z)重复
        static char NoLetterKey(int disk) { return (char)(0xE000 + disk); }

        // 没有盘符的 USB 盘(卷没挂盘符, 或整盘未分区)另扫一遍, 作为 NoLetter 行补进列表
        private void ScheduleNoLetterScan()
        {
            // Exchange stores 1 and returns the old value, so a second caller sees 1 and returns
            // while a scan is queued; the flag goes back to 0 on the UI thread once the results
            // are merged.
            if (!_usbNoLetterEnabled || Interlocked.Exchange(ref _usbNoLetterBusy, 1) == 1) return;
            // The toggle is read here, on the calling thread, and the worker uses this copy.
            bool showFixed = _usbShowAtScan;
            ThreadPool.QueueUserWorkItem(delegate
            {
                var found = new List<UsbDev>();
                try
                {
                    Dictionary<int, string> lettersByDisk = KmVolumeMap.LettersByDisk();
                    // Probes physical disk numbers 0 to 31 only.
                    for (int n = 0; n < 32; n++)
                    {
                        int bus; string model; bool rmb; long bytes;
                        if (!KmVolumeDiskNumber.PhysDiskInfo(n, out bus, out model, out rmb, out bytes)) continue;
                        // 7 is BusTypeUsb; USB hard disks only while the toggle is on.
                        if (bus != 7 || (!rmb && !showFixed)) continue;
                        string ls;
                        bool hasVol = lettersByDisk.TryGetValue(n, out ls);
                        // Disks that have a letter are already covered by the letter-based scan.
                        if (hasVol && ls.Length > 0) continue;
                        var u = new UsbDev();
                        // A disk with no entry at all in the letter map has no volumes and is
                        // marked blank (unpartitioned); one with an empty entry has volumes but no
                        // letter.
                        u.DiskNo = n; u.NoLetter = true; u.BlankDisk = !hasVol; u.Removable = rmb; u.Model = model ?? "";
                        // Example: disk 2 gets key 0xE002.
                        u.Letter = NoLetterKey(n);
                        u.Letters = u.BlankDisk ? "(未分区)" : "(无盘符)";
                        u.Label = rmb ? "可移动磁盘" : "移动硬盘";
                        found.Add(u);
                    }
                }
                catch { }
                if (found.Count > 0) AppendDiag("U盘扫描: 无盘符U盘 " + found.Count + " 个");
                InvokeUi((MethodInvoker)delegate { _usbNoLetterBusy = 0; MergeUsbScan(found); });
            });
        }

        // 给无盘符的U盘挂一个空闲盘符(挂到该盘的一个卷上), 失败返回 0 并给出原因
        private char EnsureLetterFor(UsbDev d, out string why)
        {
            why = "";
            // Asks for one free letter; an empty string means none is left.
            string free = PickFreeLetters(1);
            if (free.Length == 0) { why = "没有可用盘符"; return '\0'; }
            List<string> vols = KmVolumeMap.AllVolumeGuids();
            // Walks the volumes from last to first and mounts the free letter on the first volume
            // of this disk that accepts it.
            for (int i = vols.Count - 1; i >= 0; i--)
            {
                if (KmVolumeMap.DiskNumberOfVolumeGuid(vols[i]) != d.DiskNo) continue;
                if (!ShowVolumeLetter(free[0], vols[i])) continue;
                // The row is updated in place; its Letter key stays the placeholder it was listed
                // under.
                d.Letters = free[0] + ":"; d.NoLetter = false;
                return free[0];
            }
            why = "磁盘 " + d.DiskNo + " 上没有可挂载盘符的卷";
            return '\0';
        }

        /// <summary>
        /// Reports BlankDisk for the first listed row whose key is selected; returns false when
        /// none is selected.
        /// </summary>
        private bool IsSelectedBlankDisk()
        {
            foreach (UsbDev d in _usbDevs)
                if (_usbSel.Contains(d.Letter)) return d.BlankDisk;
            return false;
        }

        // ---------------- 一键制作 ----------------
        // sel 为 null 时只做PE启动盘, 否则所选系统一并下载到数据分区「系统镜像」目录
        private void MakeSelectedUsb(OsEntry sel)
        {
            // Guard against re-entry; the flag is cleared on the UI thread at the end of
            // MakeUsbWork.
            if (_usbMaking) { AppendDiag("!! 已在制作U盘中, 忽略这次重复进入"); return; }
            int disk; char letter;
            if (!SelectedTarget(out letter, out disk)) { MessageBox.Show("请先在列表中勾选一个U盘/移动硬盘。", "一键制作U盘", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (IsSystemDisk(disk)) { MessageBox.Show("禁止对系统盘操作!", "一键制作U盘", MessageBoxButtons.OK, MessageBoxIcon.Stop); return; }
            if (!KmConfirmBox.Confirm(this, "一键制作U盘", null, "所选U盘将被格式化清空，重要资料请提前保存！", null, "开始制作", "取消")) return;
            // Two letters are needed: the first for the boot partition and the second for the data
            // partition.
            string ls = PickFreeLetters(2);
            if (ls.Length < 2) { MessageBox.Show("没有可用盘符。", "一键制作U盘", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            _usbMaking = true;
            _usbAllReadySaid = false;
            AppendDiag("一键制作U盘: 磁盘 " + disk + ", 系统 = " + (sel != null ? sel.Title : "(仅PE)"));
            var wait = new RoundWaitForm(this, "正在制作U盘...");
            RoundWaitForm.SuppressProgress(wait);
            RoundWaitForm.SuppressParens(wait);
            try { wait.SetHint(UsbHintPreparing); } catch { }
            wait.Show();
            // A background thread keeps the form responsive and does not keep the process alive on
            // exit.
            var t = new Thread(() => MakeUsbWork(wait, disk, ls[0], ls[1], sel));
            t.IsBackground = true; t.Start();
        }

        // 后台: 备齐PE → 清盘重建(FAT32 引导 + 数据) → 写引导文件/菜单 → 隐藏引导分区 → 数据区复制
        private void MakeUsbWork(RoundWaitForm wait, int disk, char bootL, char dataL, OsEntry sel)
        {
            var errs = new List<string>();
            string fatal = "";
            // AutoRun stays suppressed for the whole run and is restored in the finally block even
            // when a step throws.
            SuppressAutoRunForDiskOps("一键制作U盘");
            try
            {
                string pe10 = EnsureUsbPe10(wait);
                // 10PE is required; throwing here skips every later step and the message becomes
                // the fatal error.
                if (pe10.Length == 0) throw new Exception("10PE 准备失败, 请检查网络后重试。");
                // 7PE 与 PE增强包可缺
                var peSpecs = new List<StagingSpec>();
                foreach (string key in new string[] { "km7pe", "pesoft" })
                {
                    // Optional entries that the config does not list are skipped without error.
                    if (_config == null || !_config.PeEntries.ContainsKey(key)) continue;
                    PeEntry pe = _config.PeEntries[key];
                    var sp = new StagingSpec();
                    sp.Key = key; sp.ConfigKey = key; sp.Card = UsbResLabel(key, "");
                    sp.FileName = key == "pesoft" ? "pesoft.dat" : (!string.IsNullOrEmpty(pe.Filename) ? pe.Filename : KmUsbMbrBoot.Wim7);
                    string local = FindLocalPeFile(sp.FileName), why;
                    // A local copy is used only if it passes the MD5 and size check; otherwise
                    // LocalPath stays unset and the fetcher obtains the file.
                    if (local.Length > 0 && EnsureVerifiedLocal(local, sp.Card, pe.Links != null ? pe.Links.Md5 : "", pe.Size, wait, out why))
                        sp.LocalPath = local;
                    peSpecs.Add(sp);
                }
                Dictionary<string, StagedResult> peGot = FetchUsbResources(peSpecs, UsbDownloadDir(), wait, "制作前准备");
                StagedResult r7, rSoft;
                // A missing key leaves r7 or rSoft null; both are checked for null and Ok before
                // use.
                peGot.TryGetValue("km7pe", out r7);
                peGot.TryGetValue("pesoft", out rSoft);

                // 驱动/工具/系统: 后台并行下载, 写完U盘再复制到数据区
                List<StagingSpec> specs = BuildLmtDataSpecs(sel);
                StagingFetcher fetch = null;
                // Drivers, tools and the chosen system start downloading now, in parallel with the
                // partition and boot writes, and are copied to the data partition at the end.
                if (specs.Count > 0)
                {
                    fetch = new StagingFetcher(_config, UsbDownloadDir(), new Action<string>(AppendDiag), LmtParallelProgress(wait));
                    foreach (StagingSpec sp in specs) fetch.Add(sp);
                    fetch.Start();
                }
                try { wait.BeginWriteStage(); } catch { }

                // 引导分区 = PE 体积 + 300MB, 向上对齐 8MB
                long peBytes = new FileInfo(pe10).Length;
                if (r7 != null && r7.Ok) peBytes += new FileInfo(r7.LocalPath).Length;
                if (rSoft != null && rSoft.Ok) peBytes += new FileInfo(rSoft.LocalPath).Length;
                // Example: 500,000,000 bytes of PE round up to 477 MB, plus 300 gives 777; the
                // next line rounds that up to 784, a multiple of 8.
                int bootMb = (int)((peBytes + 1048575) / 1048576) + 300;
                bootMb = ((bootMb + 7) / 8) * 8;
                wait.SetMain("正在清空U盘并重建分区...");
                // A partition style of 0 is treated as MBR when building the diskpart script.
                bool isMbr = KmUsbMbrBoot.GetPartitionStyle(disk) == 0;
                ProcResult pr = RunDiskpartLinesQuiet(MakeDualDiskpartScript(disk, bootMb, bootL, dataL, _usbExfat, isMbr), "一键制作U盘");
                // On failure the disk is cleaned on its own and then rebuilt with a separate
                // script; only a second failure aborts.
                if (pr.ExitCode != 0)
                {
                    // 失败→先单独清盘, 再在空盘上重建
                    AppendDiag("!! 一键制作: 重建分区首次失败(退出码 " + pr.ExitCode + "): " + (pr.OutputText ?? "").Trim());
                    wait.SetMain("正在检查制作环境中");
                    RunDiskpartLinesQuiet(MakeUsbCleanScript(disk, false), "一键制作U盘(清盘)");
                    pr = RunDiskpartLinesQuiet(MakeUsbRebuildScript(disk, bootMb, bootL, dataL, _usbExfat), "一键制作U盘(重建)");
                }
                if (pr.ExitCode != 0) throw new Exception("重建分区失败:\r\n" + (pr.OutputText ?? "").Trim());
                string bR = bootL + ":\\";
                // The new volume may need a moment before it takes a label.
                bool named = false;
                // Up to 15 tries 300 ms apart, about 4.5 seconds; a failure is only recorded,
                // since the stick still works.
                for (int k = 0; k < 15 && !named; k++)
                {
                    try { named = SetVolumeLabel(dataL, "快马U启动"); } catch { }
                    if (!named) Thread.Sleep(300);
                }
                if (!named) errs.Add("设置U盘名称失败(不影响使用)");

                WaitSay(wait, "正在准备引导分区(记录卷标识)...");
                string volRoot = KmUsbMbrBoot.VolumeRootPath(bootL);
                foreach (string sd in new string[] { "sources", "boot", "EFI\\Boot", "EFI\\Microsoft\\Boot" }) Directory.CreateDirectory(bR + sd);
                int lastPct = -1;
                // Percent is bytes done times 100 over total (100 when total is 0), and the text
                // changes only when the whole percent changes.
                CopyFileWithProgress(pe10, bR + "sources\\kmPE.wim", delegate(long d, long tl)
                {
                    int pct = (int)(tl > 0 ? d * 100 / tl : 100);
                    if (pct != lastPct) { lastPct = pct; wait.SetMain("正在写入PE文件 " + pct + "%"); }
                });
                if (r7 != null && r7.Ok)
                {
                    // A failed 7PE copy is recorded as a step error; the run goes on.
                    try { KmUsbMbrBoot.CopyFileToBootPartition(r7.LocalPath, bootL, volRoot, KmUsbMbrBoot.WimRelPath("7A"), AppendDiag); }
                    catch (Exception ex) { errs.Add("写入7PE失败: " + ex.Message); }
                }
                wait.SetMain("正在写入启动引导...");
                string sysRoot = ResolveSysRootForMenu();
                string efi = Path.Combine(sysRoot, "Windows\\Boot\\EFI\\bootmgfw.efi");
                // Each row is {source on this system, destination under the boot root, name used
                // in error messages}.
                string[][] bootFiles = {
                    new string[] { ResolveSystemSdi(AppendDiag), "boot\\boot.sdi", "boot.sdi" },
                    new string[] { ResolveSystemBootmgr("", AppendDiag), "bootmgr", "bootmgr" },
                    new string[] { ResolveSystemBootNxt(AppendDiag), "BOOTNXT", "" },
                    new string[] { File.Exists(efi) ? efi : "", "EFI\\Boot\\bootx64.efi", "bootx64.efi" },
                    new string[] { File.Exists(efi) ? efi : "", "EFI\\Microsoft\\Boot\\bootmgfw.efi", "bootmgfw.efi" }
                };
                foreach (string[] bf in bootFiles)
                {
                    // An empty third field marks a file that may be missing (BOOTNXT).
                    if (bf[0].Length == 0) { if (bf[2].Length > 0) errs.Add(bf[2] + "失败: 系统里找不到可用的 " + bf[2]); continue; }
                    try { CopyOverwriteInto(bf[0], bR + bf[1]); }
                    catch (Exception ex) { errs.Add(bf[2] + "失败: " + ex.Message); }
                }
                // Two BCD stores are written: one under EFI\Microsoft\Boot for UEFI and one under
                // boot for BIOS boot of kmPE.wim.
                string bcdErr = BuildUsbBcd(bR + "EFI\\Microsoft\\Boot\\BCD", bootL);
                if (bcdErr.Length > 0) errs.Add("UEFI BCD写入失败: " + bcdErr.Trim());
                bcdErr = BuildUsbBcdForPe(bR + "boot\\BCD", "sources\\kmPE.wim", "快马PE急救系统");
                if (bcdErr.Length > 0) errs.Add("BCD写入失败: " + bcdErr.Trim());
                PreparePerPeBootMgr(bR, errs);
                CopyBootMenuResources(bR + "boot", sysRoot);
                CopyUefiMenuResources(bR + "EFI\\Microsoft\\Boot", sysRoot);

                WaitSay(wait, "正在准备 MBR 启动菜单(grub4dos)...");
                string mbrErr;
                KmMbrBootResult mr = KmUsbMbrBoot.Install(bootL, disk, volRoot, AppendDiag, out mbrErr);
                // Only Failed and NoResources are recorded; any other result counts as success.
                if (mr == KmMbrBootResult.Failed || mr == KmMbrBootResult.NoResources) errs.Add("MBR启动菜单: " + mbrErr);
                if (rSoft != null && rSoft.Ok)
                {
                    WaitSay(wait, "正在写入PE增强包(隐藏)...");
                    try { CopyOverwriteInto(rSoft.LocalPath, bR + "pesoft.dat"); HideFileAndMarkSystem(bR + "pesoft.dat"); }
                    catch (Exception ex) { errs.Add("写入PE增强包失败: " + ex.Message); }
                }
                WaitSay(wait, "正在写入引导盘提示文本...");
                try
                {
                    string[] lines = { "制作时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "", "本盘为U盘PE引导文件(KMPE), 请勿删除!", "", "本PE制作官网：www.pe-site.example" };
                    // UTF8Encoding(true) writes a byte-order mark; the file is then made
                    // read-only.
                    File.WriteAllLines(bR + UsbBootWarnFileName, lines, new UTF8Encoding(true));
                    File.SetAttributes(bR + UsbBootWarnFileName, FileAttributes.ReadOnly);
                }
                catch (Exception ex) { errs.Add("写入提示文本失败: " + ex.Message); }
                WaitSay(wait, "正在隐藏引导分区文件...");
                // Hiding comes after every boot-partition write, since those writes go through the
                // boot letter.
                HideBootPartitionFinally(bR, errs, "一键制作");
                HideBootLetterQuietly(wait, bootL, errs);

                // Runs only if data downloads were started; the copy goes to the data partition's
                // letter.
                if (fetch != null)
                {
                    AddStagedHint(fetch, wait);
                    LmtUsbCopyStage(wait, fetch, specs, dataL);
                }
            }
            catch (Exception ex)
            {
                // A fatal error replaces the step list in the final report.
                fatal = ex.Message;
                AppendDiag("!! 一键制作U盘失败: " + ex.Message);
            }
            finally { RestoreAutoRun(); }

            // A fatal error counts as one error however many step errors were collected.
            int errCount = fatal.Length > 0 ? 1 : errs.Count;
            string okBody = "U盘数据分区 " + dataL + ": 已命名 快马U启动(" + (_usbExfat ? "exFAT" : "NTFS") + ")"
                + (sel != null ? ", 所选系统已放入「系统镜像」文件夹。" : "。");
            string failBody = fatal.Length > 0 ? "U盘制作失败:\r\n" + fatal
                : "U盘制作完成, 但以下步骤失败:\r\n" + string.Join("\r\n", errs.ToArray());
            AppendDiag("一键制作U盘: 结束, " + (errCount == 0 ? "成功" : failBody));
            FinishUsbFlow(wait, "U盘制作完成，期待您的使用", okBody, failBody, errCount);
            // _usbMaking is cleared on the UI thread, after the flow is finished and before the
            // result dialog is shown.
            InvokeUi((MethodInvoker)delegate { _usbMaking = false; });
            ShowUsbDoneDialog(wait, "U盘制作完成，期待您的使用", okBody, failBody, errCount);
        }

        // 本地已有的 PE 镜像(下载目录优先, 再找系统盘 ValriNo\pe 与各盘 KMOS); 没有返回空串
        private string FindLocalIso()
        {
            string w = FindPeWimInDownloadDir();
            // The download folder is searched first; the other locations only when it has nothing.
            return w.Length > 0 ? w : FindPeWim();
        }

        // 把本地 PE 与数据清单({源, 相对路径, 分区})写到 root 下的标准数据目录; 写入了返回该目录, 否则空串
        private string WriteCanonicalDat(InstallEngine eng, string root, InstallEngine.LmtPeScan scan, List<string[]> data, string peLocal, string sub)
        {
            try
            {
                // Returns an empty string when the root does not exist, so nothing is created
                // there.
                if (!Directory.Exists(root)) return "";
                string dir = Path.Combine(Path.Combine(root, InstallEngine.CanonicalDataSubdir), sub);
                // The PE file is appended to the caller's list, destined for the efi partition.
                if (File.Exists(peLocal)) data.Add(new string[] { peLocal, Path.GetFileName(peLocal), "efi" });
                int n = 0;
                foreach (string[] f in data)
                {
                    string dst = Path.Combine(dir, f[1]);
                    try { Directory.CreateDirectory(Path.GetDirectoryName(dst)); CopyOverwriteInto(f[0], dst); n++; }
                    catch (Exception ex) { AppendDiag("!! 写入 " + f[1] + " 失败: " + ex.Message); }
                }
                // Returns the directory only if at least one file was copied; per-file failures
                // are logged and skipped.
                return n > 0 ? dir : "";
            }
            catch { return ""; }
        }

        // 诊断开启(KMRE_DIAG=1)时把诊断日志复制一份到 where 目录
        private void WriteLmtDiagFile(string where)
        {
            try
            {
                string log = DiagLogPath();
                if (!File.Exists(log) || !Directory.Exists(where)) return;
                // Overwrites any earlier copy of the log in the target folder.
                File.Copy(log, Path.Combine(where, "km_lmt_diag.log"), true);
            }
            catch { }
        }

        // ---------------- ISO ----------------
        // U盘页列表框下方的 ISO 路径框 + 生成按钮, 只在 ISO 模式打开时显示
        private void BuildIsoControls()
        {
            _isoBarPanel = new Panel();
            // Fixed position under the USB list box, in form client coordinates.
            _isoBarPanel.Bounds = new Rectangle(130, 370, 540, 30);
            _isoBarPanel.BackColor = ClrPageBg;
            _isoPath = new TextBox();
            _isoPath.Bounds = new Rectangle(0, 2, 420, 26);
            _isoPath.Font = UiFonts.Ui("Microsoft YaHei UI", 10f);
            _isoPath.Text = IsoDefaultPath();
            Button gen = new Button();
            gen.Bounds = new Rectangle(430, 1, 110, 28);
            gen.Text = "生成ISO";
            gen.Font = UiFonts.Ui("Microsoft YaHei UI", 9f);
            gen.FlatStyle = FlatStyle.Flat;
            gen.BackColor = Color.White;
            gen.Click += delegate { GenIsoClick(); };
            _isoBarPanel.Controls.Add(_isoPath);
            _isoBarPanel.Controls.Add(gen);
            Controls.Add(_isoBarPanel);
            UpdateIsoBar();
        }

        private void UpdateIsoBar()
        {
            // The bar shows only on the USB page (4) with ISO mode on, and is hidden on every
            // other page.
            if (_isoBarPanel != null) _isoBarPanel.Visible = _page == 4 && _isoBar;
        }

        private static string IsoDefaultPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "快马PE.iso");
        }

        // 生成PE启动ISO, 失败抛出原因(GenIsoLastErr)
        private static class IsoMaker
        {
            internal static void Make(string target)
            {
                // The shared error text is cleared first so that an earlier failure's message is
                // not reported again.
                GenIsoLastErr = "";
                if (!BuildBootIso(target, null))
                    throw new Exception(GenIsoLastErr.Length > 0 ? GenIsoLastErr : "生成ISO失败");
            }
        }
    }

    internal static class LmtUsbMaker
    {
        // 去掉文案里的括号段, 如 "正在准备 10PE(首次使用需下载约 700MB)..." -> "正在准备 10PE..."
        internal static string NoParenText(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Removes optional leading whitespace plus one bracketed group with ASCII or
            // full-width brackets; a group containing another bracket is not matched as a whole.
            return Regex.Replace(s, @"\s*[(（][^()（）]*[)）]", "");
        }
    }
}
