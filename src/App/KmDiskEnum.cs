/*
 * Lists the disk device interfaces that are present through SetupAPI and maps drive letters to
 * model strings, reading each device's friendly name and removal policy along the way. Enumerate
 * walks the device list and builds one DiskDev per device whose properties can be read.
 * ModelsByLetter takes its letters from KmVolumeDiskNumber.AllLetters and asks ModelOfVolume for
 * each one. When that gives nothing, it falls back to the Enumerate results. Every failure is
 * swallowed, so callers get a partial or empty result and never an exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ValriNo.App
{
    public partial class MainForm
    {
        // 可移除/USB 磁盘枚举（SetupDi，不走 WMI）。
        // 按"可移除策略 + 名称含 USB"识别。
        internal static class KmDiskEnum
        {
            /// <summary>
            /// Combined in Enumerate, these two flags return only devices that are currently
            /// present and make SetupDiGetClassDevsW treat the GUID as a device interface class.
            /// </summary>
            private const int DIGCF_PRESENT = 0x2;
            private const int DIGCF_DEVICEINTERFACE = 0x10;
            private const int SPDRP_FRIENDLYNAME = 0x0000000C;
            private const int SPDRP_REMOVAL_POLICY = 0x0000001F; // REG_DWORD：1=NO_REMOVAL 2=ORDERLY 3=SURPRISE
            private const int SPDRP_BUSTYPEGUID = 0x00000013;    // REG_SZ/GUID(16 bytes)
            /// <summary>
            /// Enumerate treats ORDERLY or SURPRISE as removable; NO_REMOVAL, or a policy that
            /// can't be read, leaves Removable false.
            /// </summary>
            private const uint CM_REMOVAL_POLICY_EXPECT_NO_REMOVAL = 1;
            private const uint CM_REMOVAL_POLICY_EXPECT_ORDERLY_REMOVAL = 2;
            private const uint CM_REMOVAL_POLICY_EXPECT_SURPRISE_REMOVAL = 3;

            /// <summary>
            /// Reserved is pointer-sized, so the struct's size differs between 32- and 64-bit
            /// processes; that is why Enumerate computes cbSize with Marshal.SizeOf rather than
            /// using a constant.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct SP_DEVINFO_DATA
            {
                public int cbSize;
                public Guid ClassGuid;
                public int DevInst;
                public IntPtr Reserved;
            }

            [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern IntPtr SetupDiGetClassDevsW(
                ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, int flags);
            [DllImport("setupapi.dll", SetLastError = true)]
            private static extern bool SetupDiEnumDeviceInfo(
                IntPtr h, int index, ref SP_DEVINFO_DATA info);
            [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool SetupDiGetDeviceRegistryPropertyW(
                IntPtr h, ref SP_DEVINFO_DATA info, int prop,
                out int regType, byte[] buf, int bufSize, out int required);
            [DllImport("setupapi.dll", SetLastError = true)]
            private static extern bool SetupDiDestroyDeviceInfoList(IntPtr h);

            /// <summary>
            /// Removable comes from the removal policy, and UsbBus comes only from whether the
            /// friendly name contains "USB".
            /// </summary>
            internal sealed class DiskDev
            {
                public bool Removable;
                public bool UsbBus;
                public int Number = -1;
                public string Name = "";
            }

            internal static List<DiskDev> Enumerate()
            {
                var result = new List<DiskDev>();
                IntPtr h = IntPtr.Zero;
                try
                {
                    Guid guid = new Guid("53F56307-B6BF-11D0-94F2-00A0C91EFB8B");
                    h = SetupDiGetClassDevsW(ref guid, IntPtr.Zero, IntPtr.Zero,
                        DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
                    // SetupDiGetClassDevsW signals failure with INVALID_HANDLE_VALUE (-1), so both
                    // zero and -1 are rejected here and again in the finally block.
                    if (h == IntPtr.Zero || h.ToInt64() == -1) return result;
                    var data = new SP_DEVINFO_DATA();
                    // SetupDiEnumDeviceInfo rejects a struct whose cbSize is unset; the same
                    // struct is reused on every iteration.
                    data.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                    // The loop ends at the first index for which SetupDiEnumDeviceInfo returns
                    // false, whether because no items are left or because of an error.
                    for (int i = 0; SetupDiEnumDeviceInfo(h, i, ref data); i++)
                    {
                        var d = new DiskDev();
                        try
                        {
                            // A friendly name larger than 1024 bytes makes the call fail, which
                            // leaves Name as "" and so also UsbBus false.
                            byte[] buf = new byte[1024];
                            int rt, req;
                            if (SetupDiGetDeviceRegistryPropertyW(h, ref data, SPDRP_FRIENDLYNAME,
                                out rt, buf, buf.Length, out req))
                                d.Name = Encoding.Unicode.GetString(buf, 0, Math.Max(0, req - 2)).Trim();
                            byte[] rb = new byte[8];
                            if (SetupDiGetDeviceRegistryPropertyW(h, ref data, SPDRP_REMOVAL_POLICY,
                                out rt, rb, rb.Length, out req))
                            {
                                // Rebuilds the little-endian DWORD by hand: bytes 03 00 00 00 give
                                // 3 (SURPRISE), so Removable becomes true.
                                uint policy = (uint)(rb[0] | (rb[1] << 8) | (rb[2] << 16) | (rb[3] << 24));
                                d.Removable = (policy == CM_REMOVAL_POLICY_EXPECT_ORDERLY_REMOVAL || policy == CM_REMOVAL_POLICY_EXPECT_SURPRISE_REMOVAL);
                            }
                            d.UsbBus = d.Name.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0;
                            // An exception before this line skips only the current device; the
                            // device is not added and enumeration moves on to the next index.
                            result.Add(d);
                        }
                        catch { }
                    }
                }
                catch { }
                finally { try { if (h != IntPtr.Zero && h.ToInt64() != -1) SetupDiDestroyDeviceInfoList(h); } catch { } }
                return result;
            }

            // 返回 letter → 型号：
            // 1) 优先按卷查得的型号（ModelOfVolume）；
            // 2) 兜底：若可移除/USB 设备恰好 1 个 → 该设备的 Name 作为型号。
            internal static Dictionary<char, string> ModelsByLetter()
            {
                var result = new Dictionary<char, string>();
                try
                {
                    var devs = Enumerate();
                    // With no disk devices enumerated, nothing is mapped, even for letters that
                    // ModelOfVolume could have answered.
                    if (devs.Count == 0) return result;
                    // Only letters that Query resolved to a disk number are considered; the disk
                    // numbers themselves are not used here.
                    var letters = KmVolumeDiskNumber.AllLetters();
                    foreach (var kv in letters)
                    {
                        string rec = KmVolumeDiskNumber.ModelOfVolume(kv.Key);
                        if (!string.IsNullOrEmpty(rec)) { result[kv.Key] = rec; continue; }
                        // 兜底：可移除/USB 设备唯一时，直接给出 Name 型号
                        DiskDev only = null; int count = 0;
                        // The scan stops at a second removable-or-USB device. For example, one USB
                        // stick among disks with NO_REMOVAL and no "USB" in their names gives a
                        // count of 1, so every letter without a ModelOfVolume result gets that
                        // stick's name.
                        foreach (var d in devs)
                        {
                            if (d.Removable || d.UsbBus) { count++; only = d; if (count > 1) break; }
                        }
                        if (count == 1 && only != null && only.Name.Length > 0)
                            result[kv.Key] = only.Name;
                    }
                }
                catch { }
                return result;
            }
        }
    }
}
