/*
 * Adds boot entries that start a PE wim from a ramdisk, and removes them again, through BcdWmi,
 * bcdedit and dism. Prepare checks the paths and lets BcdCli.RemoveOldEntries clear earlier PE
 * entries. It then readies {ramdiskoptions} and builds a device-options object, a main OSLoader
 * and an optional backup through CreateEntry. The created GUIDs go to a per-user text file via
 * BcdCli.SaveState, and BcdCli later reads that file to tell whether PE is installed and what to
 * delete. The remaining helpers discard leftover wim mounts and change file attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValriNo.Core
{
    /// <summary>
    /// 本机 PE 启动项: 经 BcdWmi 在系统 BCD 中建两个 ramdisk 方式启动 PE wim 的 OSLoader,
    /// 主项用自建的设备选项对象(SDI 取系统自带 boot.sdi), 备用项用标准 {ramdiskoptions}。
    /// </summary>
    public static class PeBoot
    {
        public const string PeTitle = "快马PE急救系统";
        public const string PeTitleAlt = "快马PE急救系统 （备用）";

        /// <summary>
        /// 删掉旧 PE 项后建主项与备用项并加入开机菜单末尾, 默认启动项不变; 记录 GUID 供卸载。
        /// 返回主项 GUID 与其设备选项对象 GUID, 失败抛异常。
        /// </summary>
        public static PeBootResult Prepare(string wimPath, Action<string> log)
        {
            // Later steps cut wimPath with Substring(0, 2) and Substring(2), so it must start with
            // a drive letter and colon: "D:\km\pe.wim" gives the drive "D:" and the in-partition
            // path "\km\pe.wim".
            if (string.IsNullOrEmpty(wimPath) || !File.Exists(wimPath)) throw new Exception("PE 文件不存在: " + wimPath);
            string sysDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            string wimDev = BcdWmi.NtPathForDrive(wimPath.Substring(0, 2));
            string sysDev = BcdWmi.NtPathForDrive(sysDrive);
            // An empty device path from either lookup stops Prepare before the boot store is
            // changed.
            if (wimDev.Length == 0 || sysDev.Length == 0)
                throw new Exception("无法取得分区设备路径(" + wimPath.Substring(0, 2) + " / " + sysDrive + ")");
            // This path goes into the device options without its drive letter, paired with the
            // system partition, so the Windows folder is taken to be on SystemDrive.
            string sdi = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Boot\DVD\PCAT\boot.sdi");
            if (!File.Exists(sdi)) throw new Exception("找不到系统 boot.sdi: " + sdi);
            string loader = IsUefi() ? @"\windows\system32\boot\winload.efi" : @"\windows\system32\winload.exe";

            // Removal comes first so a repeated Prepare replaces its entries instead of adding a
            // second set; it also reads the old record before SaveState overwrites it.
            BcdCli.RemoveOldEntries();
            // 在建 PE 项之前补齐 {ramdiskoptions}: 它的 SDI 设备取第一个 OSLoader 的设备(系统分区)
            bool altOk = true;
            try
            {
                string sysSdi = sysDrive + @"\boot\boot.sdi";
                // boot.sdi is copied to <SystemDrive>\boot only when absent; any exception in this
                // block only cancels the backup entry, and the main entry is still built.
                if (!File.Exists(sysSdi)) { Directory.CreateDirectory(Path.GetDirectoryName(sysSdi)); File.Copy(sdi, sysSdi); }
                BcdWmi.EnsureRamdiskOptions(log);
            }
            catch (Exception ex) { altOk = false; if (log != null) log("{ramdiskoptions} 准备失败, 不建备用项: " + ex.Message); }

            PeBootResult r = new PeBootResult();
            // The main entry gets its own device-options object, with the system partition as SDI
            // device and the Windows boot.sdi as SDI path, so it does not depend on
            // {ramdiskoptions}.
            r.SdiGuid = BcdWmi.CreateDeviceOptions(PeTitle + " Ramdisk", log);
            BcdWmi.SetPartitionDevice(r.SdiGuid, BcdWmi.ElementRamdiskSdiDevice, sysDev);
            BcdWmi.SetString(r.SdiGuid, BcdWmi.ElementRamdiskSdiPath, sdi.Substring(2));
            r.PeGuid = CreateEntry(PeTitle, wimPath, wimDev, r.SdiGuid, loader, log);
            string alt = "";
            if (altOk)
            {
                try { alt = CreateEntry(PeTitleAlt, wimPath, wimDev, BcdWmi.RamdiskOptionsGuid, loader, log); }
                catch (Exception ex) { if (log != null) log("备用启动项创建失败: " + ex.Message); }
            }
            // The order is main, backup, device options; SaveState skips empty ids, so without a
            // backup the record holds two lines.
            BcdCli.SaveState(r.PeGuid, alt, r.SdiGuid);
            // 倒计时为 0 时开机菜单不出现, 选不到 PE
            if (BcdWmi.GetBootMenuTimeout() == 0) BcdWmi.SetBootMenuTimeout(5, log);
            return r;
        }

        /// <summary>
        /// Points both device and osdevice at the wim as a ramdisk on wimDev using the given
        /// options object, sets loader, system root, winpe and detecthal, then appends the entry to
        /// the display order; BcdWmi exceptions reach the caller.
        /// </summary>
        private static string CreateEntry(string title, string wimPath, string wimDev, string options, string loader, Action<string> log)
        {
            string id = BcdWmi.CreateOSLoader(title, log);
            // device / osdevice = ramdisk=[wim 所在分区]\路径\x.wim,{options}
            BcdWmi.SetFileDevice(id, BcdWmi.ElementDevice, 4, wimPath.Substring(2), options, 2, wimDev);
            BcdWmi.SetFileDevice(id, BcdWmi.ElementOsDevice, 4, wimPath.Substring(2), options, 2, wimDev);
            BcdWmi.SetString(id, BcdWmi.ElementPath, loader);
            BcdWmi.SetString(id, BcdWmi.ElementSystemRoot, @"\windows");
            BcdWmi.SetBoolean(id, BcdWmi.ElementWinpe, true);
            BcdWmi.SetBoolean(id, BcdWmi.ElementDetectHal, true);
            BcdWmi.AddToDisplayOrder(id, log);
            return id;
        }

        // 与 PartitionInfo 相同: bcdedit 能列出 {fwbootmgr} 即 UEFI 启动
        private static bool IsUefi()
        {
            ProcResult r = ProcessRunner.Run("bcdedit.exe", "/enum {fwbootmgr}", null, 0, 936);
            // A failing bcdedit also yields false, so the BIOS loader is chosen whenever the query
            // fails.
            return r.ExitCode == 0 && (r.OutputText ?? "").Trim().Length > 0;
        }

        /// <summary>把 PE 项设为开机默认启动项(重启直接进 PE)。</summary>
        public static void SetPeDefault(string peGuid, Action<string> log)
        {
            BcdWmi.SetDefaultEntry(peGuid, log);
        }

        /// <summary>卸载所有残留的 WIM 挂载(丢弃改动), 再清理损坏的挂载点。</summary>
        public static void CleanupAllMounts(Action<string> log)
        {
            ProcResult r = ProcessRunner.Run("dism.exe", "/English /Get-MountedWimInfo", null, 0, 936);
            // /English keeps the labels fixed; in a line like "Mount Dir : C:\mnt" the first colon
            // is the label's, so dir becomes "C:\mnt".
            foreach (string line in (r.OutputText ?? "").Split('\r', '\n'))
            {
                string t = line.Trim();
                int c = t.IndexOf(':');
                if (!t.StartsWith("Mount Dir", StringComparison.OrdinalIgnoreCase) || c < 0) continue;
                string dir = t.Substring(c + 1).Trim();
                // A failed unmount is only logged, and the loop goes on to the next mount.
                ProcResult u = ProcessRunner.Run("dism.exe", "/Unmount-Wim /MountDir:\"" + dir + "\" /Discard", null, 0, 936);
                if (log != null) log("卸载残留挂载 " + dir + ": " + (u.ExitCode == 0 ? "完成" : "失败(退出码 " + u.ExitCode + ")"));
            }
            ProcResult cl = ProcessRunner.Run("dism.exe", "/Cleanup-Mountpoints", null, 0, 936);
            if (log != null) log("清理挂载点: 退出码 " + cl.ExitCode);
        }

        /// <summary>去掉隐藏/系统/只读属性, 使 File.Write* 能覆盖已存在的文件。</summary>
        public static void PrepareForOverwrite(string path)
        {
            // Errors are swallowed, so a file that stays protected only shows up when the caller's
            // write fails.
            try { if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal); } catch { }
        }

        /// <summary>把文件设为隐藏+系统; what 为日志里的文件用途。</summary>
        public static void HideFile(string path, Action<string> log, string what)
        {
            // The attributes are replaced, not added, so read-only or archive flags are cleared
            // too.
            try { File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System); }
            catch (Exception ex) { if (log != null) log("隐藏" + what + "失败: " + ex.Message); }
        }
    }

    /// <summary>本地 PE 的安装记录与开机菜单维护(bcdedit / BcdWmi)。</summary>
    public static class BcdCli
    {
        // 安装记录: 每行一个 GUID(主项, 备用项, SDI 设备选项对象)
        private static string StatePath()
        {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValriNo"), "pe_boot.txt");
        }

        /// <summary>
        /// Lines are trimmed and blank ones dropped; a read error yields an empty array, which
        /// callers treat as nothing recorded.
        /// </summary>
        private static string[] ReadState()
        {
            List<string> ids = new List<string>();
            try
            {
                if (File.Exists(StatePath()))
                    foreach (string l in File.ReadAllLines(StatePath())) if (l.Trim().Length > 0) ids.Add(l.Trim());
            }
            catch { }
            return ids.ToArray();
        }

        internal static void SaveState(params string[] ids)
        {
            List<string> keep = new List<string>();
            foreach (string id in ids) if (!string.IsNullOrEmpty(id)) keep.Add(id);
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath()));
            File.WriteAllLines(StatePath(), keep.ToArray());
        }

        public static bool HasPeGuids()
        {
            return ReadState().Length > 0;
        }

        public static void ClearState()
        {
            if (File.Exists(StatePath())) File.Delete(StatePath());
        }

        /// <summary>开机菜单(bcdedit /enum, 按 displayorder 列出)里是否还有记录下的 PE 项。</summary>
        public static bool HasPeBootEntry()
        {
            string[] ids = ReadState();
            if (ids.Length == 0) return false;
            // /v 显示完整 GUID, 否则默认项会显示成 {default}
            ProcResult r = ProcessRunner.Run("bcdedit.exe", "/enum /v", null, 0, 936);
            string o = r.OutputText ?? "";
            if (r.ExitCode != 0) throw new Exception("bcdedit /enum 失败: " + o.Trim());
            // This is a plain case-insensitive substring search of the whole output, so any
            // recorded GUID counts, the device-options one included.
            foreach (string id in ids) if (o.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>从开机菜单移除并删除记录的 PE 对象, 以及按描述找到的 PE 项(记录丢失时)。</summary>
        public static void RemoveOldEntries()
        {
            // Recorded ids go first; the description search then catches entries whose record was
            // lost or never written.
            foreach (string id in ReadState()) RemoveEntry(id);
            foreach (string t in new string[] { PeBoot.PeTitle, PeBoot.PeTitleAlt })
            {
                // 删不掉的项会被再次找到, 此时停止
                string id, last = "";
                // If RemoveEntry leaves an entry in place, the next search returns the same id,
                // which equals last, and the loop ends instead of spinning.
                while ((id = BcdWmi.FindOSLoaderByDescription(t)).Length > 0 && id != last) { RemoveEntry(id); last = id; }
            }
        }

        private static void RemoveEntry(string id)
        {
            BcdWmi.RemoveFromDisplayOrder(id, null);
            BcdWmi.DeleteObject(id);
        }

        /// <summary>bcdedit /default; 名称如 "current" 写成 {current}。</summary>
        public static void SetDefaultEntry(string id)
        {
            string arg = id.StartsWith("{", StringComparison.Ordinal) ? id : "{" + id + "}";
            ProcResult r = ProcessRunner.Run("bcdedit.exe", "/default " + arg, null, 0, 936);
            if (r.ExitCode != 0) throw new Exception("bcdedit /default " + arg + " 失败: " + (r.OutputText ?? "").Trim());
        }
    }
}
