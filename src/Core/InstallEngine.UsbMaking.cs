/*
 * Prepares USB boot media and ISO images from a staged 10PE wim. All paths hang off the download
 * directory chosen by WorkDirOrOverride. CreateStaging makes lmt_stage under it, SyncPeToStaging
 * fills that folder with the PE and records StagingEfi, and PrepareUsbDrive then copies the staged
 * wim onto the chosen disk's partitions and raises Ready. BuildIso uses the same staging area to
 * unpack the built-in shell and build an ISO. A sidecar .md5ok file remembers a verified file's
 * length and write time, so an unchanged file need not be checked again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValriNo.Core
{
    // U 盘(LMT)制作与 ISO 生成用到的 InstallEngine 成员
    public partial class InstallEngine
    {
        // ------- U 盘制作参数(-mode lmt -config ...) -------
        public string CfgPath = "";
        public string Mode = "";
        public int Disk = -1;
        public Action LogEmpty;
        /// <summary>PrepareUsbDrive 写好 U 盘后触发。</summary>
        public event Action<InstallResult> Ready;
        /// <summary>本地已有的 PE wim(FindLocalIso 的结果)。</summary>
        public string SelectedIsoLocalPath = "";
        public string SelectedIsoFileName { get { return string.IsNullOrEmpty(SelectedIsoLocalPath) ? "" : Path.GetFileName(SelectedIsoLocalPath); } }
        /// <summary>已暂存好 PE 的暂存目录。</summary>
        public string StagingEfi;

        // 10PE 的文件名: 经典名(km10PE64.wim)与 U 盘 sources 里的名(kmPE.wim)
        public const string LmtPeFnDefault = KmUsbMbrBoot.Wim10;
        /// <summary>
        /// Same value as LmtPeFnDefault above; SyncPeToStaging and PrepareUsbDrive look for the
        /// staged PE under this name first.
        /// </summary>
        public const string LmtPeClassicFile = KmUsbMbrBoot.Wim10;
        public const string LmtPeAbFile = KmUsbMbrBoot.WimMain;
        /// <summary>盘根下放 PE 与数据的标准目录(同 系统盘\ValriNo\pe)。</summary>
        public const string CanonicalDataSubdir = "ValriNo\\pe";

        public static string LmtPeStg(string stageDir) { return Path.Combine(stageDir, LmtPeClassicFile); }
        public static string LmtPeAbStg(string stageDir) { return Path.Combine(stageDir, LmtPeAbFile); }

        // 下载目录: 手动设置优先, 否则本轮工作目录
        private string WorkDirOrOverride()
        {
            // A whitespace-only override counts as unset; a null WorkspaceDir gives "", which
            // makes later paths relative to the current directory.
            if (WorkspaceOverride != null && WorkspaceOverride.Trim().Length > 0) return WorkspaceOverride.Trim();
            return WorkspaceDir ?? "";
        }

        /// <summary>下载目录所在盘的根(如 "D:\"); 未设置下载目录为 null。</summary>
        public string WorkspaceRoot { get { string w = WorkDirOrOverride(); return w.Length > 0 ? Path.GetPathRoot(Path.GetFullPath(w)) : null; } }

        /// <summary>10PE(64 位)下载所在目录 = 下载目录。</summary>
        public string PeDownloadDir { get { return WorkDirOrOverride(); } }

        /// <summary>建立(并返回)下载目录下的暂存目录 lmt_stage[\sub]。</summary>
        public string CreateStaging(string sub)
        {
            // For example, download directory D:\km with sub null gives D:\km\lmt_stage, and sub
            // "a" gives D:\km\lmt_stage\a; CreateDirectory also succeeds when the folder already
            // exists.
            string st = Path.Combine(Path.Combine(WorkDirOrOverride(), "lmt_stage"), sub ?? "");
            Directory.CreateDirectory(st);
            return st;
        }

        /// <summary>其它可能放着 PE 的目录: 系统盘\ValriNo\pe, 各固定盘\KMOS。</summary>
        public List<string> CandidateDirs()
        {
            List<string> r = new List<string>();
            r.Add(Path.Combine(Workspace.SystemRoot, CanonicalDataSubdir));
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                // Drives whose properties throw while being read are skipped; the listed folders
                // are not checked for existence.
                try { if (d.DriveType == DriveType.Fixed && d.IsReady) r.Add(Path.Combine(d.RootDirectory.FullName, "KMOS")); } catch { }
            }
            return r;
        }

        /// <summary>下载目录里 PE 的挂载点(km_mount / mount), 只列存在的。</summary>
        public List<string> PeMountDirs()
        {
            List<string> r = new List<string>();
            foreach (string sd in new string[] { "km_mount", "mount" })
            {
                string p = Path.Combine(WorkDirOrOverride(), sd);
                if (Directory.Exists(p)) r.Add(p);
            }
            return r;
        }

        /// <summary>
        /// 把 PE 同步进暂存目录: 本地 PE 先复制过去, 再交给 ensureFn(文件名, null, 暂存目录) 下载/校验。
        /// 返回暂存目录; 暂存 PE 通过后记入 MD5 缓存。
        /// </summary>
        public string SyncPeToStaging(OsEntry selSys, Func<string, Dictionary<string, string>, string, bool> ensureFn)
        {
            string st = CreateStaging(null);
            Say(null, "PE 同步: 暂存目录 " + st + (selSys != null ? ", 所选系统 " + selSys.Title : ""));
            string stg = LmtPeStg(st);
            // The local PE is copied only when nothing is staged yet and it is not already the
            // staged file itself, so an existing staged copy is never overwritten here.
            if (!File.Exists(stg) && !string.IsNullOrEmpty(SelectedIsoLocalPath) && File.Exists(SelectedIsoLocalPath)
                && !string.Equals(Path.GetFullPath(SelectedIsoLocalPath), Path.GetFullPath(stg), StringComparison.OrdinalIgnoreCase))
                File.Copy(SelectedIsoLocalPath, stg, true);
            // Without an ensureFn, success just means the staged file exists; either way the
            // staging directory is returned, even when the PE is missing.
            bool ok = ensureFn == null ? File.Exists(stg) : ensureFn(LmtPeClassicFile, null, st);
            // StagingEfi is set only after a good sync; otherwise PrepareUsbDrive falls back to a
            // fresh lmt_stage path.
            if (ok && File.Exists(stg)) { WriteMd5Cache(stg); StagingEfi = st; }
            return st;
        }

        /// <summary>往暂存目录的 status.txt 追加一行状态。</summary>
        public void WriteStatusTxt(string line)
        {
            File.AppendAllText(Path.Combine(CreateStaging(null), "status.txt"), line + "\r\n");
        }

        /// <summary>
        /// 把暂存的 PE 写到 U 盘(磁盘 disk)已有的分区: FAT32 分区作引导区(sources\kmPE.wim, 同一键制作), 最大的分区作数据区。
        /// </summary>
        public InstallResult PrepareUsbDrive(int disk)
        {
            string efi = "", data = ""; long dataSize = -1;
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                int dn, part; long size;
                if (!d.IsReady || !VolumeDiskInfo.GetVolumeInfo(d.Name[0], out dn, out part, out size) || dn != disk) continue;
                // The first FAT32 volume on the disk becomes the boot side, and the largest volume
                // (the first one wins on ties) becomes the data side. Example: E: FAT32 512 MB and
                // F: NTFS 28 GB give boot E:\ and data F:\.
                if (efi.Length == 0 && string.Equals(d.DriveFormat, "FAT32", StringComparison.OrdinalIgnoreCase)) efi = d.RootDirectory.FullName;
                if (size > dataSize) { data = d.RootDirectory.FullName; dataSize = size; }
            }
            if (data.Length == 0) throw new Exception("U盘(磁盘 " + disk + ")上没有可用分区");
            // With no FAT32 volume, the PE goes onto the data volume.
            if (efi.Length == 0) efi = data;
            string st = StagingEfi ?? CreateStaging(null);
            string pe = File.Exists(LmtPeStg(st)) ? LmtPeStg(st) : LmtPeAbStg(st);
            if (!File.Exists(pe)) throw new Exception("暂存目录里没有 PE 文件: " + st);
            string dst = Path.Combine(Path.Combine(efi, KmUsbMbrBoot.DirSources), LmtPeAbFile);
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            Say(null, "U盘: 写入 PE -> " + dst);
            File.Copy(pe, dst, true);
            InstallResult r = new InstallResult();
            r.FinalPathEfi = efi; r.FinalPath = data; r.PeWimPath = pe;
            // Ready runs synchronously on this thread before the result is returned.
            if (Ready != null) Ready(r);
            return r;
        }

        /// <summary>用内置 LMT 外壳与 10PE 生成可启动 ISO(LmtPrep.BuildIso)。</summary>
        public ProcResult BuildIso(string isoPath)
        {
            ProcResult r = new ProcResult();
            Action<string> log = delegate(string s) { r.Append(s); Say(null, s); };
            string wim = !string.IsNullOrEmpty(PeWimPath) && File.Exists(PeWimPath) ? PeWimPath : SelectedIsoLocalPath;
            string lmt = LmtPrep.ReleaseEmbedded(CreateStaging(null), log);
            // ExitCode is 0 only when the shell was unpacked (a non-empty path) and BuildIso
            // reported success; the wim prefers PeWimPath when that file exists.
            r.ExitCode = lmt.Length > 0 && LmtPrep.BuildIso(lmt, "iso10", wim ?? "", "winpe_x64.wim", isoPath, "KM10PE", log) ? 0 : 1;
            return r;
        }

        // ------- MD5 缓存: 校验通过时记下文件长度与修改时间, 文件未变即视为已校验 -------
        public static bool TryMd5Cache(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                // The stamp is "length|ticks" of the UTC write time, so a 1048576-byte file gives
                // "1048576|" followed by the ticks; any change to size or write time, or any read
                // error, means not cached.
                return fi.Exists && File.Exists(path + ".md5ok")
                    && File.ReadAllText(path + ".md5ok").Trim() == fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            }
            catch { return false; }
        }

        private static void WriteMd5Cache(string path)
        {
            FileInfo fi = new FileInfo(path);
            WriteUtf8BomAtomic(path + ".md5ok", fi.Length + "|" + fi.LastWriteTimeUtc.Ticks);
        }

        /// <summary>UTF-8(带 BOM) 写文本: 先写 .tmp 再替换, 不留半截文件。</summary>
        public static void WriteUtf8BomAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            // The BOM does not disturb TryMd5Cache, since File.ReadAllText detects and drops it
            // before the compare.
            File.WriteAllText(tmp, text ?? "", new UTF8Encoding(true));
            // File.Replace needs an existing target, hence Move when the file is new.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        /// <summary>KmPeCheck.Run 对 U 盘上 PE 的检查结果。</summary>
        public class LmtPeScan
        {
        }
    }
}
