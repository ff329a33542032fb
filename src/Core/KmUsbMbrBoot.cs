/*
 * Installs Legacy BIOS boot support on a USB stick and builds the BCD stores that start its PE
 * images. Install first calls GetPartitionStyle, which tries the drive-layout IOCTL, then a
 * per-disk cache, then diskpart, then WMI. It acts only on an MBR disk: it loads the embedded
 * resources, writes the files through the Vol* helpers, hides them, and then merges grldr.mbr with
 * the existing partition table in sector 0. The Vol* helpers call Win32 directly, so
 * \\?\Volume{guid}\ roots work. BuildSharedBcd and BuildPeBcd run bcdedit.exe through Step and
 * gather every failure into a returned string instead of throwing. The other sector-0 helpers each
 * read 512 bytes through OpenPhysicalDisk and ReadFileAt, patch a range, and write the sector
 * back.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace ValriNo.Core
{
    /// <summary>
    /// Installs the embedded grub4dos files (Legacy BIOS / MBR side) onto the
    /// boot partition of a USB stick: grldr, menu.lst, G4D\unifont.hex,
    /// G4D\bg.jpg and the grub4dos external commands in G4D\. When the disk
    /// uses MBR, the grldr.mbr boot code is written into the first sector
    /// (partition table preserved) so a Legacy BIOS boots the same menu.
    /// Also builds the BCD stores that start the PE images.
    /// </summary>
    internal static class KmUsbMbrBoot
    {
        /// <summary>
        /// Manifest resource names that ReadResource looks up in the executing assembly; a name
        /// with no matching resource yields null rather than an exception.
        /// </summary>
        private const string R_Grldr = "G4D.grldr";
        private const string R_GrldrMbr = "G4D.grldr.mbr";
        private const string R_Unifont = "G4D.unifont.hex";
        private const string R_UnifontExe = "G4D.unifont";
        private const string R_Menuset = "G4D.menuset";
        private const string R_Hotkey = "G4D.hotkey";
        private const string R_Wenv = "G4D.wenv";
        private const string R_Inifile = "G4D.inifile";
        private const string R_Bios = "G4D.bios";
        private const string R_Diskid = "G4D.diskid";
        private const string R_Vbmp = "G4D.vbmp";
        private const string R_Fat = "G4D.fat";
        private const string R_Chkpci = "G4D.chkpci";
        private const string R_BgJpg = "G4D.bg.jpg";
        /// <summary>
        /// Hex-text resource that ReadNt6MbrCode parses into exactly 440 bytes of sector-0 code.
        /// </summary>
        private const string R_Nt6MbrCode = "NT6.mbrcode.txt";

        // Paths on the boot partition
        internal const string DirG4d = "G4D";
        internal const string DirPe = "PE";
        /// <summary>
        /// Nested under DirPe; VolCreateDirectoryDeep creates the missing "PE" parent first, so the
        /// creation order does not matter.
        /// </summary>
        internal const string DirKmreKey = "PE\\kmre";
        internal const string DirImg = "G4D\\IMG";
        internal const string DirBoot = "boot";
        internal const string BcdBios = "boot\\bcd";
        internal const string BootMgr = "bootmgr";
        internal const string BootMgrExe = "boot\\bootmgr.exe";
        internal const string SdiShared = "boot\\boot.sdi";
        /// <summary>
        /// WimRelPath picks one of these two names from the first character of a PE dir tag.
        /// </summary>
        public const string Wim10 = "km10PE64.wim";
        public const string Wim7 = "km7PE32.WIM";
        public const string DirSources = "sources";
        public const string WimMain = "kmPE.wim";
        /// <summary>
        /// Move method for SetFilePointerEx: the offset counts from the start of the disk, so
        /// SeekDisk positions are absolute.
        /// </summary>
        private const uint FILE_BEGIN = 0;
        /// <summary>
        /// PE dir tags; BuildPeBcd gives each its own store, and any tag starting with "7" maps to
        /// the 32-bit wim in WimRelPath.
        /// </summary>
        internal static readonly string[] PeDirs = new string[] { "10A", "10B", "7A", "7B" };

        /// <summary>
        /// Holds only answers from the diskpart or WMI probes, and only 0 or 1. It is read only
        /// after the IOCTL fails, so a disk that once needed a probe gets the cached answer on
        /// later failed IOCTLs without re-running diskpart.
        /// </summary>
        private static readonly Dictionary<int, int> _styleCache = new Dictionary<int, int>();

        /// <summary>
        /// Returns DRIVE_LAYOUT_INFORMATION_EX, whose first 32-bit field is the partition style
        /// read by QueryPartitionStyle.
        /// </summary>
        private const uint IOCTL_DISK_GET_DRIVE_LAYOUT_EX = 0x00070050;
        /// <summary>
        /// Value GetFileAttributesW returns when the path cannot be queried; VolExists,
        /// VolCreateDirectoryDeep and SetHiddenSystem all test for it.
        /// </summary>
        private const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;
        private const uint FILE_ATTRIBUTE_HIDDEN = 0x2;
        private const uint FILE_ATTRIBUTE_SYSTEM = 0x4;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ = 0x1;
        private const uint FILE_SHARE_WRITE = 0x2;
        private const uint CREATE_ALWAYS = 2;
        private const uint OPEN_EXISTING = 3;
        /// <summary>
        /// Error codes the helpers tolerate: a missing file or directory is ignored by the delete
        /// helpers, and the two "exists" codes count as success in VolCreateDirectoryDeep.
        /// </summary>
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_FILE_EXISTS = 80;
        private const int ERROR_ALREADY_EXISTS = 183;

        // ------------------------------------------------------------------
        //  Win32 (raw disk + file helpers)
        // ------------------------------------------------------------------
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(
            string name, uint access, uint share, IntPtr sec, uint disp, uint flags, IntPtr templ);

        /// <summary>
        /// With a null OVERLAPPED pointer the read is synchronous at the handle's current position,
        /// which is why ReadFileAt always seeks first.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(SafeFileHandle h, byte[] buf, int n, out int got, IntPtr ov);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(SafeFileHandle h, byte[] buf, int n, out int written, IntPtr ov);

        /// <summary>
        /// newPos is passed as IntPtr.Zero, so the resulting position is not reported back.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFilePointerEx(SafeFileHandle h, long dist, IntPtr newPos, uint method);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr inBuf, int inSize,
                                                   IntPtr outBuf, int outSize, out int ret, IntPtr ov);

        /// <summary>
        /// Fills volumeName with the \\?\Volume{guid}\ path for a mount point such as "G:\";
        /// VolumeRootPath wraps it.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, StringBuilder volumeName, int bufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFileAttributesW(string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetFileAttributesW(string name, uint attributes);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateDirectoryW(string name, IntPtr sec);

        /// <summary>
        /// The third argument is failIfExists, so VolCopyFile passes the negation of its overwrite
        /// flag.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CopyFileW(string src, string dst, bool failIfExists);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFileW(string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool RemoveDirectoryW(string name);

        // =====================================================================
        //  Install grub4dos onto the boot partition + (MBR only) copy the boot code
        // =====================================================================
        /// <summary>
        /// Installs grub4dos onto the boot partition, detecting MBR or GPT:
        ///   - MBR disk: also copies <c>G4D.grldr.mbr</c> into the disk's first
        ///     sector (partition table preserved) so Legacy BIOS boots into the
        ///     grub4dos menu. On a GPT disk the install is skipped so the
        ///     existing UEFI-boot behaviour is not disturbed.
        /// </summary>
        public static KmMbrBootResult Install(char bootLetter, int diskNo,
                                               Action<string> log, out string err)
        {
            // The derived root may be ""; the other overload then tries VolumeRootPath again and
            // finally falls back to "<letter>:\".
            return Install(bootLetter, diskNo, VolumeRootPath(bootLetter), log, out err);
        }

        /// <summary>
        /// Install + (MBR) MBR-code copy using a <b>\\?\Volume{guid}\</b> root as the
        /// boot-partition target. With <paramref name="volRoot"/> the files can be
        /// written even when the partition has no drive letter.
        /// </summary>
        public static KmMbrBootResult Install(char bootLetter, int diskNo, string volRoot,
                                              Action<string> log, out string err)
        {
            err = "";
            // Wrapping log lets every later call go through say without a null check; a null log
            // simply discards the messages.
            Action<string> say = s => { if (log != null) log(s); };

            // A style of -1 fails here and GPT returns NotMbr, both before any resource is read or
            // anything is written. A GPT disk is therefore left completely untouched.
            int style = GetPartitionStyle(diskNo);
            if (style < 0)
            {
                err = "无法读取磁盘 " + diskNo + " 的分区表(MBR 菜单未安装, 不影响 UEFI 启动)";
                say("MBR菜单: " + err);
                return KmMbrBootResult.Failed;
            }
            if (style != 0)
            {
                say("MBR菜单: 磁盘 " + diskNo + " 是 GPT, 跳过 grub4dos 安装(保持 UEFI 启动不变)");
                return KmMbrBootResult.NotMbr;
            }

            // All required resources are loaded before the first write, so a missing one aborts
            // with the partition and sector 0 unchanged. The MBR blob must cover a full 512-byte
            // sector, because WriteMbrBootCode overlays bytes 446..511 of it.
            byte[] mbrBlob = ReadResource(R_GrldrMbr);
            byte[] grldrBin = ReadResource(R_Grldr);
            byte[] unifont = ReadResource(R_Unifont);
            if (mbrBlob == null || mbrBlob.Length < 512 || grldrBin == null || grldrBin.Length == 0 ||
                unifont == null || unifont.Length == 0)
            {
                err = "内嵌 grub4dos 资源缺失, 请重新编译程序(build.bat)";
                say("MBR菜单: " + err);
                return KmMbrBootResult.NoResources;
            }

            // Work out the volume root. Preferred: caller passed a volume root
            // ending in backslash. Fallback: derive from bootLetter.
            string vol = volRoot;
            // Fallback chain, for example with bootLetter 'G': volRoot if given, else the volume
            // GUID root of G:, else "G:\" when no volume name can be resolved.
            if (string.IsNullOrEmpty(vol)) vol = VolumeRootPath(bootLetter);
            if (string.IsNullOrEmpty(vol)) vol = bootLetter + ":\\";
            say("MBR菜单: 引导分区根 = " + vol);

            // ---- 1) Write the grub4dos files at the partition root ----
            try
            {
                // Directories come before the files, because VolWriteAllBytes does not create
                // parents and the G4D\ paths below need G4D to exist.
                VolCreateDirectoryDeep(vol + DirG4d);
                VolCreateDirectoryDeep(vol + DirPe);
                VolCreateDirectoryDeep(vol + DirImg);

                // kmre.key bound to this machine's fingerprint, for the PE side.
                try
                {
                    VolCreateDirectoryDeep(vol + DirKmreKey);
                    byte[] fp = KmMachineId.FingerprintBytes();
                    // The key is written only for a fingerprint of exactly 16 bytes; any other
                    // result skips the key and logs why.
                    if (fp != null && fp.Length == 16)
                    {
                        byte[] blob = KmReKey.BuildBytes(fp, KmReKey.ScopeCode("usb"));
                        // The same location as DirKmreKey + "\kmre.key"; the directory was created
                        // just above.
                        VolWriteAllBytes(vol + @"PE\kmre\kmre.key", blob);
                        // Hiding the key directory is best effort, and any error is ignored.
                        try { SetHiddenSystem(vol + DirKmreKey); } catch { }
                        say("授权: 已写入 " + vol + @"PE\kmre\kmre.key");
                    }
                    else
                    {
                        say("授权: 取不到本机机器指纹, 跳过写入 kmre.key(PE 端届时会要求临时授权密码)");
                    }
                }
                catch (Exception ke)
                {
                    say("授权: 写入 kmre.key 失败(不致命): " + ke.Message);
                }

                // These three writes are required. If one throws, the outer catch returns Failed
                // before sector 0 is touched, and files written so far stay on the partition.
                VolWriteAllBytes(vol + "grldr", grldrBin);
                VolWriteAllText(vol + "menu.lst", BuildMenuLst());
                VolWriteAllBytes(vol + @"G4D\unifont.hex", unifont);

                // The background image is optional: an empty or missing resource only logs a note,
                // and the menu still works.
                byte[] bgJpg = ReadResource(R_BgJpg);
                if (bgJpg != null && bgJpg.Length > 0) VolWriteAllBytes(vol + @"G4D\bg.jpg", bgJpg);
                else say("MBR菜单: 缺少背景图(菜单仍可用, 只是没有背景)");
                say("MBR菜单: 已写入 grldr + menu.lst + G4D\\{unifont.hex,bg.jpg}");
            }
            catch (Exception ex)
            {
                err = "写入 grub4dos 文件失败(根=" + vol + "): " + ex.Message;
                say("MBR菜单: " + err);
                return KmMbrBootResult.Failed;
            }

            // grub4dos external commands into \G4D\. Each one is optional: a
            // missing resource or a failed write just skips that module.
            string[,] extras = new string[,] {
                { R_UnifontExe, "unifont" }, { R_Menuset, "menuset" }, { R_Hotkey, "hotkey" },
                { R_Wenv, "wenv" }, { R_Inifile, "inifile" }, { R_Bios, "bios" },
                { R_Diskid, "diskid" }, { R_Vbmp, "vbmp" }, { R_Fat, "fat" }, { R_Chkpci, "chkpci" }
            };
            // Counts only modules both found and written. A null resource is skipped and a write
            // exception is swallowed, so the total can be anywhere from 0 to 10.
            int extrasOk = 0;
            for (int ei = 0; ei < extras.GetLength(0); ei++)
            {
                byte[] ebt = ReadResource(extras[ei, 0]);
                if (ebt != null)
                {
                    try { VolWriteAllBytes(vol + @"G4D\" + extras[ei, 1], ebt); extrasOk++; }
                    catch { }
                }
            }
            say("MBR菜单: 已写入 " + extrasOk + " 个 grub4dos 外置命令到 G4D\\");

            // The G4D directory itself gets hidden+system, not each file inside it; each failure
            // is logged, and the install does not stop.
            string[] hideTargets = new string[] {
                vol + "grldr", vol + "menu.lst", vol + DirG4d
            };
            for (int hi = 0; hi < hideTargets.Length; hi++)
            {
                try { SetHiddenSystem(hideTargets[hi]); say("MBR菜单: 已隐藏 " + hideTargets[hi]); }
                catch (Exception hex) { say("MBR菜单: 隐藏失败(" + hideTargets[hi] + "): " + hex.Message); }
            }

            // ---- 2) Copy the grldr.mbr boot code into the start of the disk ----
            // The original bytes 446..511 (partition table + 0x55AA) are preserved.
            try
            {
                // Sector 0 is written last, so any earlier fatal failure leaves the disk's boot
                // code as it was. A failure here still returns Failed while the copied files
                // remain.
                WriteMbrBootCode(diskNo, mbrBlob);
                say("MBR菜单: 已写入 grub4dos 引导代码到磁盘 " + diskNo + " 的第一扇区(分区表已保留)");
            }
            catch (Exception ex)
            {
                err = "写入 MBR 引导代码失败: " + ex.Message;
                say("MBR菜单: " + err);
                return KmMbrBootResult.Failed;
            }

            say("MBR菜单: 安装完成(开机走 grub4dos 中文菜单; UEFI 启动不受影响)");
            // Installed is reached only after the required files and the sector-0 write have all
            // succeeded.
            return KmMbrBootResult.Installed;
        }

        // ------------------------------------------------------------------
        //  Partition style
        // ------------------------------------------------------------------
        /// <summary>
        /// Ask diskpart for a disk's partition style: 1 if its "list partition"
        /// output mentions GPT, 0 if it lists any partition, -1 otherwise.
        /// The script is written to <c>%TEMP%\km_style.txt</c>.
        /// </summary>
        private static int ProbeStyleByDiskpart(int diskNo)
        {
            try
            {
                // The script goes to a fixed name in the temp folder and is overwritten on every
                // probe.
                string scriptPath = System.IO.Path.Combine(Path.GetTempPath(), "km_style.txt");
                File.WriteAllLines(scriptPath, new string[] { "select disk " + diskNo, "list partition", "exit" }, Encoding.ASCII);
                // Runs diskpart in script mode and uses its captured output text; the exit code is
                // not consulted.
                ProcResult r = ProcessRunner.Run("diskpart.exe", "/s \"" + scriptPath + "\"", null, 0, 936);
                string txt = r.OutputText == null ? "" : r.OutputText;
                // GPT is tested first because a GPT disk's listing also contains "Partition".
                // Output containing both words gives 1, and output with only "Partition" gives 0.
                if (txt.IndexOf("GPT", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
                if (txt.IndexOf("Partition", StringComparison.OrdinalIgnoreCase) >= 0) return 0;
            }
            catch { }
            // Reached on any exception, or when the output mentions neither word, for example when
            // the disk cannot be selected.
            return -1;
        }

        /// <summary>
        /// Returns 0 = MBR, 1 = GPT, -1 = failed/unknown. Tries the drive-layout
        /// IOCTL first, then the answer cached for this disk number, then
        /// diskpart, then WMI.
        /// </summary>
        internal static int GetPartitionStyle(int diskNo)
        {
            int st = -1;
            try
            {
                // Opened read-only; QueryPartitionStyle needs no write access, and the handle is
                // closed before any fallback runs.
                using (SafeFileHandle h = OpenPhysicalDisk(diskNo, false))
                {
                    st = QueryPartitionStyle(h);
                }
            }
            catch { st = -1; }
            // A fresh IOCTL answer is returned directly and is never cached.
            if (st == 0 || st == 1) return st;

            int cached;
            // A cache hit skips both diskpart and WMI; only probe results ever land here.
            if (_styleCache.TryGetValue(diskNo, out cached)) return cached;

            int probed = ProbeStyleByDiskpart(diskNo);
            if (probed == 0 || probed == 1)
            {
                // Only a definite 0 or 1 is cached, so an unknown result is probed again on the
                // next call.
                _styleCache[diskNo] = probed;
                return probed;
            }

            // last resort: WMI Win32_DiskPartition
            int wmi = ProbeStyleByWmi(diskNo);
            if (wmi == 0 || wmi == 1)
                _styleCache[diskNo] = wmi;
            // A WMI result of -1 is returned uncached, and the caller treats it as a failure to
            // read the partition table.
            return wmi;
        }

        private static int ProbeStyleByWmi(int diskNo)
        {
            try
            {
                // diskNo is an int, so concatenating it into the WQL WHERE clause cannot break the
                // query.
                ManagementObjectSearcher s = new ManagementObjectSearcher(
                    "SELECT DiskIndex, Type FROM Win32_DiskPartition WHERE DiskIndex=" + diskNo);
                int partCount = 0;
                using (ManagementObjectCollection results = s.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        // Counts every partition seen, so the method can tell "no GPT partition"
                        // apart from "no partitions at all".
                        partCount++;
                        object tv = mo["Type"];
                        string type = tv == null ? "" : tv.ToString();
                        // for GPT disks the Type is prefixed "GPT:" (e.g. "GPT:System")
                        if (type.StartsWith("GPT:", StringComparison.OrdinalIgnoreCase)) return 1;
                    }
                }
                // Returns 0 when partitions exist and none had a "GPT:" type. It returns -1 when
                // WMI reports no partitions for this index, for instance an unpartitioned or
                // unknown disk.
                return partCount > 0 ? 0 : -1;   // MBR-shaped partition table exists at all
            }
            catch { return -1; }
        }

        private static int QueryPartitionStyle(SafeFileHandle h)
        {
            // 64 KB leaves room for a layout with many partition entries; if the buffer is too
            // small, the IOCTL fails and this method returns -1.
            IntPtr buf = Marshal.AllocHGlobal(65536);
            try
            {
                // Zero the 64KB buffer so unfilled bytes can never look like a partition
                for (int i = 0; i < 65536; i += 8) Marshal.WriteInt64(buf, i, 0);
                // Zeroes in 8-byte steps, 8192 writes in all, so the unwritten tail of the buffer
                // holds no stale heap bytes.
                int got;
                if (!DeviceIoControl(h, IOCTL_DISK_GET_DRIVE_LAYOUT_EX, IntPtr.Zero, 0,
                                    buf, 65536, out got, IntPtr.Zero))
                {
                    return -1;
                }
                // DRIVE_LAYOUT_INFORMATION_EX.PartitionStyle is at +0 of the buffer
                int psv = Marshal.ReadInt32(buf, 0);
                return psv == 0 || psv == 1 ? psv : -1;   // 0=MBR, 1=GPT, -1=unexpected
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// Throws on any failure; Install turns the exception into a Failed result. The whole blob
        /// is written from offset 0, so a blob longer than 512 bytes also covers the sectors that
        /// follow.
        /// </summary>
        internal static void WriteMbrBootCode(int diskNo, byte[] grldrMbrBlob)
        {
            if (grldrMbrBlob == null || grldrMbrBlob.Length < 512)
                throw new Exception("grldr.mbr 内容不合法(不足 1 个扇区)");

            // Opened for read/write; the using block closes the handle even when a check below
            // throws.
            using (SafeFileHandle h = OpenPhysicalDisk(diskNo, true))
            {
                byte[] orig = new byte[512];     // preserve the partition table + signature
                int got;
                // The current sector 0 is read first so that its partition table and signature can
                // be carried over into the new boot code.
                if (!ReadFileAt(h, 0, orig, 512, out got) || got != 512)
                    throw new Exception("读取原 MBR 失败(错误 " + Marshal.GetLastWin32Error() + ")");

                // This disk should already have a partition table; refuse to
                // write boot code over an empty one.
                bool pt = false;
                // Scans bytes 446..509, the four 16-byte partition entries, and leaves out the
                // 0x55AA signature bytes. Any non-zero byte counts as an existing table.
                for (int i = 446; i < 510; i++) { if (orig[i] != 0) { pt = true; break; } }
                if (!pt) throw new Exception("原 MBR 分区表为空, 拒绝写入引导代码(避免把 U 盘弄成不可引导)");

                // The blob is cloned so that the overlay does not change the caller's array.
                byte[] combo = (byte[])grldrMbrBlob.Clone();
                // Bytes 446..511 come from the disk, so the partition table and signature survive
                // while bytes 0..445 and anything past 512 come from grldr.mbr.
                for (int i = 446; i < 512; i++) combo[i] = orig[i];   // partition table + 0x55AA
                combo[90] = 8;

                int wrote;
                if (!WriteFileAt(h, 0, combo, combo.Length, out wrote) || wrote != combo.Length)
                    throw new Exception("写入 MBR(含辅助记录 " + combo.Length + " 字节)失败(错误 " +
                                        Marshal.GetLastWin32Error() + ")");

                // Read the first 16 bytes back.
                try
                {
                    byte[] vfy = new byte[16];
                    int vg = 0;
                    if (ReadFileAt(h, 0, vfy, vfy.Length, out vg) && vg == vfy.Length)
                    {
                        bool same = true;
                        for (int i = 0; i < vfy.Length; i++) if (vfy[i] != combo[i]) { same = false; break; }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Build a shared BCD store with one menu entry per PE image; each entry
        /// gets its own ramdisk device options and boots its wim via ramdisk=[boot].
        ///
        /// entries format: {title, wimPath, [descLabel], [extra bcdedit settings joined by '|']}.
        /// descLabel is the description of the entry's device options (falls back
        /// to "KMPE&lt;n&gt;" when empty).
        /// </summary>
        public static string BuildSharedBcd(string bcdPath, string[][] entries,
                                            string winloadRel, string sdiRel, int timeout)
        {
            // Returns "" on full success and otherwise the gathered error text; only a few early
            // failures return a single message at once.
            if (entries == null || entries.Length == 0) return "没有 PE 启动项";

            try
            {
                // Any old store is deleted so /createstore starts from a path with no file; an
                // error here returns before bcdedit runs.
                string dir = System.IO.Path.GetDirectoryName(bcdPath);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                if (System.IO.File.Exists(bcdPath)) System.IO.File.Delete(bcdPath);
            }
            catch (Exception ex) { return "准备 BCD 目录失败: " + ex.Message; }

            // Failing to create the store is the only fatal bcdedit step; later failures
            // accumulate in errs.
            ProcResult r1 = ProcessRunner.Run("bcdedit.exe", "/createstore \"" + bcdPath + "\"", null, 0, 936);
            if (r1.ExitCode != 0) return "创建BCD存储失败: " + Trim(r1.OutputText);

            // Prefix with a trailing space, put in front of every later bcdedit argument string so
            // they all target this file store.
            string store = "/store \"" + bcdPath + "\" ";
            var errs = new StringBuilder();
            // The {bootmgr} object is created and set up once, before any entry exists; its
            // default and displayorder are filled in after the loop.
            Step(store + "/create {bootmgr} /d \"快马U盘启动菜单\"", errs);
            Step(store + "/set {bootmgr} locale zh-CN", errs);
            Step(store + "/set {bootmgr} nointegritychecks Yes", errs);

            var entryIds = new List<string>();
            for (int i = 0; i < entries.Length; i++)
            {
                string title = entries[i][0];
                string wimPath = entries[i][1];
                // Falls back to a 1-based label, e.g. the third entry with no label becomes
                // "KMPE3".
                string label   = entries[i].Length > 2 && entries[i][2].Length > 0 ? entries[i][2] : "KMPE" + (i + 1);

                // Creates a separate device-options object for each entry, so every wim has its
                // own ramdisk settings rather than sharing {ramdiskoptions}.
                var r2 = ProcessRunner.Run("bcdedit.exe", store + "/create /d \"" + NoQuotes(label) + "\" /device", null, 0, 936);
                if (r2.ExitCode != 0) { errs.Append("创建设备选项(" + label + ")失败: ").AppendLine(Trim(r2.OutputText)); continue; }
                // ParseGuid takes the first {…} in the output. An empty result or a reserved alias
                // skips the entry, but objects already created stay in the store.
                string ramGuid = ParseGuid(Trim(r2.OutputText));
                if (ramGuid.Length == 0 || IsReservedAlias(ramGuid))
                { errs.AppendLine("设备选项(" + label + ")未取到有效 GUID: " + ramGuid); continue; }
                Step(store + "/set " + ramGuid + " ramdisksdidevice boot", errs);
                // The SDI path is rooted on the boot device, e.g. sdiRel "boot\boot.sdi" becomes
                // "\boot\boot.sdi".
                Step(store + "/set " + ramGuid + " ramdisksdipath \\" + sdiRel, errs);

                // The loader entry comes after its device options, because its device string must
                // name their GUID.
                var r3 = ProcessRunner.Run("bcdedit.exe", store + "/create /d \"" + NoQuotes(title) + "\" /application osloader", null, 0, 936);
                if (r3.ExitCode != 0) { errs.Append("创建启动项(" + title + ")失败: ").AppendLine(Trim(r3.OutputText)); continue; }
                string bootGuid = ParseGuid(Trim(r3.OutputText));
                if (bootGuid.Length == 0) { errs.AppendLine("启动项(" + title + ")未取到GUID"); continue; }
                // The loader GUID also has to differ from {default}, since it is later put into
                // displayorder and default.
                if (IsBadCreateResult(bootGuid))
                { errs.AppendLine("启动项(" + title + ")取到的 GUID 是保留别名 " + bootGuid + ", 已跳过"); continue; }
                // Only entries that reach this point take part in default and displayorder;
                // skipped ones are missing from the menu.
                entryIds.Add(bootGuid);

                // For example, wimPath "PE\km10PE64.wim" and ramGuid "{a1…}" give
                // "ramdisk=[boot]\PE\km10PE64.wim,{a1…}", and the same value is used for both
                // device and osdevice.
                string devExpr = "ramdisk=[boot]\\" + wimPath + "," + ramGuid;
                Step(store + "/set " + bootGuid + " device \"" + devExpr + "\"", errs);
                Step(store + "/set " + bootGuid + " osdevice \"" + devExpr + "\"", errs);
                // winloadRel has no leading backslash; the backslash is added here.
                Step(store + "/set " + bootGuid + " path \\" + winloadRel, errs);
                Step(store + "/set " + bootGuid + " systemroot \\Windows", errs);
                Step(store + "/set " + bootGuid + " winpe on", errs);
                Step(store + "/set " + bootGuid + " detecthal on", errs);
                Step(store + "/set " + bootGuid + " nointegritychecks Yes", errs);
                Step(store + "/set " + bootGuid + " bootlog Yes", errs);
                // Optional per-entry settings from entries[i][3]; only a few
                // known element names are passed through.
                if (entries[i].Length > 3 && entries[i][3] != null && entries[i][3].Length > 0)
                {
                    foreach (string kv in entries[i][3].Split('|'))
                    {
                        string t = kv.Trim();
                        if (t.Length == 0) continue;
                        if (t.StartsWith("graphicsresolution ", StringComparison.OrdinalIgnoreCase) ||
                            t.StartsWith("bootmenupolicy ", StringComparison.OrdinalIgnoreCase) ||
                            t.StartsWith("vga ", StringComparison.OrdinalIgnoreCase) ||
                            t.StartsWith("ems ", StringComparison.OrdinalIgnoreCase))
                            Step(store + "/set " + bootGuid + " " + t, errs);
                    }
                }
                // The description is set last, after all other elements of the entry.
                Step(store + "/set " + bootGuid + " description \"" + NoQuotes(title) + "\"", errs);
                // timeout & displayorder & default are set after the loop.
            }

            // With no usable entry, the errors gathered so far are returned, and default,
            // displayorder and timeout are never set.
            if (entryIds.Count == 0) return "没有任何启动项创建成功: " + errs.ToString();

            // The first successful entry becomes the default.
            Step(store + "/set {bootmgr} default " + entryIds[0], errs);
            // The first GUID is added with /addfirst and the rest with /addlast, so the menu order
            // follows the entries array with skipped entries left out.
            for (int i = 0; i < entryIds.Count; i++)
                Step(store + "/set {bootmgr} displayorder " + entryIds[i] + (i == 0 ? " /addfirst" : " /addlast"), errs);
            Step(store + "/set {bootmgr} timeout " + timeout, errs);

            // Read the BCD back (bcdedit /store ... /enum all) and check that
            // every item was really written.
            string verify = VerifySharedBcd(bcdPath, entries);
            if (verify.Length > 0) errs.Append(verify);

            return errs.ToString();
        }

        // System-reserved GUID aliases that must never be used as a created
        // entry's identifier.
        private static bool IsReservedAlias(string guid)
        {
            // Null or empty counts as reserved, so a missing GUID is rejected too; the comparison
            // ignores case and surrounding spaces.
            if (string.IsNullOrEmpty(guid)) return true;
            string g = guid.Trim().ToLowerInvariant();
            return g == "{bootmgr}" || g == "{ramdiskoptions}" || g == "{current}"
                || g == "{memdiag}" || g == "{fwbootmgr}" || g == "{globalsettings}"
                || g == "{bootloadersettings}" || g == "{hypervisorsettings}"
                || g == "{emssettings}" || g == "{resumeloadersettings}" || g == "{badmemory}";
        }

        // Same as IsReservedAlias, plus {default}.
        private static bool IsBadCreateResult(string guid)
        {
            if (IsReservedAlias(guid)) return true;
            // Trimmed and compared without case, so " {DEFAULT} " is rejected.
            return string.Equals(guid.Trim(), "{default}", StringComparison.OrdinalIgnoreCase);
        }

        private static string VerifySharedBcd(string bcdPath, string[][] entries)
        {
            var sb = new StringBuilder();
            try
            {
                string store = "/store \"" + bcdPath + "\" ";
                // The exit code of /enum is not checked; empty output makes every title below be
                // reported as missing.
                var re = ProcessRunner.Run("bcdedit.exe", store + "/enum all", null, 0, 936);
                string txt = re.OutputText == null ? "" : re.OutputText;

                // 1) labels of the osloader entries and their device options
                for (int i = 0; i < entries.Length; i++)
                {
                    string title = entries[i][0];
                    // Titles are matched as substrings of the whole /enum all output, so one title
                    // inside another can hide a missing one.
                    if (txt.IndexOf(title, StringComparison.Ordinal) < 0)
                        sb.Append("自检: 启动项描述 \"").Append(title).AppendLine("\" 没写进 BCD");
                    if (entries[i].Length > 2 && entries[i][2].Length > 0)
                    {
                        string descLabel = entries[i][2];
                        if (txt.IndexOf(descLabel, StringComparison.Ordinal) < 0)
                            sb.Append("自检: 设备选项描述 \"").Append(descLabel)
                              .AppendLine("\" 没写进 BCD(菜单会显示成 Ramdisk options)");
                    }
                }

                // 2) no entry may point at the shared {ramdiskoptions}
                for (int i = 0; i < entries.Length; i++)
                {
                    // Looks for the exact string BuildPeBcd uses; BuildSharedBcd is meant to
                    // produce a per-entry GUID here instead.
                    string wim  = entries[i][1];
                    string expr = "ramdisk=[boot]\\" + wim + ",{ramdiskoptions}";
                    if (txt.IndexOf(expr, StringComparison.Ordinal) >= 0)
                        sb.Append("自检: 启动项 ").Append(i + 1)
                          .AppendLine(" 仍指向共用的 {ramdiskoptions}(必须用自己的设备选项)");
                }

                // 3) displayorder parsing — count lines, reject any alias GUID
                var mentionedGuids = new List<string>();
                {
                    // A "displayorder" line opens a block, following lines that start with "{"
                    // belong to it, and a non-empty line of any other kind closes it. Blank lines
                    // leave it open.
                    bool inDO = false;
                    foreach (string rawLine in txt.Split('\n'))
                    {
                        string ln = rawLine.Trim();
                        if (ln.StartsWith("displayorder", StringComparison.OrdinalIgnoreCase))
                        {
                            inDO = true;
                            string rest = ln.Substring("displayorder".Length).Trim();
                            // The first GUID shares the displayorder line, so the rest of that
                            // line is taken as one item.
                            if (rest.Length > 0) mentionedGuids.Add(rest);
                        }
                        else if (inDO)
                        {
                            if (ln.StartsWith("{")) mentionedGuids.Add(ln);
                            else if (ln.Length != 0) inDO = false;
                        }
                    }
                }
                // Entries skipped during building also show up here, e.g. 3 entries with one
                // skipped give "2 lines, expected 3".
                if (mentionedGuids.Count != entries.Length)
                    sb.Append("自检: displayorder 有 ").Append(mentionedGuids.Count)
                      .Append(" 条, 期望 ").Append(entries.Length).AppendLine(" 条");
                for (int k = 0; k < mentionedGuids.Count; k++)
                {
                    // Each displayorder item is checked against the same alias list used when the
                    // objects were created.
                    if (IsReservedAlias(mentionedGuids[k]))
                        sb.Append("自检: displayorder 第 ").Append(k + 1).Append(" 条是保留别名 ")
                          .Append(mentionedGuids[k]).AppendLine("(菜单会显示成它的名字)");
                }
            }
            catch (Exception ex)
            {
                // An exception returns only this message, and findings gathered before it are
                // dropped.
                return "自检异常: " + ex.Message + "\r\n";
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        public static string BuildPeBcd(char bootLetter, string peDir, string wimRel, string desc)
        {
            // Each PE dir (10A / 10B / 7A / 7B) gets its own BCD store.
            string dir = bootLetter + ":\\PE\\" + peDir;
            string bcdPath = dir + "\\BCD";
            // Directory creation and removal of an old store share one try; either failure returns
            // before bcdedit runs.
            try { System.IO.Directory.CreateDirectory(dir); if (System.IO.File.Exists(bcdPath)) System.IO.File.Delete(bcdPath); }
            catch (Exception ex) { return "准备目录失败: " + ex.Message; }

            ProcResult r1 = ProcessRunner.Run("bcdedit.exe", "/createstore \"" + bcdPath + "\"", null, 0, 936);
            if (r1.ExitCode != 0) return "创建BCD存储失败: " + Trim(r1.OutputText);

            string store = "/store \"" + bcdPath + "\" ";
            var errs = new StringBuilder();
            Step(store + "/create {bootmgr} /d \"KM USB Boot Manager\"", errs);
            // Unlike BuildSharedBcd, this single-entry store uses the shared {ramdiskoptions}
            // object as the ramdisk device options.
            Step(store + "/create {ramdiskoptions} /d \"Ramdisk options\"", errs);
            Step(store + "/set {ramdiskoptions} ramdisksdidevice boot", errs);
            // Each PE dir has its own boot.sdi, e.g. peDir "10A" gives "\PE\10A\boot.sdi".
            Step(store + "/set {ramdiskoptions} ramdisksdipath \\PE\\" + peDir + "\\boot.sdi", errs);

            var r2 = ProcessRunner.Run("bcdedit.exe", store + "/create /d \"" + NoQuotes(desc) + "\" /application osloader", null, 0, 936);
            // Failure to create the loader entry returns only this message, and errors from
            // earlier steps are dropped.
            if (r2.ExitCode != 0) return "创建PE启动项失败: " + Trim(r2.OutputText);
            string bootGuid = ParseGuid(Trim(r2.OutputText));
            if (bootGuid.Length == 0) return "创建PE启动项失败(未取到GUID)";

            // For example, wimRel "PE\km10PE64.wim" gives
            // "ramdisk=[boot]\PE\km10PE64.wim,{ramdiskoptions}".
            string dev = "ramdisk=[boot]\\" + wimRel + ",{ramdiskoptions}";
            Step(store + "/set " + bootGuid + " device \"" + dev + "\"", errs);
            Step(store + "/set " + bootGuid + " osdevice \"" + dev + "\"", errs);
            Step(store + "/set " + bootGuid + " path \\windows\\system32\\winload.exe", errs);
            Step(store + "/set " + bootGuid + " systemroot \\Windows", errs);
            Step(store + "/set " + bootGuid + " winpe on", errs);
            Step(store + "/set " + bootGuid + " detecthal on", errs);
            // timeout, displayorder and default come last and use fixed values; the return is ""
            // when every step succeeded.
            Step(store + "/set {bootmgr} timeout 3", errs);
            Step(store + "/set {bootmgr} displayorder " + bootGuid + " /addfirst", errs);
            Step(store + "/set {bootmgr} default " + bootGuid, errs);
            return errs.ToString();
        }

        private static void Step(string args, StringBuilder errs)
        {
            // Runs bcdedit with the given argument string; a non-zero exit appends "bcdedit <args>
            // -> <output>; " to errs, and the caller keeps going.
            var r = ProcessRunner.Run("bcdedit.exe", args, null, 0, 936);
            if (r.ExitCode != 0) errs.Append("bcdedit ").Append(args).Append(" -> ").Append(Trim(r.OutputText)).Append("; ");
        }
        /// <summary>
        /// Null becomes "", so output from a process that printed nothing can still be used in
        /// messages.
        /// </summary>
        private static string Trim(string s) { return s == null ? "" : s.Trim(); }
        // Text placed inside a quoted bcdedit argument must not close the quotes.
        private static string NoQuotes(string s) { return s == null ? "" : s.Replace("\"", ""); }
        /// <summary>
        /// For example, "The entry {1a2b…} was successfully created." gives "{1a2b…}". With no '{',
        /// a is -1 and the method returns "". With no closing '}' after it, b is -1 and the result
        /// is also "".
        /// </summary>
        private static string ParseGuid(string s)
        {
            // bcdedit prints  "The entry {GUID} was successfully created."
            int a = s.IndexOf('{'), b = s.IndexOf('}', a + 1);
            if (a < 0 || b <= a) return "";
            return s.Substring(a, b - a + 1);
        }

        // ------- MBR menu text -------
        private static readonly string[] Titles = new string[] { "【1】启动快马PE", "【2】启动本地硬盘" };
        /// <summary>
        /// Returns the array instance itself, so both menu titles are shared with the caller.
        /// </summary>
        internal static string[] MenuTitles { get { return Titles; } }

        /// <summary>
        /// grub4dos menu.lst: default 0 selects the first title -> find --set-root /bootmgr
        /// -> chainloader. font /G4D/unifont.hex, graphicsmode so the background jpg shows.
        /// </summary>
        internal static string BuildMenuLst()
        {
            // Lines end with CRLF; VolWriteAllText writes the result as UTF-8 without a BOM, which
            // the header comment requires.
            var sb = new StringBuilder();
            sb.Append("# ============================================================\r\n");
            sb.Append("#  快马 U 盘启动菜单 (MBR / Legacy BIOS)  —— 由 grub4dos 加载\r\n");
            sb.Append("#  本文件由 ValriNo 自动生成, 手改会在下次制作 U 盘时被覆盖。\r\n");
            sb.Append("#  编码必须是 UTF-8(无 BOM): grub4dos 靠 unifont.hex 按 unicode 查表显示中文。\r\n");
            sb.Append("# ============================================================\r\n");
            // One-second timeout, after which default 0 starts the first title, the PE entry.
            sb.Append("timeout 1\r\n");
            sb.Append("default 0\r\n");
            sb.Append("font /G4D/unifont.hex\r\n");
            // Asks for a 24- or 32-bit mode between 640x480 and 1024x768, and otherwise takes any
            // resolution at that depth.
            sb.Append("graphicsmode -1 640:1024 480:768 24:32 || graphicsmode -1 -1 -1 24:32\r\n");
            sb.Append("\r\n");
            // The PE entry searches the drives for /bootmgr and chainloads it, and the BCD store
            // on that partition takes over from there.
            sb.Append(Entry(Titles[0], "", "find --set-root /bootmgr\r\nchainloader /bootmgr"));
            // Swaps hd0 and hd1 so that the disk after the USB stick is seen as the first disk,
            // then chainloads its sector 0.
            sb.Append(Entry(Titles[1], "", "map (hd1) (hd0)\r\nmap (hd0) (hd1)\r\nmap --hook\r\nchainloader (hd0)+1"));
            return sb.ToString();
        }

        /// <summary>
        /// With help text, the title line carries a literal backslash-n before the help; this file
        /// passes "" for both entries, so only the title form is used.
        /// </summary>
        private static string Entry(string title, string help, string body)
        {
            if (string.IsNullOrEmpty(help))
                return "title " + title + "\r\n" + body + "\r\n";
            return "title " + title + "\\n" + help + "\r\n" + body + "\r\n";
        }

        // ------------------------------------------------------------------
        //  Embedded resources
        // ------------------------------------------------------------------
        internal static byte[] ReadResource(string name)
        {
            // Any failure, including a missing resource, returns null; callers treat null as
            // "resource absent".
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Copies in 80 KB chunks until Read returns 0, so streams of any length
                        // are read whole.
                        byte[] tmp = new byte[81920]; int n;
                        while ((n = s.Read(tmp, 0, tmp.Length)) > 0) ms.Write(tmp, 0, n);
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>The wim filename on the USB for the given PE dir tag ("10A" -> km10PE64.wim etc.).</summary>
        internal static string WimRelPath(string peDir)
        {
            // Only the first character decides, e.g. "7B" gives "PE\km7PE32.WIM" and "10B" gives
            // "PE\km10PE64.wim".
            bool is7 = peDir.StartsWith("7", StringComparison.Ordinal);
            return "PE\\" + (is7 ? Wim7 : Wim10);
        }

        private static void SeekDisk(SafeFileHandle h, long offset)
        {
            // A failed seek throws, so ReadFileAt and WriteFileAt can fail either by throwing or
            // by returning false.
            if (!SetFilePointerEx(h, offset, IntPtr.Zero, FILE_BEGIN))
                throw new Exception("定位磁盘偏移 " + offset + " 失败(错误 " + Marshal.GetLastWin32Error() + ")");
        }

        private static bool ReadFileAt(SafeFileHandle h, long offset, byte[] buf, int n, out int got)
        {
            SeekDisk(h, offset);
            return ReadFile(h, buf, n, out got, IntPtr.Zero);
        }

        private static bool WriteFileAt(SafeFileHandle h, long offset, byte[] buf, int n, out int written)
        {
            SeekDisk(h, offset);
            return WriteFile(h, buf, n, out written, IntPtr.Zero);
        }

        // ------------------------------------------------------------------
        //  Win32 file/volume helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// Translate a drive letter (e.g. 'G') into its <c>\\?\Volume{guid}\</c>
        /// root path (always ending in a backslash). Returns "" on failure.
        /// </summary>
        public static string VolumeRootPath(char driveLetter)
        {
            try
            {
                // 300 characters is well above the length of a \\?\Volume{guid}\ name.
                StringBuilder name = new StringBuilder(300);
                // The letter is upper-cased and turned into a mount point such as "G:\", the form
                // the API expects.
                string mountPoint = char.ToUpperInvariant(driveLetter) + ":\\";
                if (!GetVolumeNameForVolumeMountPointW(mountPoint, name, name.Capacity)) return "";
                string root = name.ToString();
                if (root.Length == 0) return "";
                // A trailing backslash is added if missing, so callers can append relative paths
                // such as "G4D" directly.
                if (!root.EndsWith("\\", StringComparison.Ordinal)) root += "\\";
                return root;
            }
            catch { return ""; }
        }

        /// <summary>
        /// With needDir false, the result is true only for an existing file, not a directory.
        /// </summary>
        private static bool VolExists(string path) { return VolExists(path, false); }

        private static bool VolExists(string path, bool needDir)
        {
            uint attrs = GetFileAttributesW(path);
            if (attrs == INVALID_FILE_ATTRIBUTES) return false;
            bool isDir = (attrs & FILE_ATTRIBUTE_DIRECTORY) != 0u;
            // needDir: exists as a directory; otherwise: exists as a file.
            if (needDir) return isDir;
            return !isDir;
        }

        /// <summary>
        /// Create a directory and every missing ancestor (CreateDirectoryW does
        /// not create parent dirs). Works on drive roots and on
        /// \\?\Volume{guid}\ roots.
        /// </summary>
        private static void VolCreateDirectoryDeep(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            string p = dir;
            // strip a single trailing separator
            if (p.Length > 3 && (p.EndsWith(@"\", StringComparison.Ordinal) || p.EndsWith("/", StringComparison.Ordinal)))
                p = p.Substring(0, p.Length - 1);

            // Already exists as a directory?
            uint attrs = GetFileAttributesW(p);
            // An existing directory ends the recursion at once, so already-created ancestors are
            // never probed again.
            if (attrs != INVALID_FILE_ATTRIBUTES && (attrs & FILE_ATTRIBUTE_DIRECTORY) != 0u) return;

            // Parent first (stop at the volume or drive root)
            int lastSep = p.LastIndexOf('\\');
            if (lastSep > 0)
            {
                string parent = p.Substring(0, lastSep);
                // Stops at the root. For "\\?\Volume{x}\G4D\IMG" the recursion creates
                // "\\?\Volume{x}\G4D" and then halts at "\\?\Volume{x}", which has no backslash
                // after index 4. For "G:\PE\kmre" it halts at "G:".
                bool volRootParent = parent == @"\\?" || parent == "\\\\.\\\\?"
                                     || (parent.StartsWith(@"\\?\", StringComparison.Ordinal) && parent.IndexOf('\\', 4) < 0) // "\\?\Volume{guid}" alone
                                     || parent.EndsWith(":", StringComparison.Ordinal);        // drive root "D:"
                if (parent.Length > 0 && !volRootParent) VolCreateDirectoryDeep(parent);
            }

            if (!CreateDirectoryW(p, IntPtr.Zero))
            {
                int err = Marshal.GetLastWin32Error();
                // A directory created in the meantime counts as success, so repeated installs do
                // not fail here.
                if (err == ERROR_ALREADY_EXISTS || err == ERROR_FILE_EXISTS) return;
                throw new IOException("创建目录失败(" + p + "), 错误 " + err);
            }
        }

        /// <summary>
        /// Write all bytes to path (CREATE_ALWAYS, exclusive, normal attributes).
        /// </summary>
        private static void VolWriteAllBytes(string path, byte[] data)
        {
            // An empty path or null data is silently ignored, while an empty array still creates
            // an empty file.
            if (string.IsNullOrEmpty(path) || data == null) return;
            // Share mode 0 opens the file exclusively, and CREATE_ALWAYS truncates an existing
            // file before the write.
            using (SafeFileHandle h = CreateFileW(path,
                GENERIC_WRITE, 0u,
                IntPtr.Zero, CREATE_ALWAYS,
                FILE_ATTRIBUTE_NORMAL, IntPtr.Zero))
            {
                if (h.IsInvalid)
                    throw new IOException("写入文件失败(" + path + "), 错误 " + Marshal.GetLastWin32Error());
                int wrote;
                // The whole buffer goes to a single WriteFile call, and a short write is treated
                // the same as a failed one.
                if (!WriteFile(h, data, data.Length, out wrote, IntPtr.Zero) || wrote != data.Length)
                    throw new IOException("写入文件不完整(" + path + "), 错误 " + Marshal.GetLastWin32Error());
            }
        }
        private static void VolWriteAllText(string path, string text)
        {
            // Always UTF-8 without a byte-order mark.
            VolWriteAllBytes(path, new UTF8Encoding(false).GetBytes(text));
        }

        private static void VolCopyFile(string src, string dst, bool overwrite)
        {
            // On failure the Win32 error is read right after the call, before anything else can
            // overwrite it.
            if (!CopyFileW(src, dst, !overwrite))
                throw new IOException("复制到引导分区失败(" + dst + "), 错误 " + Marshal.GetLastWin32Error());
        }

        private static void SetHiddenSystem(string path)
        {
            // The current attributes are read first and the two flags ORed in, so read-only,
            // directory and other bits are kept.
            uint cur = GetFileAttributesW(path);
            if (cur == INVALID_FILE_ATTRIBUTES)
                throw new IOException("取不到属性, 错误 " + Marshal.GetLastWin32Error());
            uint newAttrs = cur | FILE_ATTRIBUTE_HIDDEN | FILE_ATTRIBUTE_SYSTEM;
            if (!SetFileAttributesW(path, newAttrs))
                throw new IOException("设置属性失败, 错误 " + Marshal.GetLastWin32Error());
        }

        // True for paths starting with \\?\ or \\.\
        private static bool IsExtendedPath(string p)
        {
            return p != null && p.Length >= 4 && p[0] == '\\' && p[1] == '\\'
                   && (p[2] == '?' || p[2] == '.') && p[3] == '\\';
        }

        // ------------------------------------------------------------------
        //  Boot-partition file copy helper
        // ------------------------------------------------------------------

        /// <summary>Copy <paramref name="src"/> (a local file) to
        /// <c>{volRoot}<paramref name="relPath"/></c>; when <paramref name="volRoot"/>
        /// is empty the root is resolved from <paramref name="bootLetter"/>
        /// (volume GUID root, else the drive letter itself). Throws IOException
        /// when neither a letter nor a volume root is available.</summary>
        public static void CopyFileToBootPartition(string src, char bootLetter, string volRoot,
                                                   string relPath, Action<string> log)
        {
            // The source has to be a local file that exists, and relPath has to be non-empty;
            // otherwise an IOException is thrown before any root is resolved.
            if (string.IsNullOrEmpty(src) || !File.Exists(src))
                throw new IOException("源文件不存在: " + src);
            if (string.IsNullOrEmpty(relPath))
                throw new IOException("目标相对路径为空");

            string dstRoot = volRoot;
            if (string.IsNullOrEmpty(dstRoot)) dstRoot = VolumeRootPath(bootLetter);
            if (string.IsNullOrEmpty(dstRoot))
            {
                // '\0' stands for "no letter": with neither a volume root nor a letter, there is
                // nowhere to write.
                if (bootLetter == 0)
                    throw new IOException("引导分区盘符与卷标识都不可用, 无法写入 " + relPath);
                dstRoot = bootLetter + ":\\";
            }

            int sep = relPath.LastIndexOf('\\');
            // Only the directory part is created, e.g. relPath "PE\10A\BCD" creates "PE\10A". A
            // relPath with no backslash after its first character creates nothing.
            if (sep > 0) VolCreateDirectoryDeep(dstRoot + relPath.Substring(0, sep));

            // Always overwrites an existing target.
            VolCopyFile(src, dstRoot + relPath, true);
            if (log != null) log("已写入引导分区: " + dstRoot + relPath);
        }

        private static void VolDeleteFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // A file that is already missing counts as deleted; every other error throws.
            if (!DeleteFileW(path))
            {
                int err = Marshal.GetLastWin32Error();
                if (err != ERROR_FILE_NOT_FOUND)
                    throw new IOException("删除文件失败(" + path + "), 错误 " + err);
            }
        }

        // ------------------------------------------------------------------
        //  NT6.mbrcode.txt — 440 bytes of MBR boot code kept as hex text in
        //  the embedded resource and parsed on first use.
        // ------------------------------------------------------------------
        private static byte[] _nt6CodeCache = null;
        private static byte[] ReadNt6MbrCode()
        {
            // The cache is filled only after a successful parse, so a failed parse is retried on
            // the next call.
            if (_nt6CodeCache != null) return _nt6CodeCache;
            try
            {
                byte[] raw = ReadResource(R_Nt6MbrCode);
                if (raw == null || raw.Length == 0) return null;
                string txt = Encoding.ASCII.GetString(raw);
                var list = new System.Collections.Generic.List<byte>();
                // Tokens are split on spaces, tabs and line breaks, and each must be a bare hex
                // byte such as "FA". Any token that is not valid hex makes the whole result null.
                foreach (string tok in txt.Split(new char[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (tok.Length == 0) continue;
                    byte b;
                    if (!byte.TryParse(tok, System.Globalization.NumberStyles.HexNumber,
                                       System.Globalization.CultureInfo.InvariantCulture, out b))
                        return null;
                    list.Add(b);
                }
                // Exactly 440 bytes are required, the boot-code area that ends where the disk
                // signature starts.
                if (list.Count != 440) return null;
                _nt6CodeCache = list.ToArray();
                return _nt6CodeCache;
            }
            catch { return null; }
        }

        /// <summary>
        /// Patch the first 440 bytes of disk <paramref name="diskNo"/>'s sector 0
        /// with the NT6 boot code, keeping the rest of the sector (disk signature,
        /// partition table, 0x55AA), and verify by re-reading the first 16 bytes.
        /// </summary>
        internal static bool WriteNt6MbrCode(int diskNo, out string err)
        {
            // Errors come back through err and false; exceptions, including a failure to open the
            // disk, are caught and turned into err.
            err = "";
            try
            {
                byte[] code = ReadNt6MbrCode();
                if (code == null || code.Length != 440)
                { err = "内嵌 NT6 引导代码不可用(请重新编译程序)"; return false; }

                using (SafeFileHandle h = OpenPhysicalDisk(diskNo, true))
                {
                    byte[] orig = new byte[512];   // preserve the signature dword + partition table
                    int got;
                    if (!ReadFileAt(h, 0, orig, 512, out got) || got != 512)
                    { err = "读取原 MBR 失败(错误 " + Marshal.GetLastWin32Error() + ")"; return false; }
                    bool pt = false;
                    // The same guard as in WriteMbrBootCode: the four 16-byte entries at 446..509
                    // must not all be zero.
                    for (int i = 446; i < 510; i++) { if (orig[i] != 0) { pt = true; break; } }
                    if (!pt) { err = "原 MBR 分区表为空, 拒绝写入(避免把U盘弄成不可引导)"; return false; }

                    // The sector read from disk is the base, so bytes 440..511, covering the disk
                    // signature, partition table and 0x55AA, stay exactly as they were.
                    byte[] combo = (byte[])orig.Clone();
                    for (int i = 0; i < 440; i++) combo[i] = code[i];
                    int wrote;
                    if (!WriteFileAt(h, 0, combo, 512, out wrote) || wrote != 512)
                    { err = "写 MBR 失败(错误 " + Marshal.GetLastWin32Error() + ")"; return false; }
                    // Verify the first 16 bytes we wrote.
                    byte[] vfy = new byte[16];
                    int vg = 0;
                    // A mismatch in the first 16 bytes read back turns into false with the first 4
                    // bytes of each side shown. A read-back that itself fails leaves the result
                    // true.
                    if (ReadFileAt(h, 0, vfy, vfy.Length, out vg) && vg == vfy.Length)
                    {
                        bool same = true;
                        for (int i = 0; i < vfy.Length; i++) if (vfy[i] != combo[i]) { same = false; break; }
                        if (!same)
                        { err = "写后校验不一致(第0扇区 " + BitConverter.ToString(vfy, 0, 4) +
                                " 期望 " + BitConverter.ToString(combo, 0, 4) + ")"; return false; }
                    }
                }
                return true;
            }
            catch (Exception ex) { err = ex.Message; return false; }
        }

        // Remove an empty directory; a missing one is not an error.
        private static void VolRemoveDirectory(string dir)
        {
            // RemoveDirectoryW removes only empty directories; a non-empty one throws here, while
            // a missing one is ignored.
            if (string.IsNullOrEmpty(dir)) return;
            if (!RemoveDirectoryW(dir))
            {
                int err = Marshal.GetLastWin32Error();
                if (err != ERROR_FILE_NOT_FOUND)
                    throw new IOException("删除目录失败(" + dir + "), 错误 " + err);
            }
        }

        // Change the type byte of the first FAT32/FAT16-LBA primary partition
        // (0x0B / 0x0C / 0x0E) to hidden FAT32 (0x1B).
        internal static bool HideBootPartitionType(int diskNo)
        {
            try
            {
                using (SafeFileHandle h = OpenPhysicalDisk(diskNo, true))
                {
                    byte[] sec = new byte[512];
                    int got;
                    if (!ReadFileAt(h, 0, sec, 512, out got) || got != 512) return false;
                    // An MBR signature must be present.
                    if (sec[510] != 0x55 || sec[511] != 0xAA) return false;
                    int idx = -1;
                    // Entry p starts at 446 + 16*p, and its type byte is 4 bytes in, e.g. entry 1
                    // has its type at 466. Only the first entry of type 0x0B, 0x0C or 0x0E is
                    // changed.
                    for (int p = 0; p < 4; p++) { int off = 446 + p * 16; byte t = sec[off + 4]; if (t == 0x0B || t == 0x0C || t == 0x0E) { sec[off + 4] = 0x1B; idx = p; break; } }
                    // When no entry has one of those types, the method returns false without
                    // writing.
                    if (idx < 0) return false;
                    int wrote;
                    if (!WriteFileAt(h, 0, sec, 512, out wrote) || wrote != 512) return false;
                    return true;
                }
            }
            catch { return false; }
        }

        // Ensure 510/511 == 55 AA and set the type byte of the first FAT
        // (visible or hidden) primary partition to newType.
        internal static bool SetBootPartitionType(int diskNo, byte newType)
        {
            try
            {
                using (SafeFileHandle h = OpenPhysicalDisk(diskNo, true))
                {
                    byte[] b = new byte[512];
                    int got;
                    if (!ReadFileAt(h, 0, b, 512, out got) || got != 512) return false;
                    if (b[510] != 0x55 || b[511] != 0xAA) return false;
                    int idx = -1;
                    for (int p = 0; p < 4; p++)
                    {
                        int off = 446 + p * 16;
                        byte t = b[off + 4];
                        // Both visible and hidden FAT32 types count, so the same method can hide
                        // or unhide, e.g. newType 0x0C turns a 0x1B entry visible again.
                        if (t == 0x0B || t == 0x0C || t == 0x0E || t == 0x1B || t == 0x1C) { idx = p; break; }
                    }
                    if (idx < 0) return false;
                    int typeOff = 446 + idx * 16 + 4;
                    // When the type already matches, true is returned without writing to the disk.
                    if (b[typeOff] == newType) return true;
                    b[typeOff] = newType;
                    int wrote;
                    if (!WriteFileAt(h, 0, b, 512, out wrote) || wrote != 512) return false;
                    return true;
                }
            }
            catch { return false; }
        }

        // Open \\.\PhysicalDrive<diskNo> (read, or read/write), shared read/write.
        // Needs administrator rights; an invalid handle is reported as an error.
        private static SafeFileHandle OpenPhysicalDisk(int diskNo, bool write)
        {
            // Read-only for queries and read/write for the sector-0 writers; the caller owns the
            // handle and disposes it.
            uint access = write ? (GENERIC_READ | GENERIC_WRITE) : GENERIC_READ;
            // Sharing read and write keeps this open from failing just because other handles to
            // the disk are open.
            uint share = FILE_SHARE_READ | FILE_SHARE_WRITE;
            uint disp = OPEN_EXISTING;
            SafeFileHandle h = CreateFileW("\\\\.\\PhysicalDrive" + diskNo, access, share,
                                          IntPtr.Zero, disp, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
            // An invalid handle becomes an exception that carries the Win32 error code, so callers
            // never get an unusable handle back.
            if (h.IsInvalid) throw new Exception("打开物理磁盘 " + diskNo + " 失败(错误 " +
                                                 Marshal.GetLastWin32Error() + "), MBR 引导代码需要管理员权限");
            return h;
        }
    }
}
