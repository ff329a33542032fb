/*
 * Wraps Windows volume operations: PowerShell attaches and detaches ISO images, kernel32 calls
 * handle labels, disk and partition numbers and flushing, and WMI gives a machine fingerprint.
 * OpenVolume supplies the raw volume handle that GetVolumeInfo and Flush share. SettleBeforeReboot
 * calls Flush for the system drive and the PE wim's drive. Most methods catch failures and report
 * them as false, '\0', null or a log line rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ValriNo.Core
{
    /// <summary>ISO 挂载/卸载: PowerShell 的 Mount-DiskImage / Dismount-DiskImage。</summary>
    public static class VirtualDisk
    {
        private static string Ps(string script)
        {
            // The whole script sits inside one double-quoted argument, so values go in as
            // single-quoted PowerShell strings built by Quote.
            return "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script + "\"";
        }

        private static string Quote(string s)
        {
            // Doubling single quotes is PowerShell's escape inside single-quoted strings:
            // "it's.iso" becomes 'it''s.iso', and null becomes ''.
            return "'" + (s ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// 挂载 ISO 并等它分到盘符, 返回盘符; 失败返回 '\0', output 为 PowerShell 的输出。
        /// 已挂载的镜像不再重复挂载, 直接取其盘符。timeoutMs 限制整个 PowerShell 进程。
        /// </summary>
        public static char AttachIso(string isoPath, int timeoutMs, out string output)
        {
            string p = Quote(isoPath);
            // 盘符在挂载后稍晚才分配, 所以最多等 20 x 300ms
            string script = "Mount-DiskImage -ImagePath " + p + " -ErrorAction SilentlyContinue | Out-Null; $d = $null; " +
                "for ($i = 0; $i -lt 20 -and -not $d; $i++) { $d = (Get-DiskImage -ImagePath " + p + " | Get-Volume).DriveLetter; " +
                "if (-not $d) { Start-Sleep -Milliseconds 300 } }; $d";
            ProcResult r = ProcessRunner.Run("powershell.exe", Ps(script), null, timeoutMs, 936);
            output = (r.OutputText ?? "").Trim();
            string[] lines = output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Scans backwards for a line that is a single letter, skipping any earlier messages;
            // output ending in "e" yields 'E'.
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string t = lines[i].Trim();
                if (t.Length == 1 && char.IsLetter(t[0])) return char.ToUpperInvariant(t[0]);
            }
            return '\0';
        }

        /// <summary>卸载 ISO, 成功返回 true; 失败时 error 为 PowerShell 的输出。</summary>
        public static bool DetachIso(string isoPath, out string error)
        {
            ProcResult r = ProcessRunner.Run("powershell.exe", Ps("Dismount-DiskImage -ImagePath " + Quote(isoPath) + " -ErrorAction Stop | Out-Null"), null, 0, 936);
            // -ErrorAction Stop turns a dismount error into a terminating error, so the exit code
            // alone decides success.
            error = r.ExitCode == 0 ? "" : (r.OutputText ?? "").Trim();
            return r.ExitCode == 0;
        }
    }

    public static class VolumeOps
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetVolumeLabelW(string rootPathName, string volumeName);

        /// <summary>设置卷标(空串清除卷标), 成功返回 true。</summary>
        public static bool SetLabel(char letter, string label)
        {
            // The API wants a root path such as "D:\"; an exception from the call also yields
            // false.
            try { return SetVolumeLabelW(char.ToUpperInvariant(letter) + ":\\", label); }
            catch { return false; }
        }
    }

    public static class VolumeDiskInfo
    {
        private const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000;
        private const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x2D1080;
        private const uint IOCTL_DISK_GET_LENGTH_INFO = 0x7405C;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(
            string name, uint access, int share, IntPtr sec, uint disposition, uint flags, IntPtr templ);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle h, uint code, IntPtr inBuf, int inSize, byte[] outBuf, int outSize, out int ret, IntPtr ov);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FlushFileBuffers(SafeFileHandle h);

        // 卷设备 \\.\X: (不带结尾反斜杠), 共享读写打开
        internal static SafeFileHandle OpenVolume(char letter, bool write)
        {
            // Callers own the returned handle and must dispose it. Failure comes back as an
            // invalid handle, not an exception, so each caller checks IsInvalid; write access is
            // requested only when asked.
            return CreateFileW(@"\\.\" + char.ToUpperInvariant(letter) + ":", GENERIC_READ | (write ? GENERIC_WRITE : 0),
                1 | 2 /*FILE_SHARE_READ|WRITE*/, IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0, IntPtr.Zero);
        }

        internal static bool Flush(char letter)
        {
            // FlushFileBuffers on a volume handle needs write access, hence write is true; an
            // invalid handle gives false without the call.
            using (SafeFileHandle h = OpenVolume(letter, true))
                return !h.IsInvalid && FlushFileBuffers(h);
        }

        /// <summary>
        /// 卷所在的物理磁盘号与分区号(IOCTL_STORAGE_GET_DEVICE_NUMBER)及卷容量字节数
        /// (IOCTL_DISK_GET_LENGTH_INFO, 取不到时为 0)。磁盘号取不到返回 false。
        /// </summary>
        public static bool GetVolumeInfo(char letter, out int disk, out int partition, out long sizeBytes)
        {
            // Outputs are zeroed first so every false return leaves disk, partition and size at 0.
            disk = 0; partition = 0; sizeBytes = 0;
            try
            {
                using (SafeFileHandle h = OpenVolume(letter, false))
                {
                    if (h.IsInvalid) return false;
                    byte[] n = new byte[12]; // STORAGE_DEVICE_NUMBER: DeviceType, DeviceNumber, PartitionNumber
                    int ret;
                    if (!DeviceIoControl(h, IOCTL_STORAGE_GET_DEVICE_NUMBER, IntPtr.Zero, 0, n, n.Length, out ret, IntPtr.Zero)) return false;
                    // Each field is four bytes, so DeviceNumber is read at offset 4 and
                    // PartitionNumber at offset 8.
                    disk = BitConverter.ToInt32(n, 4);
                    partition = BitConverter.ToInt32(n, 8);
                    byte[] len = new byte[8];
                    if (DeviceIoControl(h, IOCTL_DISK_GET_LENGTH_INFO, IntPtr.Zero, 0, len, len.Length, out ret, IntPtr.Zero))
                        sizeBytes = BitConverter.ToInt64(len, 0);
                    return true;
                }
            }
            catch { return false; }
        }
    }

    public static class KmVolumeFlush
    {
        /// <summary>
        /// 重启前把系统盘与 PE 文件所在盘的文件系统缓冲刷入磁盘(对卷句柄 FlushFileBuffers, 需管理员)。
        /// </summary>
        public static void SettleBeforeReboot(string peWimPath, Action<string> log)
        {
            List<char> letters = new List<char>();
            // Both values reduce to their drive letter and duplicates merge, so SystemDrive "C:"
            // and a wim at "C:\pe.wim" flush C once; null, short or non-drive paths such as UNC
            // paths are skipped.
            foreach (string p in new string[] { Environment.GetEnvironmentVariable("SystemDrive"), peWimPath })
            {
                if (string.IsNullOrEmpty(p) || p.Length < 2 || p[1] != ':' || !char.IsLetter(p[0])) continue;
                char c = char.ToUpperInvariant(p[0]);
                if (!letters.Contains(c)) letters.Add(c);
            }
            foreach (char c in letters)
            {
                bool ok = false;
                // An exception counts as failure, and every drive is logged either way.
                try { ok = VolumeDiskInfo.Flush(c); } catch { }
                if (log != null) log("刷盘 " + c + ": " + (ok ? "完成" : "失败"));
            }
        }
    }

    public static class KmMachineId
    {
        /// <summary>
        /// 本机指纹: 主板 SMBIOS 系统 UUID(Win32_ComputerSystemProduct.UUID) 的 16 字节。
        /// 取不到, 或为全 0 / 全 F 这类不唯一的值时返回 null。
        /// </summary>
        public static byte[] FingerprintBytes()
        {
            try
            {
                // Walks all returned rows and takes the first UUID that parses and is not one of
                // the two rejected values.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementBaseObject o in s.Get())
                    {
                        Guid g;
                        // Guid.ToByteArray stores the first three groups little-endian, so the
                        // bytes are not in the order of the UUID text.
                        if (o["UUID"] != null && Guid.TryParse(o["UUID"].ToString(), out g) && g != Guid.Empty
                            && g != new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff")) return g.ToByteArray();
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
