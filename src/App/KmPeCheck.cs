/*
 * Nested in MainForm, supplies two steps for building a USB drive: a download callback that
 * fetches one PE image into a directory, and a scan that re-verifies PE files already staged or
 * present in the drive's data folder. Both map a file name to a PE config key with PeKeyOf, then
 * read that entry's card label, MD5 and size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ValriNo.Core;

namespace ValriNo.App
{
    public partial class MainForm
    {
        // U 盘制作时 PE 文件的同步与效验; 要用 MainForm 的配置与效验方法, 所以嵌在 MainForm 里
        internal static class KmPeCheck
        {
            // 按文件名找配置里的 PE 项; 找不到时 7PE 名归 km7pe, 其余归 km10pe
            private static string PeKeyOf(KmConfig cfg, string fileName)
            {
                if (cfg != null)
                    foreach (KeyValuePair<string, PeEntry> kv in cfg.PeEntries)
                        if (kv.Value != null && string.Equals(kv.Value.Filename, fileName, StringComparison.OrdinalIgnoreCase)) return kv.Key;
                // Example: with no matching entry, "KM7PE.wim" maps to km7pe and any other name to
                // km10pe.
                return fileName.IndexOf("7PE", StringComparison.OrdinalIgnoreCase) >= 0 ? "km7pe" : "km10pe";
            }

            /// <summary>
            /// 返回 ensure(文件名, 附加参数, 目录): 交给下载引擎把该 PE 下载/效验到目录(为空用暂存目录),
            /// 引擎效验通过就复用已有文件; 最终以给定文件名落在目录里返回 true。附加参数调用方都传 null。
            /// </summary>
            internal static Func<string, Dictionary<string, string>, string, bool> MakeEnsureFunc(MainForm form,
                Action<string, string, int, long, string> progress, InstallEngine eng, Action<string> log)
            {
                return delegate(string fileName, Dictionary<string, string> extra, string dir)
                {
                    // With no directory given, a fresh staging directory from the engine is used.
                    if (string.IsNullOrEmpty(dir)) dir = eng.CreateStaging(null);
                    string key = PeKeyOf(form._config, fileName);
                    StagingSpec sp = new StagingSpec();
                    sp.Key = key; sp.Card = UsbResLabel(key, null); sp.ConfigKey = key; sp.FileName = fileName;
                    // One fetcher handles a single spec; Start then Wait blocks this caller until
                    // the download and check finish, and Get reads the result by the same key.
                    StagingFetcher f = new StagingFetcher(form._config, dir, log, progress);
                    f.Add(sp);
                    f.Start();
                    f.Wait();
                    StagedResult sr = f.Get(key);
                    if (sr == null || !sr.Ok)
                    {
                        log("PE 同步: " + sp.Card + " 未取得" + (sr != null && sr.Note.Length > 0 ? "(" + sr.Note + ")" : ""));
                        return false;
                    }
                    // 配置里的文件名优先, 落盘名可能不同: 复制成调用方要的名字
                    string target = Path.Combine(dir, fileName);
                    // Full paths are compared so a file already at the target is not copied onto
                    // itself; otherwise an existing target is overwritten.
                    if (!string.Equals(Path.GetFullPath(sr.LocalPath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                        File.Copy(sr.LocalPath, target, true);
                    return true;
                };
            }

            /// <summary>
            /// 写入 U 盘数据区前检查暂存目录与数据区标准目录里已有的 PE: 逐个按平台 MD5/大小效验,
            /// 结果写日志并显示在等待窗。
            /// </summary>
            internal static InstallEngine.LmtPeScan Run(MainForm form, string root, string stageDir, KmConfig config,
                InstallEngine eng, Action<string> setMain, Action<string> log)
            {
                List<string> files = new List<string>();
                // Both fixed staging names are queued even if absent; missing files are skipped in
                // the loop.
                if (!string.IsNullOrEmpty(stageDir)) { files.Add(InstallEngine.LmtPeStg(stageDir)); files.Add(InstallEngine.LmtPeAbStg(stageDir)); }
                string canon = string.IsNullOrEmpty(root) ? "" : Path.Combine(root, InstallEngine.CanonicalDataSubdir);
                // Every .wim in the data folder is checked, not just known names.
                if (canon.Length > 0 && Directory.Exists(canon)) files.AddRange(Directory.GetFiles(canon, "*.wim"));
                foreach (string p in files)
                {
                    if (!File.Exists(p)) continue;
                    string key = PeKeyOf(config, Path.GetFileName(p));
                    // Without a config entry, the check gets an empty MD5 and no size.
                    PeEntry ent = config != null && config.PeEntries.ContainsKey(key) ? config.PeEntries[key] : null;
                    string card = UsbResLabel(key, null), why;
                    setMain("正在效验" + card + "...");
                    bool ok = form.EnsureVerifiedLocal(p, card, ent != null && ent.Links != null ? ent.Links.Md5 : "", ent != null ? ent.Size : null, null, out why);
                    // A failed check is only logged; the loop continues with the next file.
                    log("PE 检查: " + p + " -> " + (ok ? "通过" : "未通过") + ", " + why);
                }
                return new InstallEngine.LmtPeScan();
            }
        }
    }
}
