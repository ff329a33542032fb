/*
 * Reports whether any volume still holds BitLocker encryption, trying WMI first and parsing
 * manage-bde -status output when the WMI query throws. Either path fills one BlReport: Source
 * names the path that produced the answer, Summary joins one entry per volume with two spaces, and
 * NeedDecrypt turns true as soon as any volume is not fully decrypted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;
using ValriNo.Core;

namespace ValriNo.App
{
    /// <summary>
    /// BitLocker 检测: 先查 WMI Win32_EncryptableVolume, WMI 不可用时解析 manage-bde -status。
    /// </summary>
    internal static class BitLockerHelper
    {
        internal class BlReport
        {
            public string Source = "";      // "WMI" / "manage-bde" / "无"
            public string Summary = "";     // 如 "C: 解密中 35%"
            public bool NeedDecrypt;        // 有卷未完全解密(已加密/加密中/解密中/暂停)
        }

        // Win32_EncryptableVolume.GetConversionStatus 的 ConversionStatus 0..5
        static readonly string[] StateNames = { "未加密", "已加密", "加密中", "解密中", "加密已暂停", "解密已暂停" };

        internal static BlReport Query()
        {
            BlReport r = new BlReport();
            List<string> parts = new List<string>();
            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption");
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_EncryptableVolume")))
                {
                    foreach (ManagementObject v in s.Get())
                    {
                        ManagementBaseObject o = v.InvokeMethod("GetConversionStatus", null, null);
                        uint st = Convert.ToUInt32(o["ConversionStatus"]);
                        uint pct = Convert.ToUInt32(o["EncryptionPercentage"]);
                        // A volume reporting status 0 at 0% is fully decrypted and left out; any
                        // other pair, even status 0 with a nonzero percentage, counts as needing
                        // decryption.
                        if (st == 0 && pct == 0) continue;
                        r.NeedDecrypt = true;
                        // Example: status 3 at 35% on C: gives "C: 解密中 35%"; a status past the
                        // name table shows as 状态 plus its number.
                        parts.Add((v["DriveLetter"] ?? v["DeviceID"]) + " " + (st < StateNames.Length ? StateNames[st] : "状态" + st) + " " + pct + "%");
                    }
                }
                r.Source = "WMI";
            }
            catch (Exception ex)
            {
                // Entries gathered before WMI failed are discarded, so the fallback report never
                // mixes both sources.
                parts.Clear();
                r.NeedDecrypt = false;
                ProcResult p = ProcessRunner.Run("manage-bde.exe", "-status", null, 0, 936);
                // If manage-bde also fails, the summary reports the WMI error message.
                if (p.ExitCode != 0)
                {
                    r.Source = "无";
                    r.Summary = "无法检测: " + ex.Message;
                    return r;
                }
                r.Source = "manage-bde";
                // 中英文输出都按结构取: 卷头 "Volume X:" / "卷 X:", 每卷只有加密百分比一行带 %
                string vol = "";
                foreach (string line in p.OutputText.Split('\r', '\n'))
                {
                    Match m = Regex.Match(line, @"^\s*(?:Volume|卷)\s+([A-Za-z]:)");
                    if (m.Success) { vol = m.Groups[1].Value.ToUpperInvariant(); continue; }
                    m = Regex.Match(line, @"([\d]+(?:[.,]\d+)?)\s*%");
                    double d;
                    // A percent line counts only after a volume header; a comma decimal such as
                    // 35,5 is read as 35.5.
                    if (!m.Success || vol.Length == 0 || !double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) continue;
                    if (d > 0) { r.NeedDecrypt = true; parts.Add(vol + " 加密比例 " + d + "%"); }
                    // Clearing the volume means only the first percent line after each header is
                    // used.
                    vol = "";
                }
            }
            r.Summary = parts.Count > 0 ? string.Join("  ", parts.ToArray()) : "未发现加密的磁盘";
            return r;
        }
    }
}
