/*
 * Handles two long-running jobs from the main window: writing an ISO image to a removable disk,
 * and adding or removing a local PE boot entry. It also handles the admin login and logout flow
 * and the background config refresh. Each long job shows a RoundWaitForm and does its work on a
 * background thread. The UI thread pumps messages until the worker closes that form through
 * InvokeUi, so the calling method only returns once the job has finished. Admin login and logout
 * both finish by reloading the config and redrawing the page, and neither is allowed while a
 * download, install or wait form is active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using ValriNo.Core;

namespace ValriNo.App
{
    /// <summary>主窗体</summary>
    public partial class MainForm : Form
    {
        // =================================================================
        //  ISO格式 —— 烧录 ISO 镜像到 U盘 (bootdisk 式)
        // =================================================================
        void IsoBurnUsb(string preIso = null)
        {
            int disk; char letter;
            // Nothing happens unless exactly the checked list row yields both a drive letter and a
            // disk number. The system-disk check below runs before any dialog, so the system disk
            // can never reach the diskpart scripts.
            if (!SelectedTarget(out letter, out disk))
            { MessageBox.Show("请先在列表中勾选一个U盘/移动硬盘。", "ISO格式", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (IsSystemDisk(disk))
            { MessageBox.Show("禁止对系统盘操作!", "ISO格式", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // A caller can pass an ISO path to skip the file picker. Both null and an empty string
            // fall through to the dialog, and cancelling it leaves the path empty, which is
            // rejected below.
            string iso = (preIso != null && preIso.Length > 0) ? preIso : "";
            if (iso.Length == 0)
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "选择要烧录的 ISO 镜像";
                    ofd.Filter = "ISO 镜像(*.iso)|*.iso|所有文件(*.*)|*.*";
                    if (ofd.ShowDialog(this) == DialogResult.OK) iso = ofd.FileName;
                }
            }
            if (iso.Length == 0 || !File.Exists(iso))
            { MessageBox.Show("未选择有效的 ISO 镜像文件。", "ISO格式", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // A length that cannot be read stays 0, and the confirmation text then omits the size
            // line rather than showing "0".
            long isoLen = 0; try { isoLen = new FileInfo(iso).Length; } catch { }
            DialogResult ok = MessageBox.Show(
                "ISO格式将【清空整盘】并重建分区:\r\n"
                + "· 引导分区 = 镜像体积 + 约100MB (FAT32, 完成后自动隐藏盘符)\r\n"
                + "· 剩余空间 = " + (_usbExfat ? "exFAT" : "NTFS") + "数据分区 (命名为 快马U启动)\r\n\r\n"
                + "镜像: " + Path.GetFileName(iso) + (isoLen > 0 ? "\r\n大小: " + FormatBytes(isoLen) : "") + "\r\n\r\n"
                + "磁盘上所有数据将被删除! 确认开始?", "ISO格式", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (ok != DialogResult.Yes) return;

            // Two unused letters are wanted, one for the boot partition and one for the data
            // partition. If only one is free, dataL becomes '\0' and the job falls back to the
            // single-partition layout.
            string freeLs = PickFreeLetters(2);
            if (freeLs.Length == 0) { MessageBox.Show("没有可用盘符。", "ISO格式", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            char bootL = freeLs[0], dataL = freeLs.Length > 1 ? freeLs[1] : '\0';
            // split decides which diskpart script runs. It can also be cleared later by the
            // fallback path, and after that it gates the volume naming, the driver download and
            // the wording of the final message.
            bool split = dataL != '\0';

            // bootdisk 式: 先按镜像体积 + 预留 重建分区(引导FAT32按体积拉宽), 再解压 ISO 到引导盘
            long isoLen2 = 0;
            try { isoLen2 = new FileInfo(iso).Length; } catch { }
            // Worked example: an ISO of exactly 700 MiB gives isoMb=700 and bootMb=800, which is
            // already a multiple of 8. An ISO of 1000 MiB plus 1 byte rounds up to 1001, plus 100
            // gives 1101, and aligning up to 8 gives 1104.
            long isoMb = (isoLen2 + 1048575) / 1048576;            // 向上取整 MB
            int bootMb = (int)(isoMb + 100);                       // 镜像体积 + 约100MB
            bootMb = ((bootMb + 7) / 8) * 8;                       // 向上对齐到8MB
            // The 160 MB floor covers tiny images. A 1-byte file gives 1, then 101, then 104 after
            // alignment, and is finally raised to 160.
            if (bootMb < 160) bootMb = 160;

            // The wait form is shown before the worker starts because the worker calls SetMain and
            // SetProgress on it straight away.
            RoundWaitForm wait = new RoundWaitForm(this, "正在烧录ISO镜像，请等待...");
            wait.Show();
            Thread th = new Thread(delegate()
            {
                // diag gathers non-fatal problems. The job still counts as successful, and these
                // notes are appended as hints under the final success message.
                List<string> diag = new List<string>();
                string msg; bool ok2 = false;
                try
                {
                    wait.SetMain("正在清空U盘并重建分区(引导 " + bootMb + "MB + 数据)...");
                    ProcResult pr;
                    if (split)
                    {
                        // The boot partition is created first with a fixed size, formatted FAT32
                        // and marked active. The rest of the disk becomes the data partition.
                        // Letters are assigned only after both partitions are formatted, using the
                        // free letters picked earlier.
                        var p1 = new List<string>
                        {
                            "rescan",
                            "select disk " + disk,
                            "attributes disk clear readonly",
                            "clean",
                            "convert mbr",
                            "create partition primary size=" + bootMb,
                            "select partition 1",
                            "format fs=fat32 quick label=KMPE",
                            "active",
                            "create partition primary",
                            "select partition 2",
                            "format fs=" + (_usbExfat ? "exfat" : "ntfs") + " quick label=KMData",
                            "select partition 1",
                            "assign letter=" + bootL,
                            "select partition 2",
                            "assign letter=" + dataL,
                            "exit"
                        };
                        pr = RunDiskpartLinesQuiet(p1, "ISO模式制作U盘");
                        // A non-zero exit from the two-partition script is taken to mean the disk
                        // is too small to split. The whole disk is then wiped again and rebuilt as
                        // one FAT32 partition.
                        if (pr.ExitCode != 0)
                        {
                            // 容量不足以拆分 -> 回退整盘单分区
                            wait.SetMain("容量不足以拆分, 回退为单 FAT32 分区方案...");
                            var p2 = new List<string>
                            {
                                "rescan",
                                "select disk " + disk,
                                "attributes disk clear readonly",
                                "clean",
                                "convert mbr",
                                "create partition primary",
                                "select partition 1",
                                "format fs=fat32 quick label=快马U启动",
                                "active",
                                "assign letter=" + bootL,
                                "exit"
                            };
                            pr = RunDiskpartLinesQuiet(p2, "ISO模式制作U盘(单分区回退)");
                            // From here on the job behaves as unsplit, so no label is set on dataL
                            // and no driver is copied to it, even though a data letter was
                            // reserved.
                            split = false;
                        }
                    }
                    else
                    {
                        var p2 = new List<string>
                        {
                            "rescan",
                            "select disk " + disk,
                            "attributes disk clear readonly",
                            "clean",
                            "convert mbr",
                            "create partition primary",
                            "select partition 1",
                            "format fs=fat32 quick label=快马U启动",
                            "active",
                            "assign letter=" + bootL,
                            "exit"
                        };
                        pr = RunDiskpartLinesQuiet(p2, "ISO模式制作U盘(单分区)");
                    }
                    // pr is the result of whichever script ran last. In the fallback case that is
                    // the single-partition retry, so only its failure stops the job here.
                    if (pr.ExitCode != 0)
                        msg = "重建分区失败:\r\n" + (pr.OutputText ?? "");
                    else
                    {
                        // Progress bands used by the job: 0–8 partitioning, 10–88 extraction, 90
                        // boot code, 93 hiding files, 96 hint text, 97 driver, 100 done.
                        wait.SetProgress(8);

                        // 给第2分区起名叫「快马U启动」(拆分方案)
                        if (split)
                        {
                            wait.SetMain("正在设置U盘名称(快马U启动)...");
                            bool named = false;
                            // The new volume may not accept a label immediately after formatting,
                            // so the label is retried up to 15 times with a 300 ms pause after
                            // each failure, about 4.5 s at most. A final failure is only recorded
                            // as a hint.
                            for (int attempt = 0; attempt < 15 && !named; attempt++)
                            {
                                try { named = SetVolumeLabel(dataL, "快马U启动"); } catch { }
                                if (!named) System.Threading.Thread.Sleep(300);
                            }
                            if (!named) diag.Add("设置U盘名称失败(不影响使用)");
                        }
                        wait.SetProgress(10);

                        Action<int, string> onExtractProgress = delegate(int p, string fname)
                        {
                            // The 0–100 extraction percentage is squeezed into the 10–88 band. For
                            // example, p=50 gives 10+3900/100 = 49, and p=100 gives 88. The clamp
                            // keeps any value above 100 inside the band.
                            int mapP = 10 + (int)((long)p * 78 / 100);
                            if (mapP > 88) mapP = 88;
                            wait.SetProgress(mapP);
                            wait.SetMain(string.IsNullOrEmpty(fname) ? ("正在解压ISO镜像 " + p + "%")          : ("正在解压ISO镜像 " + p + "%  (" + fname + ")"));
                        };
                        // ExtractIsoNative reports failure by returning a non-empty message rather
                        // than throwing. An empty string means the boot partition now holds the
                        // image contents.
                        string extractError = ExtractIsoNative(iso, bootL, onExtractProgress);
                        if (extractError.Length == 0)
                        {
                            wait.SetProgress(90);
                            wait.SetMain("正在写入启动引导(90%)...");
                            // Only a style value of 0 skips bootsect. Any other returned value
                            // runs bootsect against the boot letter.
                            bool isMbrDisk = KmUsbMbrBoot.GetPartitionStyle(disk) == 0; // 0=MBR
                            // Legacy BIOS 引导: bootsect 把扇区码写入对应引导分区
                            // MBR 盘跳过 bootsect: 由引导菜单负责引导, 避免安全软件弹窗
                            if (!isMbrDisk)
                            {
                                try
                                {
                                    // The boot code is written with bootsect. A non-zero exit or
                                    // an exception is kept as a hint, and the rest of the
                                    // finishing steps still run.
                                    ProcResult bs = ProcessRunner.Run("bootsect.exe", "/nt60 " + bootL + ": /mbr", null, 0, 936);
                                    if (bs.ExitCode != 0) diag.Add("写入Legacy引导失败: " + (bs.OutputText ?? "").Trim());
                                }
                                catch (Exception e){ diag.Add("bootsect失败: " + e.Message); }
                            }
                            else AppendDiag("ISO烧录: MBR 盘跳过 bootsect(由引导菜单负责引导, 避免安全软件弹窗)");
                            // BCD：生成 EFI\Microsoft\Boot\BCD 并复制到 \Boot\BCD
                            try
                            {
                                // The BCD store is built under EFI\Microsoft\Boot first, and a
                                // copy overwrites \Boot\BCD only when BuildUsbBcd returns an empty
                                // string. If the build fails, the second path is left as it came
                                // from the ISO.
                                string bl = BuildUsbBcd(bootL + ":" + Path.DirectorySeparatorChar + "EFI\\Microsoft\\Boot\\BCD", bootL);
                                if (bl.Length != 0) diag.Add("BCD写入失败: " + bl.Trim());
                                else File.Copy(bootL + ":" + Path.DirectorySeparatorChar + "EFI\\Microsoft\\Boot\\BCD", bootL + ":" + Path.DirectorySeparatorChar + "Boot\\BCD", true);
                            }
                            catch (Exception e){ diag.Add("BCD写入异常: " + e.Message); }
                            // bootdisk 式收尾: 隐藏引导分区里所有文件(不含数据分区)
                            wait.SetProgress(93);                           // 提示:隐藏文件前
                            wait.SetMain("正在隐藏引导分区文件(93%)...");
                            // This runs before the hint file is written, so the hint file itself
                            // is not part of this hiding pass.
                            try { HideAllFilesUnder(bootL + ":" + Path.DirectorySeparatorChar); } catch (Exception e) { diag.Add("隐藏引导文件失败: " + e.Message); }
                            wait.SetProgress(96);                           // 提示:引导文本前
                            wait.SetMain("正在写入引导盘提示文本(96%)...");
                            try
                            {
                                string hintTxt = bootL + ":" + Path.DirectorySeparatorChar + UsbBootWarnFileName;
                                string[] lines = new string[] {
                                    "制作时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                    "",
                                    "本盘为U盘PE引导文件(KMPE), 请勿删除!",
                                    "",
                                    "本PE制作官网：www.pe-site.example"
                                };
                                // The UTF-8 write with a byte-order mark is tried first. If it
                                // throws, the same lines are written again without the mark.
                                try { File.WriteAllLines(hintTxt, lines, new UTF8Encoding(true)); }
                                catch { File.WriteAllLines(hintTxt, lines, new UTF8Encoding(false)); }
                                // The hint file is made read-only last. Failure to set the
                                // attribute is ignored and not reported.
                                try { File.SetAttributes(hintTxt, FileAttributes.ReadOnly); } catch { }
                            }
                            catch (Exception e) { diag.Add("写入提示文本失败: " + e.Message); }
                            // 仅拆分方案: 下载万能网卡驱动 netdrv.exe 到数据分区
                            bool drvCopied = false;
                            // The driver step needs both a split layout and a real data letter. On
                            // the single-partition path the whole block is skipped and drvCopied
                            // stays false.
                            if (split && dataL != '\0')
                            {
                                wait.SetProgress(97);
                                wait.SetMain("正在下载驱动软件...");
                                // Downloads land in a per-user temporary folder under
                                // LocalApplicationData and are then copied to the data partition.
                                // A failure to create the folder is ignored, and the download call
                                // then deals with the missing folder.
                                string tmpDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValriNo", "usbtmp");
                                try { Directory.CreateDirectory(tmpDir); } catch { }
                                string drvPath = "";
                                try
                                {
                                    InstallEngine de = new InstallEngine();
                                    de.IsPaused = delegate() { return false; };
                                    de.Log = delegate(string s) { AppendDiag("DRV2 " + s); };
                                    de.ItemProgress = delegate(ItemProgressInfo ip)
                                    {
                                        if (ip == null) return;
                                        string st = ip.StatusText == null ? "" : ip.StatusText;
                                        string txt;
                                        if (st.IndexOf("校验", StringComparison.Ordinal) >= 0)
                                            txt = "正在校验驱动软件 " + (int)ip.Percent + "%";
                                        else if (st.IndexOf("就绪", StringComparison.Ordinal) >= 0 || st.IndexOf("成功", StringComparison.Ordinal) >= 0)
                                        { wait.SetMain("驱动软件已就绪"); return; }
                                        else
                                        {
                                            string spd = ip.SpeedBps > 0 ? ("  速度 " + FormatSpeed(ip.SpeedBps)) : "";
                                            txt = "正在下载驱动软件 " + (int)ip.Percent + "%" + spd;
                                        }
                                        wait.SetMain(txt);
                                    };
                                    // A download failure, whether an empty path, a missing file or
                                    // an exception, is turned into a hint. The burn itself is
                                    // still reported as complete.
                                    drvPath = de.DownloadResourceTo(_config, "netdrv", tmpDir, "netdrv.exe", "");
                                }
                                catch (Exception de2)
                                {
                                    AppendDiag("!! ISO驱动下载异常: " + de2);
                                    drvPath = "";
                                }
                                if (drvPath.Length == 0 || !File.Exists(drvPath))
                                    diag.Add("提示: 驱动软件下载失败(网络/服务器), 已跳过复制(可稍后重试制作)");
                                else
                                {
                                    long drvLen = 0;
                                    try { drvLen = new FileInfo(drvPath).Length; } catch { }
                                    long drvFree = 0;
                                    try { drvFree = new System.IO.DriveInfo(dataL.ToString()).AvailableFreeSpace; } catch { }
                                    // Copying is skipped only when both the file size and the free
                                    // space are known and the space is too small. If either value
                                    // could not be read it stays 0, and the copy is attempted
                                    // anyway.
                                    if (drvLen > 0 && drvFree > 0 && drvFree < drvLen)
                                        diag.Add("提示: 数据分区剩余空间不足, 驱动软件未复制");
                                    else
                                    {
                                        wait.SetMain("正在复制驱动软件到数据分区...");
                                        try
                                        {
                                            string dest = dataL + ":" + Path.DirectorySeparatorChar + Path.GetFileName(drvPath);
                                            // The callback only updates the status text. A total
                                            // of 0 is shown as 100% so the division never happens
                                            // on zero.
                                            CopyFileWithProgress(drvPath, dest, delegate(long done, long total)
                                            {
                                                double pct = total > 0 ? (double)done / (double)total : 1.0;
                                                wait.SetMain("正在复制驱动软件到数据分区 " + (int)(pct * 100) + "%");
                                            });
                                            drvCopied = true;
                                        }
                                        catch (Exception ce) { diag.Add("复制驱动软件失败: " + ce.Message); }
                                    }
                                }
                            }
                            wait.SetMain("正在进行最后的优化中");
                            // This final step runs after the driver copy and its exceptions are
                            // swallowed completely. Hiding the boot letter comes after it, and a
                            // failure there is kept as a hint.
                            try { HideBootPartitionFinally(bootL + ":" + Path.DirectorySeparatorChar, diag, "ISO收尾"); } catch { }
                            // 隐藏引导盘盘符
                            if (!HideVolumeLetter(bootL)) diag.Add("隐藏引导盘盘符失败(盘符仍会显示)");
                            wait.SetProgress(100);
                            wait.SetMain("烧录完成!");
                            ok2 = true;
                            // The success text reports the boot size in MB and, for a split disk,
                            // the data letter and file system. It adds a note when the driver was
                            // copied, followed by any collected hints.
                            msg = "烧录完成!\r\nISO 已写入U盘引导分区(" + bootMb + "MB FAT32, 盘符已隐藏)。\r\n" + (split ? ("U盘数据分区 " + dataL + ": 已命名 快马U启动(" + (_usbExfat ? "exFAT" : "NTFS") + ")" + (drvCopied ? "(万能网卡驱动已放入该盘)。\r\n" : "。\r\n")) : "") + (diag.Count > 0 ? ("\r\n提示:\r\n" + string.Join("\r\n", diag) + "\r\n") : "") + "可尝试用该U盘启动。";
                        }
                        else msg = "解压ISO失败:\r\n" + extractError;
                    }
                }
                catch (Exception e) { msg = "烧录失败: " + e.Message; }
                // This line runs on both success and failure. msg is assigned on every branch
                // above, including the outer catch, so it is always set here.
                wait.SetMain(ok2 ? "烧录完成!" : "烧录失败");
                // The message box, the closing of the wait form and the drive rescan run on the UI
                // thread. Closing the wait form is what lets the pumping loop below exit.
                try { InvokeUi(new MethodInvoker(delegate()
                {
                    MessageBox.Show(msg, "ISO格式", MessageBoxButtons.OK, ok2 ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                    try { wait.Close(); } catch { }
                    ScanUsbDrives();
                    Invalidate(RcContent);
                })); } catch { }
            });
            // This is a background thread, so it does not keep the process alive if the app exits
            // mid-burn.
            th.IsBackground = true; th.Start();
            // The loop keeps the UI responsive while blocking this method until the worker's UI
            // callback closes the wait form. The 50 ms sleep stops the pump from spinning at full
            // CPU.
            while (!wait.IsDisposed && wait.Visible)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            try { wait.Dispose(); } catch { }
        }

        // ============================================================
        //  本地PE (bootmgr 模式)
        // ============================================================
        void RefreshLocalPeState()
        {
            // 判断依据 = 开机菜单里是否真有该启动项;
            // 检测不到(有GUID但无PE项)时顺手清掉过期状态, 避免按钮卡在「卸载本地PE」
            try
            {
                // The installed flag follows the boot menu itself. A leftover record with no
                // matching entry is cleared here, and any exception leaves the flag false.
                _peLocalInstalled = BcdCli.HasPeBootEntry();
                if (!_peLocalInstalled && BcdCli.HasPeGuids())
                {
                    try { BcdCli.ClearState(); } catch { }
                    try
                    {
                        AppendDiag("本地PE状态: 开机菜单里已无 PE 项, 已清除过期安装记录, 按钮显示为『安装本地PE』");
                    }
                    catch { }
                }
            }
            catch { _peLocalInstalled = false; }
        }

        // 静默写入续期密钥, 失败不影响主流程
        void WriteReKeySilently(string scope)
        {
            // Any failure from EnsureKey is swallowed so the calling install flow carries on
            // regardless.
            try { KmReKeyTiming.EnsureKey(_downloadDir, scope, AppendDiag); } catch { }
        }

        /// <summary>
        /// Installs the local PE entry on a worker thread while the wait form pumps messages. It
        /// first looks for a local PE image and downloads and verifies one if none is found, then
        /// hands the image to PeBoot.Prepare. _peLocalInstalled is set to true only from the
        /// success callback on the UI thread.
        /// </summary>
        void InstallLocalPe()
        {
            RoundWaitForm wait = new RoundWaitForm(this, "正在准备本地PE...");
            wait.Show();
            AppendDiag("== 开始安装本地PE");
            Thread th = new Thread(delegate()
            {
                try
                {
                    // An empty result from FindPeWim means no local image exists, so the download
                    // path runs. Otherwise the existing image is used directly.
                    string wim = FindPeWim();
                    if (wim.Length == 0)
                    {
                        // 本地没有 PE 镜像 -> 先下载并校验
                        wait.SetMain("正在下载本地PE镜像...");
                        InstallEngine eng = new InstallEngine();
                        if (_config == null || _config.OsEntries == null)
                            throw new Exception("系统配置未加载成功, 无法获取PE下载地址");
                        // The download workspace is the configured download directory, or the
                        // fixed fallback path when that directory is empty.
                        eng.WorkspaceOverride = _downloadDir.Length > 0 ? _downloadDir : "D:\\KMOS";
                        eng.PeKey = "km10pe";
                        eng.Log = delegate(string s) { AppendDiag("DL " + s); };
                        eng.Progress = delegate(int p) { };
                        eng.ItemProgress = delegate(ItemProgressInfo ip)
                        {
                            if (ip == null) return;
                            string st = ip.StatusText ?? "";
                            if (st.IndexOf("下载", StringComparison.Ordinal) >= 0)
                                wait.SetMain("正在下载本地PE镜像  " + (int)ip.Percent + "%    " + FormatSpeed(ip.SpeedBps));
                            else if (st.IndexOf("校验", StringComparison.Ordinal) >= 0)
                                wait.SetMain("正在校验本地PE  " + (int)ip.Percent + "%");
                        };
                        // RunPeOnly only produces a usable result if PeWimPath afterwards points
                        // to an existing file. Otherwise the job throws, and the message is shown
                        // through the catch below.
                        eng.RunPeOnly(_config);
                        wim = eng.PeWimPath;
                        if (string.IsNullOrEmpty(wim) || !File.Exists(wim))
                            throw new Exception("PE下载校验未完成, 未生成引导副本");
                    }
                    wait.SetMain("正在安装本地PE...");
                    // Log lines from Prepare go to the diagnostic log. Lines that mention the
                    // backup item or the boot entry also update the status shown to the user.
                    PeBootResult res = PeBoot.Prepare(wim, delegate(string s)
                    {
                        AppendDiag("PE " + s);
                        if (s.IndexOf("备用", StringComparison.Ordinal) >= 0 || s.IndexOf("启动项", StringComparison.Ordinal) >= 0)
                            wait.SetMain("正在安装本地PE: 写入开机启动项...");
                    });
                    AppendDiag("本地PE安装完成: " + res.PeGuid);
                    // The renewal key is written only after a successful install, and its failure
                    // never affects the result.
                    WriteReKeySilently("install");
                    wait.SetMain("本地PE安装完成!");
                    Thread.Sleep(600);
                    // The short sleep keeps the final status visible. The message box is then
                    // shown before the wait form closes, so the user reads it while the wait form
                    // is still up.
                    InvokeUi(new MethodInvoker(delegate()
                    {
                        MessageBox.Show("本地PE安装完成!\r\n\r\n重启后在开机菜单选择\r\n\"快马PE急救系统\" 或 \"快马PE急救系统 （备用）\" 即可进入PE。\r\n默认仍启动原系统。", "安装本地PE", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        try { wait.Close(); } catch { }
                        _peLocalInstalled = true;
                        Invalidate(RcContent);
                    }));
                }
                catch (Exception ex)
                {
                    // The full exception, including the stack, goes to the diagnostic log, while
                    // only ex.Message is shown to the user.
                    AppendDiag("!! 本地PE安装失败: " + ex);
                    wait.SetMain("本地PE安装失败");
                    try { wait.AppendLine(ex.Message); } catch { }
                    InvokeUi(new MethodInvoker(delegate()
                    {
                        try { wait.Close(); } catch { }
                        MessageBox.Show("本地PE安装失败: " + ex.Message + "\r\n详情见 %LOCALAPPDATA%\\ValriNo\\ValriNo_dl.log", "安装本地PE", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
            });
            th.IsBackground = true; th.Start();
            while (!wait.IsDisposed && wait.Visible)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            try { wait.Dispose(); } catch { }
        }

        /// <summary>
        /// Removes the PE boot entries, sets the default entry back to "current" and clears the
        /// stored state, in that order. A failure at any step skips the rest and shows the error,
        /// and the installed flag is then left unchanged.
        /// </summary>
        void UninstallLocalPe()
        {
            RoundWaitForm wait = new RoundWaitForm(this, "正在卸载本地PE中，请等待...");
            wait.Show();
            Thread th = new Thread(delegate()
            {
                int t0 = Environment.TickCount;
                try
                {
                    BcdCli.RemoveOldEntries();
                    BcdCli.SetDefaultEntry("current");
                    BcdCli.ClearState();
                    // If the steps take less than a second, the worker sleeps for the remainder so
                    // the wait form stays up at least 1000 ms. For example, if the steps took 300
                    // ms it sleeps 700 ms.
                    int left = 1000 - (Environment.TickCount - t0);   // 等待窗至少显示 1 秒
                    if (left > 0) Thread.Sleep(left);
                    wait.SetMain("本地PE已卸载");
                    InvokeUi(new MethodInvoker(delegate()
                    {
                        MessageBox.Show("本地PE已卸载\r\n开机菜单已恢复默认原系统启动。", "卸载本地PE", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        try { wait.Close(); } catch { }
                        _peLocalInstalled = false;
                        Invalidate(RcContent);
                    }));
                }
                catch (Exception ex)
                {
                    AppendDiag("!! 本地PE卸载失败: " + ex);
                    InvokeUi(new MethodInvoker(delegate()
                    {
                        try { wait.Close(); } catch { }
                        MessageBox.Show("卸载失败: " + ex.Message, "卸载本地PE", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
            });
            th.IsBackground = true; th.Start();
            while (!wait.IsDisposed && wait.Visible)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            try { wait.Dispose(); } catch { }
        }

        // ============================================================
        //  管理员登录
        // ============================================================
        bool VipBadgeIsDoubleClick(Point p)
        {
            // Only clicks inside the VIP label area count. A click outside returns false without
            // updating the last-click state, so it does not break a pair started inside.
            if (!RcVipSysLabel.Contains(p)) return false;
            int now = Environment.TickCount;
            int dt = now - _vipLastTick;
            // A double click needs a second click within 600 ms and within 8 px on both axes. The
            // dt >= 0 check discards a negative difference.
            bool dbl = dt >= 0 && dt <= 600 && Math.Abs(p.X - _vipLastX) <= 8 && Math.Abs(p.Y - _vipLastY) <= 8;
            _vipLastTick = now; _vipLastX = p.X; _vipLastY = p.Y;
            // Resetting the tick means a third quick click is compared against 0 instead of the
            // second click, so it starts a new pair instead of counting again.
            if (dbl) _vipLastTick = 0;   // 双击后复位, 第三下不再连成双击
            return dbl;
        }

        /// <summary>
        /// Same 600 ms / 8 px double-click test as the VIP badge, but with its own state fields and
        /// no hit-area check, so the caller must already have hit-tested the point.
        /// </summary>
        bool AdminVerIsDoubleClick(Point p)
        {
            int now = Environment.TickCount;
            int dt = now - _verDblTick;
            bool dbl = dt >= 0 && dt <= 600 && Math.Abs(p.X - _verDblX) <= 8 && Math.Abs(p.Y - _verDblY) <= 8;
            _verDblTick = now; _verDblX = p.X; _verDblY = p.Y;
            if (dbl) _verDblTick = 0;
            return dbl;
        }

        /// <summary>
        /// Logging out is refused while a long task runs and needs explicit confirmation. After
        /// that, the session is reset, the page goes home and the config is reloaded so the
        /// non-admin settings apply.
        /// </summary>
        void ExitVipLogin()
        {
            if (!KmVipSession.Active) return;
            if (LongTaskRunning())
            {
                MessageBox.Show(this, "正在下载或安装, 暂时不能退出管理员登录。\r\n请等当前任务结束后再退出。", "管理员", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, "当前为管理员登录状态。\r\n是否退出登录?", "管理员", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            try { KmVipSession.Reset(); } catch { }
            GoHomeAfterConfigSwitch();
            ReloadConfigNow("管理员退出成功");
        }

        // 下载/安装线程或等待窗仍在 -> 视为有长任务
        bool LongTaskRunning()
        {
            // A task counts as running if the engine thread is alive or any other visible
            // RoundWaitForm is open. The burn and local PE jobs leave a wait form open, so they
            // count too.
            try { if (_engineThread != null && _engineThread.IsAlive) return true; } catch { }
            try
            {
                foreach (Form f in Application.OpenForms)
                    if (f != null && f != this && f is RoundWaitForm && f.Visible) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Clears category, selection, scroll, hover and USB-system selection back to their
        /// defaults before switching to page 0. This stops indexes from the old config from
        /// pointing into the reloaded lists.
        /// </summary>
        void GoHomeAfterConfigSwitch()
        {
            try
            {
                _cat = 0;
                _selRow = -1;
                _scroll = 0;
                _phNav = -1;
                _hoverNav = -1;
                _usbSysSel = -1;
                _usbSysEntry = null;
                _usbSysScroll = 0;
                _warnText = "";
                SetPage(0);
            }
            catch { }
        }

        void OpenVipEntry()
        {
            // The same entry point acts as a toggle: while a session is active it routes to the
            // logout flow instead.
            if (KmVipSession.Active) { ExitVipLogin(); return; }
            if (LongTaskRunning())
            {
                MessageBox.Show(this, "正在下载或安装, 暂时不能登录管理员。\r\n请等当前任务结束后再试。", "管理员", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The dialog receives KmVipSession.TryActivate as its verifier. An OK result is taken
            // to mean verification passed.
            using (VipLoginForm dlg = new VipLoginForm(new VipLoginForm.VerifyHandler(KmVipSession.TryActivate)))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // The home passcode gate is opened before the reload, so the refreshed home
                    // page is drawn already unlocked.
                    UnlockHomeFromAdmin();
                    ReloadConfigNow("管理员登录成功");
                }
            }
        }

        void UnlockHomeFromAdmin()
        {
            try
            {
                _vipUnlocked = true;
                _vipFocus = false;
                _vipBad = false;
                _vipTyped = false;
                AppendDiag("管理员验证通过 -> 首页口令门同时解开");
                RefreshHomeStatus();
                Invalidate();
            }
            catch { }
        }

        /// <summary>
        /// Each refresh step is guarded on its own, so a failure in LoadConfig still lets the list
        /// rebuild, status update and repaint run. The message box is always shown with the given
        /// title.
        /// </summary>
        void ReloadConfigNow(string title)
        {
            try { LoadConfig(); } catch { }
            try { BuildUsbSysList(); } catch { }
            try { UpdateHomeReady(); } catch { }
            try { Invalidate(); } catch { }
            MessageBox.Show(this, title, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // 进入 U盘页时后台重新拉取配置 (3 秒内不重复拉取)
        void PullConfigOnEnterUsbPage()
        {
            // This throttle stops repeated page switches from starting several background loads.
            // Only calls at least 3000 ms after the last one get through.
            if ((DateTime.Now - _lastCfgPull).TotalMilliseconds < 3000) return;
            _lastCfgPull = DateTime.Now;
            try
            {
                // LoadConfig runs on a thread-pool thread. The USB system list is then rebuilt and
                // repainted on the UI thread, and the USB list box is also repainted when page 4
                // is showing.
                ThreadPool.QueueUserWorkItem(delegate(object state)
                {
                    try
                    {
                        LoadConfig();
                        try
                        {
                            InvokeUi(new MethodInvoker(delegate()
                            {
                                try { BuildUsbSysList(); } catch { }
                                try
                                {
                                    Invalidate(RcContent);
                                    if (_page == 4) Invalidate(RcUsbListBox);
                                }
                                catch { }
                            }));
                        }
                        catch { }
                    }
                    catch { }
                });
            }
            catch { }
        }
    }
}
