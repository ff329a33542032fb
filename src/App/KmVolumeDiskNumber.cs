/*
 * Resolves drive letters to physical disk numbers through kernel32 and reads volume and disk
 * details: sizes, labels, storage descriptor fields, device paths and vendor/product strings.
 * LettersByDriveType filters the GetLogicalDrives bitmask, and AllLetters passes the surviving
 * letters to Query, which opens the volume and reads its device number. Size and model lookups
 * that can stall on slow media run on a background thread joined with a timeout, and return -1 or
 * "" when the deadline passes. Errors become -1, "" or false rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ValriNo.App
{
    public partial class MainForm
    {
        // 卷 -> 磁盘号 及 USB 判定（纯 P/Invoke，无 DiskPart/WMI）
        internal static partial class KmVolumeDiskNumber
        {
            /// <summary>
            /// Every CreateFileW call here passes access 0 with read/write sharing; access 0 opens
            /// a handle that can query device attributes without reading or writing data, while
            /// other openers keep working.
            /// </summary>
            private const int FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2;
            private const uint OPEN_EXISTING = 3;
            private const uint IOCTL_STORAGE_GET_DEVICE_NUMBER   = 0x2D1080;
            private const uint IOCTL_STORAGE_QUERY_PROPERTY      = 0x2D1400;
            private const uint IOCTL_DISK_GET_DRIVE_GEOMETRY_EX  = 0x700A0;
            private const int StorageDeviceProperty = 0;          // STORAGE_PROPERTY_ID
            private const int PropertyStandardQuery = 0;          // STORAGE_QUERY_TYPE
            private const uint DRIVE_REMOVABLE = 2;
            private const uint DRIVE_FIXED = 3;
            private const uint DRIVE_REMOTE = 4;
            private const uint DRIVE_CDROM = 5;
            private const uint IOCTL_DISK_GET_LENGTH_INFO = 0x7405C;

            /// <summary>
            /// Returning SafeFileHandle lets each using block close the device handle, including on
            /// early returns.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern SafeFileHandle CreateFileW(
                string name, uint access, int share, IntPtr sec, uint disposition, uint flags, IntPtr templ);
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern int GetFinalPathNameByHandleW(
                SafeFileHandle h, StringBuilder buf, int len, int flags);
            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool DeviceIoControl(
                SafeFileHandle h, uint code,
                IntPtr inBuf, int inSize, IntPtr outBuf, int outSize, out int ret, IntPtr ov);
            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern uint GetLogicalDrives();
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern uint GetDriveTypeW(string rootPathName);
            // DRIVE_*: 0=UNKNOWN 1=NO_ROOT 2=REMOVABLE 3=FIXED 4=REMOTE 5=CDROM 6=RAMDISK

            internal static List<char> LettersByDriveType(out Dictionary<char, uint> types)
            {
                var letters = new List<char>();
                types = new Dictionary<char, uint>();
                try
                {
                    // Bit 0 of the mask is A: a mask of 0x0C has bits 2 and 3 set, giving C and D.
                    uint mask = GetLogicalDrives();
                    for (int i = 0; i < 26; i++)
                    {
                        if ((mask & (1u << i)) == 0) continue;
                        char L = (char)('A' + i);
                        string root = L + ":\\";
                        uint dt = GetDriveTypeW(root);
                        types[L] = dt; // 先记下全部类型，再筛可查询字母列表
                        // DRIVE_REMOTE and DRIVE_CDROM letters are still recorded in types but are
                        // never queried.
                        if (dt != DRIVE_REMOTE && dt != DRIVE_CDROM) letters.Add(L); // 排除光驱/网络盘
                    }
                }
                catch { }
                return letters;
            }

            // 物理磁盘总容量（GB）：IOCTL_DISK_GET_DRIVE_GEOMETRY_EX。可能较慢(SD/U盘/坏盘)，
            // 故线程超时(ms)内拿到才返回，否则 -1。
            internal static double SizeGBOfDisk(int diskNo, int msTimeout)
            {
                // res is captured by the worker lambda and read only after Join succeeds; on
                // timeout, -1 is returned at once while the background thread may still finish
                // later, and its result is then ignored.
                double res = -1;
                try
                {
                    var th = new System.Threading.Thread(() => {
                        try
                        {
                            // A negative disk number leaves res at -1, the same result as a
                            // failure.
                            if (diskNo < 0) return;
                            using (var h = CreateFileW(@"\\.\PhysicalDrive" + diskNo, 0, FILE_SHARE_READ | FILE_SHARE_WRITE,
                                IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
                            {
                                if (h == null || h.IsInvalid) return;
                                // The IOCTL output is a 24-byte geometry block followed by the
                                // 8-byte disk size, so 64 bytes is enough and at least 32 returned
                                // bytes are needed to read the size.
                                const int sz = 64;
                                IntPtr p = Marshal.AllocHGlobal(sz);
                                try
                                {
                                    int r;
                                    if (!DeviceIoControl(h, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, IntPtr.Zero, 0, p, sz, out r, IntPtr.Zero) || r < 32)
                                        return;
                                    long len = Marshal.ReadInt64(p, 24);   // GEOMETRY_EX.DiskSize
                                    // Bytes are converted to GiB: 32,010,928,128 bytes gives
                                    // 29.8125.
                                    if (len > 0) res = len / 1073741824.0;
                                }
                                finally { Marshal.FreeHGlobal(p); }
                            }
                        }
                        catch { }
                    });
                    th.IsBackground = true;
                    th.Start();
                    if (!th.Join(msTimeout)) return -1;
                }
                catch { }
                return res;
            }

            // 卷总容量（GB）：GetDiskFreeSpaceEx 的总字节数。
            // 线程超时(ms)内拿到才返回，否则 -1，由调用方回退。
            internal static double SizeGBOfVolume(char letter, int msTimeout)
            {
                double res = -1;
                try
                {
                    var th = new System.Threading.Thread(() => {
                        try
                        {
                            ulong avail, total, free;
                            // Uses the volume's total bytes, not its free space, and only when
                            // that total is positive; a failed call leaves -1.
                            if (GetDiskFreeSpaceExW(letter + ":\\", out avail, out total, out free) && total > 0)
                                res = total / 1073741824.0;
                        }
                        catch { }
                    });
                    th.IsBackground = true;
                    th.Start();
                    if (!th.Join(msTimeout)) return -1;
                }
                catch { }
                return res;
            }

            [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
            private static extern bool GetDiskFreeSpaceExW(string dir, out ulong freeAvail, out ulong total, out ulong totalFree);

            // 卷标：GetVolumeInformation 的 label，失败返回 ""。
            [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
            private static extern bool GetVolumeInformationW(string root,
                System.Text.StringBuilder label, int labelSize,
                out uint serial, out uint maxLen, out uint flags,
                System.Text.StringBuilder fsName, int fsSize);

            internal static string VolumeLabelFast(char letter)
            {
                try
                {
                    // Both buffers pass their own capacity as the size; only the label is
                    // returned, and "" covers both failure and an unlabeled volume.
                    var sb = new System.Text.StringBuilder(261);
                    var fs = new System.Text.StringBuilder(261);
                    uint serial, maxLen, flags;
                    if (!GetVolumeInformationW(letter + ":\\", sb, sb.Capacity, out serial, out maxLen, out flags, fs, fs.Capacity))
                        return "";
                    return sb.ToString();
                }
                catch { }
                return "";
            }

            // 带超时的 ModelOfVolume：在子线程查，超 msTimeout 未拿到就返回 ""（调用方按"未知型号"显示即可）。
            internal static string ModelOfVolumeTimed(char letter, int msTimeout)
            {
                // null means the worker has not finished; a worker exception also gives "", so
                // callers can't tell a timeout, an error and a missing model apart.
                string res = null;
                try
                {
                    var th = new System.Threading.Thread(() => {
                        try { res = ModelOfVolume(letter); } catch { res = ""; }
                    });
                    th.IsBackground = true;
                    th.Start();
                    // After a timeout the worker keeps running, and a value it writes later is
                    // discarded.
                    if (!th.Join(msTimeout)) return "";
                    return res ?? "";
                }
                catch { return ""; }
            }

            // 全部可查询卷 -> 磁盘号
            internal static Dictionary<char, int> AllLetters()
            {
                // Letters whose Query returns -1 are left out, so the keys are only the letters
                // that resolved to a disk number.
                var res = new Dictionary<char, int>();
                try
                {
                    Dictionary<char, uint> types;
                    var letters = LettersByDriveType(out types);
                    foreach (char L in letters)
                    {
                        try
                        {
                            int d = Query(L);
                            if (d >= 0) res[L] = d;
                        }
                        catch { }
                    }
                }
                catch { }
                return res;
            }

            /// <summary>
            /// Opens the volume as \\.\X: without a trailing backslash, which opens the volume
            /// device rather than its root folder. The returned DeviceNumber is the n used in
            /// \\.\PhysicalDrive{n} by PhysDiskInfo and SizeGBOfDisk.
            /// </summary>
            public static int Query(char letter)
            {
                try
                {
                    using (var fs = CreateFileW(@"\\.\" + char.ToUpperInvariant(letter) + ":",
                                0, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
                    {
                        if (fs == null || fs.IsInvalid) return -1;
                        int sz = Marshal.SizeOf(typeof(STORAGE_DEVICE_NUMBER));
                        IntPtr p = Marshal.AllocHGlobal(sz);
                        try
                        {
                            int ret;
                            if (!DeviceIoControl(fs, IOCTL_STORAGE_GET_DEVICE_NUMBER,
                                    IntPtr.Zero, 0, p, sz, out ret, IntPtr.Zero))
                                return -1;
                            var n = (STORAGE_DEVICE_NUMBER)Marshal.PtrToStructure(p, typeof(STORAGE_DEVICE_NUMBER));
                            return n.DeviceNumber;
                        }
                        finally { Marshal.FreeHGlobal(p); }
                    }
                }
                catch { return -1; }
            }

            // 物理盘\\.\PhysicalDrive{n} 取属性与容量（IOCTL_STORAGE_QUERY_PROPERTY, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX）
            // 用于 USB 判定(BusType==USB)，避免 WMI 依赖
            public static bool PhysDiskInfo(int diskNo, out int bus, out string model, out bool rmb, out long bytes)
            {
                // The out values are set first, so every false return leaves them at -1, "", false
                // and 0.
                bus = -1; model = ""; rmb = false; bytes = 0;
                try
                {
                    using (var h = CreateFileW(@"\\.\PhysicalDrive" + diskNo, 0,
                        FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
                    {
                        if (h == null || h.IsInvalid) return false;
                        const int bsz = 1024;
                        // This 12-byte buffer holds the property query: PropertyId, QueryType and
                        // a zeroed 4-byte AdditionalParameters.
                        IntPtr p = Marshal.AllocHGlobal(12);
                        IntPtr b = Marshal.AllocHGlobal(bsz);
                        try
                        {
                            int r;
                            Marshal.WriteInt32(p, 0, StorageDeviceProperty);
                            Marshal.WriteInt32(p, 4, PropertyStandardQuery);
                            Marshal.WriteInt32(p, 8, 0);
                            if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, p, 12, b, bsz, out r, IntPtr.Zero))
                                return false;
                            // The descriptor offsets read here are RemovableMedia at 10,
                            // VendorIdOffset at 12, ProductIdOffset at 16 and BusType at 28.
                            rmb = Marshal.ReadByte(b, 10) != 0; // RemovableMedia
                            int vo = Marshal.ReadInt32(b, 12), po = Marshal.ReadInt32(b, 16);
                            // The vendor and product strings found at those offsets are joined
                            // with a space and trimmed.
                            model = (StrAt(b, vo) + " " + StrAt(b, po)).Trim();
                            try { bus = Marshal.ReadInt32(b, 28); } catch { bus = -1; }
                            IntPtr q = Marshal.AllocHGlobal(64);
                            try
                            {
                                // If the geometry call fails, bytes stays 0 and the method still
                                // returns true; true means only that the descriptor was read.
                                if (DeviceIoControl(h, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, IntPtr.Zero, 0, q, 64, out r, IntPtr.Zero) && r >= 32)
                                    bytes = Marshal.ReadInt64(q, 24);
                            }
                            finally { Marshal.FreeHGlobal(q); }
                            return true;
                        }
                        finally { Marshal.FreeHGlobal(p); Marshal.FreeHGlobal(b); }
                    }
                }
                catch { return false; }
            }

            // 卷句柄 -> 路径串（GetFinalPathNameByHandle，不做设备通讯）
            public static string DevicePathOf(char letter)
            {
                try
                {
                    using (var h = CreateFileW(@"\\.\" + char.ToUpperInvariant(letter) + ":",
                        0, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
                    {
                        if (h == null || h.IsInvalid) return "";
                        var sb = new StringBuilder(600);
                        // A return value at or above the capacity is the buffer size the call
                        // needed, not a path length, so both that and 0 give "".
                        int r = GetFinalPathNameByHandleW(h, sb, sb.Capacity, 0);
                        if (r <= 0 || r >= sb.Capacity) return "";
                        return sb.ToString();
                    }
                }
                catch { return ""; }
            }

            // ---- USB 设备实例路径 -> 品牌/型号 ----
            // 例如：\\?\USBSTOR#Disk&Ven_Xxx&Prod_Yyy#...#{53f56307-...}
            // VEN=制造商，PROD=产品；返回小写的 "厂商 产品"，不符合时返回 ""
            public static string ModelFromDevicePath(string path)
            {
                try
                {
                    if (string.IsNullOrEmpty(path)) return "";
                    string low = path.ToLowerInvariant();
                    if (low.IndexOf("usbstor") < 0) return "";
                    int vi = low.IndexOf("ven_");
                    int pi = low.IndexOf("prod_");
                    // Uses the first "ven_" and "prod_" anywhere in the string; an empty vendor is
                    // allowed because Trim drops the extra space, but an empty product returns "".
                    if (vi < 0 || pi < 0) return "";
                    string ven = Field(low, vi + 4);
                    string prod = Field(low, pi + 5);
                    if (prod.Length == 0) return "";
                    return (ven + " " + prod).Trim();
                }
                catch { return ""; }
            }
            /// <summary>
            /// Takes characters from start up to the first '#' or '&amp;', or the end of the
            /// string.
            /// </summary>
            static string Field(string s, int start)
            {
                int i = start;
                while (i < s.Length && s[i] != '#' && s[i] != '&') i++;
                // The device path writes a name's spaces as '_'.
                return s.Substring(start, i - start).Replace('_', ' ');
            }

            // 返回 letter 上可取的型号原始串 + 厂商；缺省返回 "" 由调用方处理
            public static string ModelOfVolume(char letter)
            {
                // Delegates to the two-argument overload.
                int bus;
                // The bus type produced by the overload is discarded here.
                return ModelOfVolume(letter, out bus);
            }

        }
    }
}
