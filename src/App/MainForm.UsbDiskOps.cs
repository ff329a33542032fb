/*
 * Builds and runs diskpart scripts that wipe a USB disk and lay out its partitions, and holds
 * small bcdedit helpers. Scripts are lists of command lines that RunDiskpartLines writes to one
 * temp file and runs. RunDiskpartLinesQuiet wraps that run between SuppressAutoRunForDiskOps and
 * RestoreAutoRun, so the AutoPlay setting changes only for its duration. A depth counter lets
 * those two calls nest, with only the outermost pair saving and restoring the registry value.
 * PickFreeLetters supplies the letters that the two-partition scripts assign.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using ValriNo.Core;

namespace ValriNo.App
{
    public partial class
 MainForm
    {
        /// <summary>
        /// Returns ExitCode -3 with the error text when the script cannot be written, and otherwise
        /// diskpart's own result.
        /// </summary>
        private static ProcResult RunDiskpartLines(List<string> lines)
        {
            string path = Path.Combine(Path.GetTempPath(), "km_diskpart.txt");
            // An unwritten script is not run: the file may still hold an earlier run's script.
            try { File.WriteAllLines(path, lines.ToArray(), Encoding.ASCII); }
            catch (Exception ex) { ProcResult fail = new ProcResult(); fail.ExitCode = -3; fail.Append("写入 diskpart 脚本失败: " + ex.Message); return fail; }
            // The script path is quoted because the temp folder can contain spaces.
            return ProcessRunner.Run("diskpart.exe", "/s \"" + path + "\"", null, 0, 936);
        }
        /// <summary>
        /// Wipes the disk and leaves one active NTFS primary partition labelled KMPE that spans it.
        /// With no letter given, a bare assign lets diskpart choose one.
        /// </summary>
        private static List<string> DiskpartScript(int disk, string assignLetter)
        {
            var L = new List<string>();
            L.Add("rescan");
            L.Add("select disk " + disk);
            L.Add("attributes disk clear readonly");
            L.Add("clean");
            L.Add("convert mbr");
            L.Add("create partition primary");
            L.Add("select partition 1");
            L.Add("format fs=ntfs quick label=KMPE");
            L.Add("active");
            if (!string.IsNullOrEmpty(assignLetter)) L.Add("assign letter=" + assignLetter);
            else L.Add("assign");
            L.Add("exit");
            return L;
        }
        /// <summary>
        /// Only wipes the disk, converting it to MBR unless the caller says it already is one.
        /// </summary>
        private static List<string> MakeUsbCleanScript(int disk, bool alreadyMbr)
        {
            var L = new List<string>();
            L.Add("rescan");
            L.Add("select disk " + disk);
            L.Add("attributes disk clear readonly");
            L.Add("clean");
            if (!alreadyMbr) L.Add("convert mbr");
            L.Add("exit");
            return L;
        }
        /// <summary>
        /// Has no clean step, so it expects an empty MBR disk, such as one left by
        /// MakeUsbCleanScript. Partition 1 is an active FAT32 boot partition of bootMB megabytes,
        /// and partition 2 takes the rest as exFAT or NTFS. Letters are assigned only after both
        /// partitions are formatted.
        /// </summary>
        private static List<string> MakeUsbRebuildScript(int disk, int bootMB, char bootLetter,
 char dataLetter, bool exFat)
        {
            return new List<string> {
                "rescan",
                "select disk " + disk,
                "create partition primary size=" + bootMB,
                "format fs=fat32 quick label=KMPE",
                "active",
                "create partition primary",
                "format fs=" + (exFat ? "exfat" : "ntfs") + " quick label=KMData",
                "select partition 1",
                "assign letter=" + bootLetter,
                "select partition 2",
                "assign letter=" + dataLetter,
                "exit"
            };
        }
        /// <summary>
        /// Gives the same layout as MakeUsbRebuildScript, but clears the read-only attribute and
        /// wipes the disk in the same script.
        /// </summary>
        private static List<string> MakeDualDiskpartScript(int disk, int bootMB, char bootLetter,
 char dataLetter, bool exFat, bool alreadyMbr)
        {
            var L = new List<string>();
            L.Add("rescan");
            L.Add("select disk " + disk);
            L.Add("attributes disk clear readonly");
            L.Add("clean");
            if (!alreadyMbr) L.Add("convert mbr");
            L.Add("create partition primary size=" + bootMB);
            L.Add("format fs=fat32 quick label=KMPE");
            L.Add("active");
            L.Add("create partition primary");
            L.Add("format fs=" + (exFat ? "exfat" : "ntfs") + " quick label=KMData");
            L.Add("select partition 1");
            L.Add("assign letter=" + bootLetter);
            L.Add("select partition 2");
            L.Add("assign letter=" + dataLetter);
            L.Add("exit");
            return L;
        }
        /// <summary>
        /// Scans K through Z and returns exactly `need` free letters, or an empty string if fewer
        /// are free; a letter that throws on lookup, or belongs to a drive that is not ready,
        /// counts as used.
        /// </summary>
        private static string PickFreeLetters(int need)
        {
            var sb = new StringBuilder();
            string taken = string.Concat(Environment.GetLogicalDrives()).ToUpperInvariant();
            // With K and L taken and need = 2, the loop stops after M and N and returns "MN"; the
            // letters come without colons.
            for (char L = 'K'; L <= 'Z' && sb.Length < need; L++)
            {
                bool used = false;
                // A letter counts as used if its root exists or it appears in the logical drive
                // list as "X:".
                try { used = Directory.Exists(L + ":\\") || taken.IndexOf(L + ":") >= 0; }
                catch { used = true; }
                if (!used) sb.Append(L);
            }
            return sb.Length >= need ? sb.ToString() : "";
        }

        /// <summary>
        /// SetErrorMode runs on every call, but only the outermost call saves the current AutoPlay
        /// value and overwrites it.
        /// </summary>
        private void SuppressAutoRunForDiskOps(string why)
        {
            try { SetErrorMode(0x8001); } catch { }
            try
            {
                if (_autoRunSuppressDepth > 4) { _autoRunSuppressDepth++; return; }
                // Both the old value and whether it existed at all are remembered, so
                // RestoreAutoRun can write it back or delete it.
                if (_autoRunSuppressDepth == 0)
                {
                    using (var k = Registry.CurrentUser.OpenSubKey(AutoRunKeyPath, false))
                    {
                        if (k != null)
                        {
                            object v = k.GetValue(AutoRunValueName);
                            if (v != null)
                            {
                                try { _autoRunOldValue = Convert.ToInt32(v); _autoRunHadValue = true; }
                                catch { _autoRunHadValue = false; _autoRunOldValue = 0; }
                            }
                            else { _autoRunHadValue = false; _autoRunOldValue = 0; }
                        }
                    }
                    // The diag message below records this value as turning AutoPlay off while
                    // partitions are rebuilt.
                    using (var k = Registry.CurrentUser.CreateSubKey(AutoRunKeyPath))
                    {
                        if (k != null)
                            k.SetValue(AutoRunValueName, 0xFF, RegistryValueKind.DWord);
                    }
                    BroadcastSettingChange();
                    AppendDiag("清空/重建分区(" + why + "): 已临时关闭 AutoPlay(NoDriveTypeAutoRun=FF)");
                }
                _autoRunSuppressDepth++;
            }
            catch (Exception e)
            {
                // The failure is only logged, and the disk operation goes on.
                AppendDiag("!! 临时关闭 AutoPlay 失败(不阻断, 由 SetErrorMode 兜底): " + e.Message);
            }
        }
        /// <summary>
        /// Undoes one SuppressAutoRunForDiskOps call. Only when the depth reaches zero is the saved
        /// value written back, or deleted if none existed. A depth that drops below zero is reset
        /// to zero and still restores.
        /// </summary>
        private void RestoreAutoRun()
        {
            try
            {
                _autoRunSuppressDepth--;
                if (_autoRunSuppressDepth > 0) return;
                _autoRunSuppressDepth = 0;
                using (var k = Registry.CurrentUser.OpenSubKey(AutoRunKeyPath, true))
                {
                    if (k == null) return;
                    if (_autoRunHadValue)
                        k.SetValue(AutoRunValueName, _autoRunOldValue, RegistryValueKind.DWord);
                    else
                        k.DeleteValue(AutoRunValueName, false);
                }
                BroadcastSettingChange();
                AppendDiag("清空/重建分区结束: AutoPlay 设置已还原");
            }
            catch (Exception e)
            {
                AppendDiag("!! 还原 AutoPlay 设置失败: " + e.Message);
            }
        }
        /// <summary>
        /// Broadcasts WM_SETTINGCHANGE naming the AutoRun key so running windows reread it. The
        /// 1000 ms timeout bounds how long a slow window can hold the call, and errors are ignored.
        /// </summary>
        private static void BroadcastSettingChange()
        {
            try
            {
                IntPtr res;
                SendMessageTimeout(HWND_BROADCAST, WM_SETTINGCHANGE,
                    IntPtr.Zero, AutoRunKeyPath, 0x0002, 1000, out res);
            }
            catch { }
        }
        /// <summary>
        /// The finally block restores AutoPlay even when the diskpart run throws.
        /// </summary>
        private ProcResult RunDiskpartLinesQuiet(List<string> lines, string why)
        {
            SuppressAutoRunForDiskOps(why);
            try { return RunDiskpartLines(lines); }
            finally { RestoreAutoRun(); }
        }
        /// <summary>
        /// Returns the first brace-enclosed text with its braces, so "entry {ab-12} created" gives
        /// "{ab-12}". A missing opening or closing brace gives "".
        /// </summary>
        private static string ParseBcdGuid(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            int i = text.IndexOf('{');
            if (i < 0) return "";
            int j = text.IndexOf('}', i + 1);
            if (j <= i) return "";
            return text.Substring(i, j - i + 1);
        }
        /// <summary>
        /// Runs one bcdedit command and, on a non-zero exit code, appends the arguments and output
        /// to errs. Successful steps add nothing, so an empty errs after a series of steps means
        /// all of them succeeded.
        /// </summary>
        private static void BcdStep(string args, StringBuilder errs)
        {
            ProcResult pr = ProcessRunner.Run("bcdedit.exe", args, null, 0, 936);
            if (pr.ExitCode != 0)
            {
                string tx = pr.OutputText == null ? "" : pr.OutputText.Trim();
                if (tx.Length > 0) errs.Append(args).AppendLine(" 失败: " + tx);
                else errs.Append(args).AppendLine(" 失败");
            }
        }
    }
}
