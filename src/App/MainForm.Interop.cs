/*
 * Looks up the model of a USB disk behind a drive letter and declares Win32 and COM layouts for
 * native calls. ModelOfVolume turns the letter into a physical disk number with Query, opens that
 * disk with zero access rights, and sends a storage property query. It then reads the vendor and
 * product strings from the returned descriptor. It reports them only when the bus type is USB and
 * a product name exists. Every failure path returns an empty string rather than throwing.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;
using System.IO.Compression;
using ValriNo.Core;

namespace ValriNo.App
{
    public partial class MainForm : Form
    {
        internal static partial class KmVolumeDiskNumber
        {
            /// <summary>
            /// Three sequential 32-bit fields, so their order must match the native structure for
            /// marshalling to line up.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct STORAGE_DEVICE_NUMBER
            {
                public int DeviceType;
                public int DeviceNumber;
                public int PartitionNumber;
            }

            /// <summary>
            /// An empty result means the volume was not recognized: non-USB, no product name, or
            /// any error. For example, an empty vendor with product "X" gives " X", which trims to
            /// "X".
            /// </summary>
            public static string ModelOfVolume(char letter, out int bus)
            {
                bus = -1;
                try
                {
                    int disk = Query(letter);
                    if (disk < 0) return "";
                    int BUF = 1024;
                    // 12 bytes hold the property query: PropertyId at 0, QueryType at 4 and
                    // AdditionalParameters at 8. The finally frees both buffers even on the early
                    // returns.
                    IntPtr inBuf = Marshal.AllocHGlobal(12);
                    IntPtr outBuf = Marshal.AllocHGlobal(BUF);
                    try
                    {
                        Marshal.WriteInt32(inBuf, 0, StorageDeviceProperty);
                        Marshal.WriteInt32(inBuf, 4, PropertyStandardQuery);
                        Marshal.WriteInt32(inBuf, 8, 0);   // AdditionalParameters
                        // Zero desired access is enough for a property query and avoids needing
                        // read rights on the physical disk.
                        using (var h = CreateFileW(@"\\.\PhysicalDrive" + disk, 0,
                            FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero))
                        {
                            if (h == null || h.IsInvalid) return "";
                            int ret;
                            if (!DeviceIoControl(h, IOCTL_STORAGE_QUERY_PROPERTY, inBuf, 12, outBuf, BUF, out ret, IntPtr.Zero)) return "";

                            // STORAGE_DEVICE_DESCRIPTOR: Vendor@0x0C, Product@0x10, BusType@0x1C
                            int venOff = Marshal.ReadInt32(outBuf, 12);
                            // Descriptor offsets count from the start of outBuf, which is why
                            // StrAt adds them to the buffer address.
                            int prodOff = Marshal.ReadInt32(outBuf, 16);
                            string vendor = StrAt(outBuf, venOff), product = StrAt(outBuf, prodOff);
                            // This read has its own try, so bus stays -1 on failure, and the USB
                            // check below then rejects the disk.
                            try { bus = Marshal.ReadInt32(outBuf, 28); } catch { }
                            if (bus != 7) return "";           // 仅 USB 物理盘(所有型号统一门槛)
                            if (product.Length == 0) return ""; // 无产品名 → 不认
                            return (vendor + " " + product).Trim();
                        }
                    }
                    finally { Marshal.FreeHGlobal(inBuf); Marshal.FreeHGlobal(outBuf); }
                }
                catch { return ""; }
            }

            private static string StrAt(IntPtr buf, int off)
            {
                try
                {
                    // An offset of 0 means the descriptor has no such string; offsets beyond 900
                    // are refused so the pointer stays inside the returned data.
                    if (off <= 0 || off > 900) return "";
                    IntPtr p = new IntPtr(buf.ToInt64() + off);
                    string s = Marshal.PtrToStringAnsi(p) ?? ""; return s.Trim();
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// IUnknown-based COM calls go by vtable slot, so Read must stay the first declared method.
        /// PreserveSig returns the HRESULT instead of throwing.
        /// </summary>
        [ComImport, Guid("0000000C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IsoIStream
        {
            [PreserveSig] int Read([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, uint cb, out uint pcbRead);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Luid
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LuidAndAttributes
        {
            public Luid Luid;
            public uint Attributes;
        }

        /// <summary>
        /// Has room for a single privilege entry, so any native call must be given a count of at
        /// most one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TokenPrivileges
        {
            public uint PrivilegeCount;
            public LuidAndAttributes Privileges;
        }
    }
}
