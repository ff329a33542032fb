/*
 * Maps physical disk numbers to the drive letters of the volumes on each disk by calling kernel32
 * directly. LettersByDisk drives the work: it takes the volume list from AllVolumeGuids, then asks
 * DiskNumberOfVolumeGuid and LetterOfVolumeGuid about each volume and merges letters per disk. The
 * class keeps no state between calls. Each helper turns failures into an empty list, -1 or ""
 * instead of throwing, so a volume that cannot be queried is just left out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ValriNo.App
{
    // 「磁盘 ID ↔ 盘符」对账：用 Win32 API 直接查，不依赖 WMI。
    //
    // 本类的做法：
    //   1. 用 FindFirstVolumeW/FindNextVolumeW 枚举【所有】卷（含没分配盘符、只有
    //      卷 GUID 路径的卷），再用 GetVolumePathNamesForVolumeNameW 拿到每个卷当前
    //      挂载在哪些路径上；
    //   2. 用 IOCTL_STORAGE_GET_DEVICE_NUMBER 取卷所在的物理磁盘号，与
    //      「\\.\PHYSICALDRIVEn」中的数字同义，可以直接对账。
    //
    // 注意：结果只按「物理磁盘号」对账归属，同一块盘上多个分区的盘符会归到同一个磁盘号下。
    internal static class KmVolumeMap
    {
        // CTL_CODE(FILE_DEVICE_MASS_STORAGE, 0x420, METHOD_BUFFERED, FILE_ANY_ACCESS)
        // 查询一个卷从属于哪块物理盘的 ioctl。
        private const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080;

        // 以共享读写方式打开卷，不影响其它组件对卷的访问。
        private const int  FILE_SHARE_READ  = 0x00000001;
        private const int  FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING    = 3u;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(
            string name, uint access, int share, IntPtr sec,
            uint disposition, uint flags, IntPtr templ);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle h, uint code,
            IntPtr inBuf, int inSize,
            IntPtr outBuf, int outSize,
            out int ret, IntPtr ov);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstVolumeW(StringBuilder name, int size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextVolumeW(IntPtr h, StringBuilder name, int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindVolumeClose(IntPtr h);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathNamesForVolumeNameW(
            string vol, char[] buf, int len, out int ret);

        /// <summary>
        /// Mirrors the native three-int layout filled by the ioctl. Only DeviceNumber is read, so
        /// the partition number is dropped and every partition of a disk lands on the same key.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_DEVICE_NUMBER
        {
            public int DeviceType;
            public int DeviceNumber;
            public int PartitionNumber;
        }

        // 枚举所有卷（如 "\\?\Volume{...}\\"）。
        internal static List<string> AllVolumeGuids()
        {
            var list = new List<string>();
            try
            {
                var sb = new StringBuilder(400);
                IntPtr h = FindFirstVolumeW(sb, sb.Capacity);
                // FindFirstVolumeW reports failure as INVALID_HANDLE_VALUE (-1). Zero is rejected
                // as well, and either case returns the empty list.
                if (h == IntPtr.Zero || h.ToInt64() == -1)
                    return list;
                // The first name is already in the buffer from FindFirstVolumeW, so do-while adds
                // it before asking for the next. The loop ends on the first false from
                // FindNextVolumeW, whether that means no more volumes or an error. The finally
                // closes the search handle even if Add throws.
                try
                {
                    do { list.Add(sb.ToString()); }
                    while (FindNextVolumeW(h, sb, sb.Capacity));
                }
                finally { try { FindVolumeClose(h); } catch {} }
            }
            catch {}
            // If an exception occurs midway, the volumes collected up to that point are still
            // returned.
            return list;
        }

        // 卷所在的物理磁盘号（与 "\\\\.\\PHYSICALDRIVE" + n 的 n 同义）。
        // 卷打不开或查询失败时返回 -1，调用方跳过。
        internal static int DiskNumberOfVolumeGuid(string volGuid)
        {
            try
            {
                if (string.IsNullOrEmpty(volGuid)) return -1;
                // FindFirstVolumeW / FindNextVolumeW 给出的卷名末尾一般已带反斜杠。
                string p = volGuid.TrimEnd('\\');
                // Access 0 opens the device only for metadata queries, with no read or write
                // rights.
                using (var h = CreateFileW(p, 0, FILE_SHARE_READ | FILE_SHARE_WRITE,
                    IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
                {
                    if (h == null || h.IsInvalid) return -1;
                    // Unmanaged buffer sized to the struct. It is freed in the finally on every
                    // path, including an early return -1.
                    int sz = Marshal.SizeOf(typeof(STORAGE_DEVICE_NUMBER));
                    IntPtr buf = Marshal.AllocHGlobal(sz);
                    try
                    {
                        int ret;
                        if (!DeviceIoControl(h, IOCTL_STORAGE_GET_DEVICE_NUMBER,
                            IntPtr.Zero, 0, buf, sz, out ret, IntPtr.Zero))
                            return -1;
                        var sdn = (STORAGE_DEVICE_NUMBER)Marshal.PtrToStructure(
                            buf, typeof(STORAGE_DEVICE_NUMBER));
                        // Example: a volume on \\.\PHYSICALDRIVE1 yields 1 here.
                        return sdn.DeviceNumber;
                    }
                    finally { Marshal.FreeHGlobal(buf); }
                }
            }
            catch { return -1; }
        }

        // 取卷的「首个」挂载点的盘符（如 "C:"）。没挂载点的卷返回空串。
        // GetVolumePathNamesForVolumeName 返回的是 NUL 分隔、以双 NUL 结尾的多字符串。
        internal static string LetterOfVolumeGuid(string volGuid)
        {
            try
            {
                // If the mount-point list does not fit in 600 chars, the call fails and the volume
                // is treated as having no letter.
                char[] buf = new char[600];
                int ret;
                if (!GetVolumePathNamesForVolumeNameW(volGuid, buf, buf.Length, out ret))
                    return "";
                int end = 0;
                // 找首个 NUL（字符串终结符），不读越界数据。
                while (end < buf.Length && buf[end] != '\0') end++;
                // A volume with no mount points returns an empty multi-string, so end is 0 and the
                // result is "".
                if (end < 2) return "";
                string first = new string(buf, 0, end);
                // 规范为大写的 "C:"（不带反斜杠）。
                if (first[1] == ':')
                    return char.ToUpperInvariant(first[0]) + ":";
                return "";
            }
            catch { return ""; }
        }

        // 物理盘号 → 该盘上挂载的逻辑卷对应的盘符列表。多个盘符用空格分隔。
        // 一块盘如果有多个卷（EFI + Windows + 数据），就能把所有带盘符的卷都拿到。
        internal static Dictionary<int, string> LettersByDisk()
        {
            // 同一盘不同分区的盘符拼到同一 key 上。
            var acc = new Dictionary<int, string>();
            try
            {
                foreach (string v in AllVolumeGuids())
                {
                    int disk = DiskNumberOfVolumeGuid(v);
                    // A volume whose disk number cannot be read is skipped entirely, even if it
                    // has a letter.
                    if (disk < 0) continue;
                    string letter = LetterOfVolumeGuid(v);
                    string existing;
                    // The first volume seen on a disk stores its letter as is, which can be "", so
                    // a disk with only letterless volumes still gets a key. Later letters are
                    // appended with a space unless already present. For example, EFI ("") then C:
                    // then D: gives "C: D:". The empty-existing check prevents a leading space.
                    if (acc.TryGetValue(disk, out existing))
                    {
                        if (letter.Length > 0 && existing.IndexOf(letter, StringComparison.Ordinal) < 0)
                            acc[disk] = existing.Length > 0 ? existing + " " + letter : letter;
                    }
                    else
                        acc[disk] = letter;
                }
            }
            catch {}
            // Exceptions are swallowed, so a partially filled map can come back.
            return acc;
        }
    }
}
