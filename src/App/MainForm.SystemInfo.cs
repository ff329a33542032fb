/*
 * Gathers machine information for the main form's home screen and does first-run setup.
 * LoadSystemInfo picks a download folder and probes connectivity. It then fills info rows 0–7
 * through SetRow, whose getters draw on WMI queries, the registry, bcdedit output and UEFI
 * firmware variables; a failing getter leaves its row blank instead of stopping the others. Three
 * flags, _hwDone, _netOk and _cfgOk, gate _homeReady, and UpdateHomeReady repaints only when that
 * gate flips. Firmware reads rely on EnableSysEnvPrivilege being called first, and the remaining
 * handlers move background-engine callbacks onto the UI thread through InvokeUi before touching
 * progress fields.
 */
using System;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using ValriNo.Core;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace ValriNo.App
{
    public partial class MainForm : Form
    {
        // ================================================================
        // UEFI 环境: CA 自检 & 首次启动 provisioning
        //   - SecureBootCaText: 读固件 db / dbDefault, 判定是否已安装
        //     CA2011 / CA2023 / 缺失
        //   - ProvisionSelfCopyAndShortcut: 程序首次运行时,
        //     把自身复制到下载目录(若本来不在)并建一个桌面快捷方式
        // ================================================================
        void LoadSystemInfo()
        {
            try
            {
                // The folder is detected only when none is set yet, and the try keeps a detection
                // failure from stopping the network probe and hardware rows below.
                if (_downloadDir.Length == 0) _downloadDir = DetectDefaultDownloadDir();
                SetInfo(8, _downloadDir);
            }
            catch { }
            // 联网判定: 对配置站 443 端口做 TCP 连接, 2.5s 超时.
            string netTxt = CheckNetwork() ? "网络畅通" : "网络未连接";
            // _netOk is derived from the displayed text, so the two literals above must stay
            // identical to this comparison.
            _netOk = (netTxt == "网络畅通");
            SetInfo(9, netTxt);
            // Readiness is recomputed before the slow hardware rows, so the network gate takes
            // effect without waiting for WMI.
            RefreshHomeStatus();
            UpdateHomeReady();
            // Rows are filled in index order, synchronously on the calling thread; each getter's
            // exception or empty result leaves only that row blank.
            SetRow(0, () => OsCaption());
            SetRow(1, () =>
            {
                // GetPathRoot of the Windows folder yields a root such as "C:\", whose trailing
                // separator is trimmed below so the row shows "C:".
                string sysDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                string part = "";
                int sysDisk, sysPart; long sysPartSize;
                // The partition suffix is added only when the Workspace lookup succeeds; disk 0,
                // partition 3 gives ",分区编号:0:3".
                if (Workspace.GetSystemPartitionInfo(out sysDisk, out sysPart, out sysPartSize))
                {
                    part = ",分区编号:" + sysDisk + ":" + sysPart;
                }
                return "当前系统盘符:" + sysDrive.TrimEnd(System.IO.Path.DirectorySeparatorChar) + part;
            });
            SetRow(2, () => PartitionInfo());
            SetRow(3, () =>
            {
                string mb = Wmi("Win32_BaseBoard", "Product");
                // Falls back to the board manufacturer when the product string is empty.
                if (mb.Length == 0) mb = Wmi("Win32_BaseBoard", "Manufacturer");
                return mb;
            });
            SetRow(4, () => Wmi("Win32_Processor", "Name"));
            SetRow(5, () =>
            {
                string mem = "未知";
                try
                {
                    // TotalPhysicalMemory is in bytes, so dividing by 1024³ gives GiB with one
                    // decimal: 17,179,869,184 bytes becomes "16.0GB". Only the first instance with
                    // a value is used.
                    using (ManagementObjectSearcher mosm = new ManagementObjectSearcher(
                        "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                        foreach (ManagementObject os in mosm.Get())
                            if (os["TotalPhysicalMemory"] != null)
                            { mem = (Convert.ToDouble(os["TotalPhysicalMemory"]) / (1024.0 * 1024 * 1024)).ToString("F1") + "GB"; break; }
                }
                catch { }
                // 内存容量后附 UEFI CA 标记
                string caText = SecureBootCaText();
                // SecureBootCaText's hits "CA2023" and "CA2011" pass through unchanged, every
                // "不可读…" variant collapses to "CA不可读", and the unrecognised case becomes "CA未知".
                string caShort = caText.StartsWith("CA") ? caText
                                : caText.IndexOf("不可读") >= 0 ? "CA不可读" : "CA未知";
                return mem + "      " + caShort;
            });
            SetRow(6, () => Wmi("Win32_VideoController", "Name"));
            SetRow(7, () => SystemDiskModel());
            // The hardware gate is set once every row has been attempted, whether or not the rows
            // got values.
            _hwDone = true; UpdateHomeReady();
        }

        // 就绪门控(硬件/网络/配置)变化时重绘首页
        void UpdateHomeReady()
        {
            bool prev = _homeReady;
            // All three gates must hold, and repainting only on a change avoids redundant
            // invalidation on each call.
            _homeReady = (_hwDone && _netOk && _cfgOk);
            if (_homeReady != prev) { try { Invalidate(); } catch { } }
        }

        // 单行取值(getter 失败或返回空 → 该行保持空白)
        void SetRow(int idx, Func<string> getter)
        {
            // A null or empty value is never written, so whatever the row already showed stays in
            // place.
            try { string v = getter(); if (!string.IsNullOrEmpty(v)) SetInfo(idx, v); }
            catch { }
        }

        // 单行 WMI 取值: 返回首个非空值, 失败返回空串
        string Wmi(string cls, string prop)
        {
            try
            {
                // Instances are scanned in enumeration order and the first with a non-blank
                // trimmed value wins, so on a machine with several video controllers only one name
                // is shown.
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher(
                    "SELECT " + prop + " FROM " + cls))
                    foreach (ManagementObject mo in mos.Get())
                    {
                        object v = mo[prop];
                        if (v == null) continue;
                        string s = v.ToString().Trim();
                        if (s.Length > 0) return s;
                    }
            }
            catch { }
            // Reached both when no instance has a value and when the query throws.
            return ""; // 行暂为空 → 等待图标
        }

        // 兜底: Win32_OperatingSystem WMI 空时, 读 HKLM\...\NT\CurrentVersion 的 ProductName+DisplayVersion.
        string OsCaption()
        {
            // The registry is consulted only when WMI gives no caption.
            string c = Wmi("Win32_OperatingSystem", "Caption");
            if (c.Length == 0)
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        if (k != null)
                        {
                            object pn = k.GetValue("ProductName");
                            object dv = k.GetValue("DisplayVersion");
                            // A missing ProductName becomes "Windows"; DisplayVersion, when
                            // present, is appended after one space.
                            c = (pn != null ? pn.ToString() : "Windows");
                            if (dv != null) c += (" " + dv);
                        }
                    }
                }
                catch { c = "Windows"; }
            }
            // The bitness suffix is added after two spaces whichever source produced the caption.
            return c + "  " + (Environment.Is64BitOperatingSystem ? "64位" : "32位");
        }

        // ---------------------------------------------------------------
        // 磁盘信息 Helpers: WMI Win32_DiskDrive / Win32_DiskPartition
        // ---------------------------------------------------------------

        // 硬盘型号取系统盘所在的物理盘: 先取系统盘 DiskIndex, 再按该 DiskIndex 查型号, 失败则回退到任一固定硬盘.
        static int SystemDiskIndex()
        {
            try
            {
                // Falls back to "C:" when the SystemDrive environment variable is missing or
                // empty.
                string sysDrive = System.Environment.GetEnvironmentVariable("SystemDrive");
                if (string.IsNullOrEmpty(sysDrive)) sysDrive = "C:";
                // Backslashes and single quotes are escaped for the WQL string literal. The
                // ASSOCIATORS query maps the logical disk to its partitions, and each partition
                // carries the DiskIndex of its physical disk.
                string wql = "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + sysDrive.Replace("\\", "\\\\").Replace("'", "\\'")
                    + "'} WHERE AssocClass=Win32_LogicalDiskToPartition";
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(wql))
                    foreach (ManagementObject mo in s.Get())
                    {
                        object idx = mo["DiskIndex"];
                        // The first partition's DiskIndex is returned; -1 below means no partition
                        // was found or the query failed.
                        if (idx != null) return System.Convert.ToInt32(idx);
                    }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Resolves the model of the physical disk holding the system drive. When the index is
        /// unknown or its query yields nothing, it falls back to the first fixed disk WMI reports,
        /// which may be a different disk.
        /// </summary>
        static string SystemDiskModel()
        {
            int idx = SystemDiskIndex();
            if (idx >= 0)
            {
                string m = DiskModel("SELECT Model FROM Win32_DiskDrive WHERE Index=" + idx);
                if (m.Length > 0) return m;
            }
            // 回退: 任一固定硬盘
            return DiskModel("SELECT Model FROM Win32_DiskDrive WHERE MediaType='Fixed hard disk media'");
        }

        /// <summary>
        /// Returns the first non-blank trimmed Model from the given query, or an empty string on no
        /// match or error; both callers read empty as "no answer".
        /// </summary>
        static string DiskModel(string wql)
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(wql))
                    foreach (ManagementObject mo in s.Get())
                    {
                        object v = mo["Model"];
                        if (v == null) continue;
                        string m = v.ToString().Trim();
                        if (m.Length > 0) return m;
                    }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Decides GPT versus MBR for one disk and returns "未知" when neither WMI route answers; a
        /// diskIndex of -1 widens the fallback to every partition on the machine.
        /// </summary>
        static string DiskPartitionStyle(int diskIndex)
        {
            // --- query Win32_DiskDrive.PartitionStyle first (1 = GPT, 0 = MBR) ---
            if (diskIndex >= 0)
            {
                try
                {
                    string wql = "SELECT PartitionStyle FROM Win32_DiskDrive WHERE Index=" + diskIndex; // diskIndex typed int → safe query
                    using (ManagementObjectSearcher s = new ManagementObjectSearcher(wql))
                        foreach (ManagementObject mo in s.Get())
                        {
                            object ps = mo["PartitionStyle"];
                            int psv;
                            // Missing, non-numeric or other numeric values are skipped, so the
                            // next instance or the partition fallback is tried.
                            if (ps == null || !int.TryParse(ps.ToString().Trim(), out psv)) continue;
                            if (psv == 1) return "GPT";
                            if (psv == 0) return "MBR";
                        }
                }
                catch { }
            }
            // --- fall back: any GPT partition on this disk ⇒ GPT; otherwise any typed partition ⇒ MBR ---
            try
            {
                // If any partition's type starts with "GPT" the disk is GPT, even when other
                // partitions on it have different type strings.
                string wql = (diskIndex >= 0)
                    ? "SELECT Type FROM Win32_DiskPartition WHERE DiskIndex=" + diskIndex
                    : "SELECT Type FROM Win32_DiskPartition";
                using (ManagementObjectSearcher parts = new ManagementObjectSearcher(wql))
                {
                    bool sawValue = false;
                    foreach (ManagementObject p in parts.Get())
                    {
                        object v = p["Type"];
                        if (v == null) continue;
                        string typ = v.ToString().Trim();
                        if (typ.Length == 0) continue;
                        sawValue = true;
                        if (typ.StartsWith("GPT", StringComparison.OrdinalIgnoreCase))
                            return "GPT";
                    }
                    // MBR is concluded only when at least one partition had a type and none
                    // started with "GPT"; with no typed partitions the result stays "未知".
                    if (sawValue) return "MBR";
                }
            }
            catch { }
            return "未知";
        }

        /// <summary>
        /// Builds the text "boot mode (partition style),安全启动:state" from bcdedit output, the disk's
        /// partition style and the SecureBoot firmware variable.
        /// </summary>
        string PartitionInfo()
        {
            bool uefi = false;
            try
            {
                ProcResult bcdResult = ProcessRunner.Run("bcdedit.exe", "/enum {fwbootmgr}", null, 0, 936);
                // A firmware boot manager entry listed with exit code 0 and non-empty output is
                // taken as UEFI boot; any exception leaves uefi false.
                uefi = (bcdResult.ExitCode == 0 && bcdResult.OutputText.Trim().Length > 0);
            }
            catch { }

            string style = "未知";
            // Style is resolved in order: system disk, then all partitions, then inference from
            // UEFI boot.
            int diskIdx = SystemDiskIndex();
            if (diskIdx >= 0)
                style = DiskPartitionStyle(diskIdx);
            // 系统盘未定位到时回落到所有分区
            if (style == "未知")
                style = DiskPartitionStyle(-1);
            if (style == "未知")
            {
                // WMI 无法判定分区结构时, 按 UEFI 启动推断为 GPT
                if (uefi)
                    style = "GPT";
            }

            // Anything other than GPT, including a "未知" left after every fallback, is shown as
            // MBR.
            string part = (style == "GPT") ? "GPT分区" : "MBR分区";

            string sb = "未知";
            try
            {
                // The privilege must be enabled before the firmware read. Only the first byte of
                // the 8-byte buffer is inspected.
                EnableSysEnvPrivilege();
                // SecureBoot 变量: 0x01 即开, 0x00 即关, 其它值未知.
                byte[] sbBuf = new byte[8];
                uint sbRet = GetFirmwareEnvironmentVariableW(
                    "SecureBoot", "{8be4df61-93ca-11d2-aa0d-00e098032b8c}", sbBuf, 8);
                // A zero return means the read failed, so the state stays "未知".
                if (sbRet > 0)
                    sb = (sbBuf[0] == 1 ? "开" : (sbBuf[0] == 0 ? "关" : "未知"));
            }
            catch { }

            // With uefi true, style GPT and sb "开", the result is "台式机UEFI启动 (GPT分区),安全启动:开".
            return (uefi ? "台式机UEFI启动 (" + part + ")" : "传统BIOS启动 (" + part + ")") + ",安全启动:" + sb;
        }

        // ---------------------------------------------------------------
        // Provisioning on first run
        //   - 若程序不在下载目录, 拷贝自身进去.
        //   - 桌面建快捷方式 "快马一键重装系统.lnk" → 下载目录里的 exe (WScript.Shell COM).
        //   幂等: 目标文件或快捷方式已存在则跳过.
        // ---------------------------------------------------------------
        void ProvisionSelfCopyAndShortcut(string curVer)
        {
            // The entry assembly's Location is the running executable's path; when it is empty or
            // missing there is nothing to copy or link, so the whole method returns.
            string selfExe = "";
            try { selfExe = System.Reflection.Assembly.GetEntryAssembly() == null
                            ? "" : System.Reflection.Assembly.GetEntryAssembly().Location; }
            catch { }
            if (string.IsNullOrEmpty(selfExe) || !System.IO.File.Exists(selfExe)) return;

            // 1) 复制自身到下载目录 ⟺ 目录中没有同名文件 AND 自身不在下载目录.
            try
            {
                // Resolves the folder the same way LoadSystemInfo does, but does not store the
                // result back into _downloadDir.
                string tgtDir = _downloadDir;
                if (string.IsNullOrEmpty(tgtDir))
                    try { tgtDir = DetectDefaultDownloadDir(); } catch { tgtDir = ""; }
                if (!string.IsNullOrEmpty(tgtDir))
                {
                    try { if (!System.IO.Directory.Exists(tgtDir)) System.IO.Directory.CreateDirectory(tgtDir); }
                    catch { }
                    // Checked again because a failed creation above is swallowed.
                    if (System.IO.Directory.Exists(tgtDir))
                    {
                        string tgtPath = System.IO.Path.Combine(tgtDir,
                            System.IO.Path.GetFileName(selfExe));
                        // If path normalisation throws, sameFile stays false, and the existence
                        // check below still prevents copying onto an existing file.
                        bool sameFile = false;
                        try
                        {
                            sameFile = string.Equals(
                                System.IO.Path.GetFullPath(tgtPath),
                                System.IO.Path.GetFullPath(selfExe),
                                StringComparison.OrdinalIgnoreCase);
                        }
                        catch { }
                        if (!sameFile && !System.IO.File.Exists(tgtPath))
                        {
                            // Overwrite is false, so a file that appears in the meantime throws,
                            // and that exception is logged by the catch below.
                            System.IO.File.Copy(selfExe, tgtPath, false);
                            AppendDiag("首次启动: 已复制本程序到下载目录 -> " + tgtPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppendDiag("首次启动: 复制本程序到下载目录失败(忽略): " + ex.Message);
            }

            // 2) 桌面快捷方式(幂等: 已存在则跳过); 目标 = 下载目录里的 exe(若已复制), 否则本程序.
            try
            {
                string desktop;
                desktop = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
                // Without a desktop folder the method returns without writing any diagnostic.
                if (string.IsNullOrEmpty(desktop) || !System.IO.Directory.Exists(desktop)) return;
                string lnkPath = System.IO.Path.Combine(desktop, "快马一键重装系统.lnk");
                // An existing shortcut ends the method silently, which is what makes repeated runs
                // harmless.
                if (System.IO.File.Exists(lnkPath)) return; // 既存快捷方式不覆盖
                // The target prefers the copy in the download folder when that file exists and
                // otherwise is the running executable; the folder is resolved again here,
                // independent of step 1.
                string target = selfExe;
                try
                {
                    string tgtDir2 = _downloadDir;
                    if (string.IsNullOrEmpty(tgtDir2)) try { tgtDir2 = DetectDefaultDownloadDir(); } catch { tgtDir2 = ""; }
                    if (!string.IsNullOrEmpty(tgtDir2))
                    {
                        string tgtExe = System.IO.Path.Combine(tgtDir2,
                            System.IO.Path.GetFileName(selfExe));
                        if (System.IO.File.Exists(tgtExe)) target = tgtExe;
                    }
                }
                catch { }
                // 用反射创建 WScript.Shell 对象, 不引用 COM 互操作程序集.
                {
                    Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                    // A null type means WScript.Shell is not registered, and the shortcut is
                    // skipped without a log entry.
                    if (shellType == null) return;
                    object shell = Activator.CreateInstance(shellType);
                    object sc = shellType.InvokeMember("CreateShortcut",
                        System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                    Type scType = sc.GetType();
                    scType.InvokeMember("TargetPath",
                        System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
                    // The working directory is the target's own folder, so the program starts
                    // beside its executable.
                    scType.InvokeMember("WorkingDirectory",
                        System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { System.IO.Path.GetDirectoryName(target) });
                    // Nothing reaches disk until Save is invoked on the shortcut object.
                    scType.InvokeMember("Save",
                        System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
                }
                AppendDiag("首次启动: 已创建桌面快捷方式 -> " + lnkPath);
            }
            catch (Exception ex)
            {
                AppendDiag("首次启动: 创建桌面快捷方式失败(忽略): " + ex.Message);
            }
        }

        // 探下载目录: 优先系统盘以外固定磁盘上已存在的 KMOS 目录, 否则选可用空间最大的固定磁盘建 KMOS.
        string DetectDefaultDownloadDir()
        {
            try
            {
                // The system root, such as "C:\", is compared against each drive's root so that
                // both passes skip the system drive.
                string sys = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                // 优先复用已存在 KMOS 目录(别的盘)
                foreach (DriveInfo di in DriveInfo.GetDrives())
                {
                    // First pass: an existing folder on any ready, non-system fixed drive is
                    // reused in GetDrives order, regardless of free space.
                    if (di.DriveType != DriveType.Fixed) continue;
                    if (string.Equals(Path.GetPathRoot(di.Name), sys,
                            StringComparison.OrdinalIgnoreCase)) continue;
                    if (!di.IsReady) continue;
                    string cand = Path.Combine(di.Name, "KMOS");
                    if (Directory.Exists(cand)) return cand;
                }
                // 仍无则选可用空间最大的固定盘建 KMOS(系统盘以外), 都不合适则用系统盘
                DriveInfo best = null;
                foreach (DriveInfo di in DriveInfo.GetDrives())
                {
                    if (di.DriveType != DriveType.Fixed) continue;
                    if (string.Equals(Path.GetPathRoot(di.Name), sys,
                            StringComparison.OrdinalIgnoreCase)) continue;
                    if (!di.IsReady) continue;
                    // 4L << 30 is 4,294,967,296 bytes and the test is strict. With D: at 3.5 GB,
                    // E: at 120 GB and F: at 50 GB free, D: is skipped and E: wins.
                    if (di.AvailableFreeSpace <= (4L << 30)) continue; // 可用空间须大于 4G
                    if (best == null || di.AvailableFreeSpace > best.AvailableFreeSpace) best = di;
                }
                // Drive names and the system root both end with a separator, so appending the
                // folder name gives a path such as "E:\" plus the name. With no candidate the
                // system drive is used.
                string target = ((best != null) ? best.Name : sys) + "KMOS";
                // A creation failure is ignored and the path is still returned; any earlier
                // exception yields the temp path instead.
                try { Directory.CreateDirectory(target); } catch { }
                return target;
            }
            catch { return Path.GetTempPath(); }
        }

        bool CheckNetwork()
        {
            // 联网判定: 先看网卡是否可用, 再对配置站(KmApiClient.BaseUrl)的端口做 TCP 连接, 2.5s 超时.
            try
            {
                // Returns false at once when no network interface is up, skipping the socket
                // attempt.
                if (!NetworkInterface.GetIsNetworkAvailable()) return false;
                using (TcpClient client = new TcpClient())
                {
                    Uri site = new Uri(KmApiClient.BaseUrl);
                    // Host and port come from the base URL; Uri supplies the scheme default port,
                    // such as 443 for https. The result is true only if the connect finished
                    // within 2500 ms and the client reports Connected.
                    System.IAsyncResult ar = client.BeginConnect(site.Host, site.Port, null, null);
                    return ar.AsyncWaitHandle.WaitOne(2500) && client.Connected;
                }
            }
            catch { return false; }
        }

        // ================================================================
        // CA 自检 — 读固件 db / dbDefault, 判定 CA2011 / CA2023
        //   掩码: bit0 = CA2011 已安装, bit1 = CA2023 已安装; 两者都有时显示 CA2023.
        // ================================================================
        static string SecureBootCaText()
        {
            try
            {
                string why = "";
                // DetectUefiCaMask fills why with a reason only when it returns a negative mask.
                int mask = DetectUefiCaMask(ref why);
                // A negative mask becomes "不可读", with the reason in parentheses when one is known.
                if (mask < 0) return "不可读" + (why.Length > 0 ? "(" + why + ")" : "");

                // The CA2023 bit is tested first, so a db holding both certificates reports
                // CA2023.
                if ((mask & 2) != 0) return "CA2023";
                if ((mask & 1) != 0) return "CA2011";
                return "未识别到 CA2011/CA2023";
            }
            catch { return "不可读"; }
        }

        // 依次读 db / DB / dbDefault 变量; 缓冲从 64K 起倍增至 8M.
        //   读取失败时按 GetLastError 记录原因(1/120 = 非 UEFI, 5 = 拒绝访问, 1168 = 变量不存在).
        //   然后遍历 EFI_SIGNATURE_LIST, 对 X509 条目解析证书 Subject;
        //   都未识别到时回退为原始字节扫描.
        static int DetectUefiCaMask(ref string why)
        {
            // Returns -1 when no variable could be read, otherwise a mask from 0 to 3.
            why = "";
            int mask = 0;
            EnableSysEnvPrivilege();
            string[] varNames = { "db", "DB", "dbDefault" };
            byte[] buf = null;
            uint got = 0;
            foreach (string nm in varNames)
            {
                // Later names are tried only while every earlier name returned no data.
                if (got != 0) break;
                // Sizes double from 64 KiB up to 8 MiB (1 << 23), giving at most eight attempts
                // per name; only an insufficient-buffer error causes a retry with a larger buffer.
                for (uint sz = 0x10000; sz <= (1U << 23); sz *= 2)
                {
                    buf = new byte[(int)sz];
                    got = GetFirmwareEnvironmentVariableW(nm, "{8be4df61-93ca-11d2-aa0d-00e098032b8c}", buf, sz);
                    if (got != 0) break;
                    uint err = (uint)Marshal.GetLastWin32Error();
                    // Any other error ends the attempts for this name. A not-found error leaves
                    // why unchanged, so a reason from an earlier name can survive.
                    if (err != ERR_INSUFFICIENT_BUFFER)
                    {
                        if (err == 1 || err == ERR_CALL_NOT_IMPLEMENTED) why = "非UEFI会话(传统BIOS启动, 固件变量不可用)";
                        else if (err == 5) why = "拒绝访问(需以管理员身份运行)";
                        else if (err != ERR_NOT_FOUND) why = "读取失败(错误 " + err + ")";
                        break;
                    }
                }
            }
            if (got == 0)
            {
                // Reached when every failure was not-found, or when no error matched a specific
                // reason.
                if (why.Length == 0) why = "固件变量不可用(非UEFI环境或固件限制)";
                return -1;
            }

            // EFI_SIGNATURE_LIST.SignatureType = EFI_CERT_X509_GUID {a5c059a1-94e4-4aa7-87b5-ab155c2bf072}, 小端序
            byte[] typeMatch = { 0xA1, 0x59, 0xC0, 0xA5, 0xE4, 0x94, 0xA7, 0x4A,
                                 0x87, 0xB5, 0xAB, 0x15, 0x5C, 0x2B, 0xF0, 0x72 };
            int len = (int)got;
            int pos = 0;
            bool has2011 = false, has2023 = false;

            // Each list header holds the 16-byte type followed by ListSize at offset 16,
            // HeaderSize at 20 and SignatureSize at 24; entries start after the 28 bytes plus
            // HeaderSize.
            while (pos + 28 <= len) // sizeof(EFI_SIGNATURE_LIST)=28, 含 type(16)
            {
                int listSize = BitConverter.ToInt32(buf, pos + 16);
                int hdrSize = BitConverter.ToInt32(buf, pos + 20);
                int entrySize = BitConverter.ToInt32(buf, pos + 24);
                // A non-positive size or one that overruns the data ends parsing. Because pos
                // always advances by a positive listSize, the loop terminates.
                if (listSize <= 0 || pos + listSize > len) break;

                bool typeMatched = true;
                for (int i = 0; i < 16; i++)
                    if (buf[pos + i] != typeMatch[i]) { typeMatched = false; break; }
                // Each entry begins with a 16-byte owner GUID, so entries of 16 bytes or fewer
                // carry no certificate.
                if (typeMatched && entrySize > 16)
                {
                    int p = pos + 28 + hdrSize;
                    int end = pos + listSize;
                    while (p + entrySize <= end)
                    {
                        // With entrySize 1500, the certificate bytes are the 1484 bytes following
                        // the owner.
                        int certLen = entrySize - 16; // 减去 SignatureOwner
                        byte[] rawData = new byte[certLen];
                        Array.Copy(buf, p + 16, rawData, 0, certLen);
                        try { // 方法1: 解析证书并检查 Subject
                            X509Certificate2 cert = new X509Certificate2(rawData);
                            string subj = cert.Subject;
                            // Subjects are matched case-insensitively, and a flag that is already
                            // set is not rechecked.
                            if (!has2011 && subj.IndexOf("CA 2011", StringComparison.OrdinalIgnoreCase) >= 0) has2011 = true;
                            if (!has2023 && subj.IndexOf("CA 2023", StringComparison.OrdinalIgnoreCase) >= 0) has2023 = true;
                        }
                        catch { /* 不可解为 X509 → 留方法2 */ }
                        p += entrySize;
                    }
                }
                pos += listSize;
            }
            if (has2023) mask |= 2;
            if (has2011) mask |= 1;
            // 方法2: 未识别到时对原始数据做字节扫描
            if (mask == 0) {
                if (RawContains(buf, len, "UEFI CA 2023") || RawContains(buf, len, "CA 2023")) mask |= 2;
                if (RawContains(buf, len, "UEFI CA 2011") || RawContains(buf, len, "CA 2011")) mask |= 1;
            }
            return mask;
        }

        /// <summary>
        /// Plain byte search for the ASCII form of tok within the first len bytes; it returns true
        /// on the first full match.
        /// </summary>
        static bool RawContains(byte[] d, int len, string tok)
        {
            byte[] p = Encoding.ASCII.GetBytes(tok);
            for (int i = 0; i + p.Length <= len; i++)
            {
                bool m = true;
                for (int j = 0; j < p.Length; j++)
                    if (d[i + j] != p[j]) { m = false; break; }
                if (m) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------
        // 固件读取特权
        // ---------------------------------------------------------------
        // GetFirmwareEnvironmentVariable 需要 SeSystemEnvironmentPrivilege; 启用失败时静默忽略.
        static void EnableSysEnvPrivilege()
        {
            try
            {
                IntPtr hToken;
                // Each failed step returns early and the finally block closes the token. Callers
                // learn that the privilege is missing only through the firmware read's error code,
                // such as 5 in DetectUefiCaMask.
                if (!OpenProcessToken(GetCurrentProcess(), 0x28, out hToken)) return; // TOKEN_ADJUST_PRIVILEGES|TOKEN_QUERY
                try
                {
                    Luid luid;
                    if (!LookupPrivilegeValue(null, "SeSystemEnvironmentPrivilege", out luid)) return;
                    TokenPrivileges tp = new TokenPrivileges();
                    tp.PrivilegeCount = 1;
                    tp.Privileges.Luid = luid;
                    tp.Privileges.Attributes = 0x00000002; // SE_PRIVILEGE_ENABLED
                    AdjustTokenPrivileges(hToken, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                }
                finally { CloseHandle(hToken); }
            }
            catch { }
        }
        /// <summary>
        /// When HandleVipKey consumes the key, the keystroke is suppressed so no other control
        /// processes it.
        /// </summary>
        void OnFormKeyDown(object s, KeyEventArgs e) { try { if (HandleVipKey(e)) { e.SuppressKeyPress = true; e.Handled = true; } } catch { } }
        static void OnFormMouseUp(object sender, MouseEventArgs e) { }
        /// <summary>
        /// -1 clears the hovered navigation item before repainting.
        /// </summary>
        void OnFormMouseLeave(object sender, EventArgs e) { _hoverNav = -1; Invalidate(); }
        void OnUsbScanTimerTick(object sender, EventArgs e) { UsbScanTick(); }
        void OnSoftVerBlinkTimerTick(object sender, EventArgs e) { SoftVerBlinkTick(); }
        void OnFormActivated(object sender, EventArgs e)
        {
            // 节流: 1.2s 内的重复激活不重绘, 避免 WM_ACTIVATEAPP 爆发.
            try
            {
                // The timestamp updates only when a repaint happens, so the 1.2 s window is
                // measured from the last repaint, not from the last activation.
                if ((DateTime.Now - _lastActivateScan).TotalMilliseconds < 1200) return;
                _lastActivateScan = DateTime.Now;
                try { Invalidate(RcContent); } catch { }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Cross-thread UI handlers (background worker → invoke UI)
        // ---------------------------------------------------------------
        void OnEngineSpaceWarning(string t) { InvokeUi(new MethodInvoker(() => { _warnText = t ?? ""; InvalidateDyn(); })); } // 位置3 警示文本
        // AppendDiag 写诊断日志; 日志含"工作目录:"时更新卡片目录值
        void OnEngineLog(string s)
        {
            // The log line is written on the calling thread, while the card update is marshalled
            // to the UI thread.
            AppendDiag("LOG " + s);
            InvokeUi(new MethodInvoker(() =>
            {
                bool dirty = false;
                if (s.IndexOf("工作目录:", StringComparison.Ordinal) >= 0)
                {
                    // 5 is the length of the marker "工作目录:". Text up to the first space is kept:
                    // "工作目录: D:\X 剩余" trims to "D:\X 剩余" and yields "D:\X".
                    int idx = s.IndexOf("工作目录:") + 5;
                    string rest = s.Substring(idx).Trim();
                    int sp = rest.IndexOf(' ');
                    string drive = (sp > 0) ? rest.Substring(0, sp) : rest;
                    // Only a changed value marks the card dirty, avoiding a repaint for repeated
                    // log lines.
                    if (drive != _progValues[3]) { _progValues[3] = drive; dirty = true; }
                }
                if (dirty) InvalidateDyn();
            }));
        }
        /// <summary>
        /// Progress here only moves forward. OnEngineItemProgress below sets _progPct directly and
        /// can move it back.
        /// </summary>
        void OnEngineProgress(int pct) { InvokeUi(new MethodInvoker(() => { _progPct = Math.Max(_progPct, pct); InvalidateDyn(); })); }
        /// <summary>
        /// Overwrites every progress field from the engine's item snapshot; unlike
        /// OnEngineProgress, the percentage can decrease.
        /// </summary>
        void OnEngineItemProgress(ItemProgressInfo ip)
        {
            InvokeUi(new MethodInvoker(() =>
            {
                if (ip.Name.Length > 0) _activeTaskName = ip.Name;
                _verifying = (ip.StatusText.IndexOf("校验", StringComparison.Ordinal) >= 0);
                // The fractional percent is truncated: 42.7 becomes 42.
                _progPct = (int)ip.Percent;
                _progValues[0] = FormatSpeed(ip.SpeedBps);                         // 速度
                _progValues[1] = FormatBytes(ip.DoneBytes);                        // 已下
                _progValues[2] = (ip.TotalBytes > 0) ? FormatBytes(ip.TotalBytes) : ""; // 大小
                _etaText = ip.EtaText;                                             // 预计剩余
                string ist = ip.StatusText;
                _infoText = ist; // 卡片状态行
                // "校验" takes precedence over "就绪"; otherwise the column shows the truncated
                // percent, such as "42%".
                if (ist.IndexOf("校验", StringComparison.Ordinal) >= 0)
                {
                    _progValues[4] = "校验中";
                }
                else if (ist.IndexOf("就绪", StringComparison.Ordinal) >= 0)
                {
                    _progValues[4] = "已就绪";
                }
                else
                {
                    _progValues[4] = (int)ip.Percent + "%";
                }
                InvalidateDyn();
            }));
        }
        // 工作线程查询是否暂停
        bool EngineIsPaused() { return _paused; }
    }
}
