/*
 * Prepares the resources for building the UEFI PE environment. ReleaseEmbedded unpacks the zip
 * that is embedded in the exe into workDir\lmt and skips the work when an MD5 tag shows the same
 * content is already there. EnsurePeIso returns an ISO under ud\ILMT. It reuses the ISO when the
 * ISO is large enough and is not older than a base wim that passes the size and MD5 checks.
 * Otherwise it finds a usable base wim (the local candidate, then the staging cache, then a
 * download through StagingFetcher) and calls BuildIso. BuildIso puts that wim into the shell
 * directory, runs oscdimg, and then removes the wim again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ValriNo.Core
{
    /// <summary>
    /// UEFI(PE) 制作环境的资源准备。
    ///
    /// 释放 exe 内嵌的 LMT 资源包(bin/ud/efi)，
    /// 并用当前选择的 PE 底 wim 合成对应的 ISO(ud\ILMT\ 下)。
    /// </summary>
    public static class LmtPrep
    {
        /// <summary>包内嵌的 LMT 资源压缩包(以 EmbeddedResource 形式编译进 exe)。</summary>
        public const string ResName = "LmtRes.zip";

        // PE 底 wim / ISO 的最小合法体积(60MB，低于此视为下载残片)
        private const long MinWimBytes = 60L * 1024L * 1024L;
        /// <summary>
        /// 60 × 1024 × 1024 = 62,914,560 bytes. An ISO below this size is treated as unusable, both
        /// for reuse and after a build.
        /// </summary>
        private const long MinIsoBytes = 60L * 1024L * 1024L;

        // ---------------------------------------------------------------------
        // 释放包内嵌的 LmtRes.zip 到工作目录, 返回释放后的 LMT 根目录(含 bin/ud/efi)
        // 返回空串 = 释放失败
        // ---------------------------------------------------------------------
        public static string ReleaseEmbedded(string workDir, Action<string> log)
        {
            // The wrapper lets callers pass a null log and stops a throwing log callback from
            // breaking the release.
            Action<string> L = s => { if (log != null) { try { log(s); } catch { } } };
            try
            {
                if (string.IsNullOrEmpty(workDir)) { L("!! 释放内置资源: 工作目录为空"); return ""; }
                string outDir = Path.Combine(workDir, "lmt");
                string tagFile = Path.Combine(outDir, ".lmtres");
                // The temporary zip goes into workDir and not into outDir, because outDir is
                // deleted and recreated before extraction.
                string zipTmp = Path.Combine(workDir, "lmt_res.zip");

                // 从 exe 自身 manifest 读取嵌入的 LmtRes.zip
                Assembly asm = Assembly.GetExecutingAssembly();
                Stream s = asm.GetManifestResourceStream(ResName);
                if (s == null)
                {
                    // 兜底找一下资源名是否带了前缀
                    string[] names = asm.GetManifestResourceNames();
                    // The fallback takes the first resource name that ends with LmtRes.zip,
                    // ignoring case, which covers names with a namespace prefix.
                    for (int i = 0; i < names.Length; i++)
                    {
                        if (names[i] != null && names[i].EndsWith(ResName, StringComparison.OrdinalIgnoreCase))
                        { s = asm.GetManifestResourceStream(names[i]); break; }
                    }
                }
                if (s == null) { L("!! 释放内置资源: exe 内找不到 " + ResName); return ""; }

                byte[] data = new byte[s.Length];
                int got = 0, rd;
                // Stream.Read may return fewer bytes than asked for, so the loop repeats until the
                // buffer is full or a read returns 0. A short read then fails the whole release.
                while (got < data.Length)
                {
                    rd = s.Read(data, got, data.Length - got);
                    if (rd <= 0) break;
                    got += rd;
                }
                s.Close();
                if (got != data.Length) { L("!! 释放内置资源: 读取不完整(" + got + "/" + data.Length + ")"); return ""; }

                // 用内容做个版本号, 写到释放目录里, 下次同一版本直接复用
                string vTag = Md5OfBytes(data);
                string existTag = "";
                try { if (File.Exists(tagFile)) existTag = File.ReadAllText(tagFile).Trim(); } catch { }
                // Reuse needs both a matching tag and bin\fbinst.exe, so a folder with the tag but
                // without that file is extracted again.
                bool already = string.Equals(existTag, vTag, StringComparison.OrdinalIgnoreCase)
                               && File.Exists(Path.Combine(outDir, "bin\\fbinst.exe"));
                if (already)
                {
                    L("LMT资源: 已释放且版本一致(" + vTag.Substring(0, 8) + "), 直接复用 " + outDir);
                    return outDir;
                }

                L("LMT资源: 正在释放内置组件到 " + outDir + " ...");
                // 先清理旧目录
                try { if (Directory.Exists(outDir)) Directory.Delete(outDir, true); } catch { }
                Directory.CreateDirectory(outDir);

                // 写入临时 zip 再解压
                File.WriteAllBytes(zipTmp, data);
                ZipExtractor.ExtractTo(zipTmp, outDir);
                try { File.Delete(zipTmp); } catch { }

                // The tag is written before the bin/ud/efi check; an incomplete extraction takes
                // it away again, so the next run extracts anew.
                try { File.WriteAllText(tagFile, vTag); } catch { }

                // All three parts must exist: bin\fbinst.exe, ud and efi. If any is missing, the
                // method returns an empty string.
                if (!File.Exists(Path.Combine(outDir, "bin\\fbinst.exe"))
                    || !Directory.Exists(Path.Combine(outDir, "ud"))
                    || !Directory.Exists(Path.Combine(outDir, "efi")))
                {
                    try { File.Delete(tagFile); } catch { }
                    L("!! 释放内置资源: 解压后三件套不全(bin/ud/efi)");
                    return "";
                }

                L("LMT资源: 释放完成(" + vTag.Substring(0, 8) + ")");
                return outDir;
            }
            catch (Exception ex)
            {
                L("!! 释放内置资源失败: " + ex.Message);
                return "";
            }
        }

        // ---------------------------------------------------------------------
        // 确保「指定 PE 对应的 ISO」存在且版本正确，保证制作链路跑的是「选的 PE 底 wim」
        //
        //   peKey      : 配置中的 PE 标识
        //   cardName   : UI 卡片名，仅用于日志
        //   wimFile    : 该 PE 的 wim 文件名
        //   shellSub   : PE 对应的核壳目录(lmtRoot\shell 下)
        //   wimNameInIso: 核壳目录里应放置的 wim 名
        //   isoName    : 生成的 ISO 名
        //
        // 返回: 可用的 ISO 绝对路径; 为空串 = 出错(并在 err 给出原因)
        // 同时把「本轮真正用到的、与该ISO配套的PE底wim」的本地路径写到 wimLocal。
        // ---------------------------------------------------------------------
        public static string EnsurePeIso(string lmtRoot, string stageDir,
            KmConfig cfg, string peKey, string cardName, string wimFile,
            string shellSub, string wimNameInIso, string isoName,
            string localCand,
            bool force, Action<string> log,
            Action<string, string, int, long, string> progress,
            out string wimLocal, out string err)
        {
            Action<string> L = s => { if (log != null) { try { log(s); } catch { } } };
            wimLocal = "";
            err = "";
            try
            {
                string isoPath = Path.Combine(lmtRoot, "ud\\ILMT\\" + isoName);
                bool isoFresh = false;
                string desiredWim = "";
                // 期望的 MD5, 用于 ISO 配套 wim 与本地/暂存缓存 wim 的校验
                // (与当前配置 MD5 不符说明是旧版本残留, 不能拿去做ISO)
                string wimWantMd5 = "";
                try
                {
                    // A missing config, PE entry or link gives an empty expected MD5. Only a
                    // 32-character value is later used for checks, so any other length turns the
                    // MD5 check off.
                    PeEntry entMd = cfg != null && cfg.PeEntries.ContainsKey(peKey) ? cfg.PeEntries[peKey] : null;
                    if (entMd != null && entMd.Links != null) wimWantMd5 = (entMd.Links.Md5 == null) ? "" : entMd.Links.Md5.Trim();
                }
                catch { }

                // With force set, isoFresh stays false, so the ISO is rebuilt even if a good one
                // exists.
                if (!force && File.Exists(isoPath))
                {
                    try { isoFresh = new FileInfo(isoPath).Length >= MinIsoBytes; } catch { isoFresh = false; }
                }
                if (isoFresh)
                {
                    // wim 是否已在位: 本地候选 或 暂存目录的 wimFile
                    if (!string.IsNullOrEmpty(localCand) && File.Exists(localCand)) desiredWim = localCand;
                    if (desiredWim.Length == 0)
                    {
                        try
                        {
                            string sc = Path.Combine(stageDir, wimFile);
                            if (File.Exists(sc)) desiredWim = sc;
                        }
                        catch { }
                    }
                    // ISO 过期性: 底wim比ISO新就重做
                    if (desiredWim.Length > 0)
                    {
                        try
                        {
                            DateTime iso = File.GetLastWriteTimeUtc(isoPath);
                            DateTime wimT = File.GetLastWriteTimeUtc(desiredWim);
                            // A base wim that is newer than the ISO, by UTC write time, marks the
                            // ISO as stale.
                            if (wimT > iso) isoFresh = false;
                        }
                        catch { }
                    }
                    // 底wim 还须是当前配置的版本(体积足够, 配置有 MD5 时一致), 否则 ISO 也是旧版本
                    if (isoFresh && desiredWim.Length > 0)
                    {
                        string got = "";
                        try { if (wimWantMd5.Length == 32) got = Md5Helper.Compute(desiredWim, null); } catch { }
                        // The size check runs even without an expected MD5. A failed MD5
                        // computation leaves got empty, which counts as a mismatch.
                        if (new FileInfo(desiredWim).Length < MinWimBytes || (wimWantMd5.Length == 32 && !string.Equals(got, wimWantMd5, StringComparison.OrdinalIgnoreCase))) isoFresh = false;
                    }
                    // If the ISO is fresh but no wim is found, isoFresh stays true. The code below
                    // then only gets the wim and returns at the isoFresh check without rebuilding.
                    if (isoFresh && desiredWim.Length > 0)
                    {
                        // ISO 与目标底wim都就绪, 直接复用
                        wimLocal = desiredWim;
                        L("LMT-PE: " + isoName + " 已是当前版本, 直接复用");
                        return isoPath;
                    }
                }

                // ---- 取目标底 wim: 先复用真实存在的(本地候选 / 暂存目录)，否则下载 ----
                string wim = "";

                // The local candidate is used only if it is at least MinWimBytes and, when a
                // 32-character MD5 is set, its hash matches. Otherwise the search moves on.
                if (!string.IsNullOrEmpty(localCand) && File.Exists(localCand))
                {
                    bool use = true;
                    // 最小体积
                    long cLen = 0;
                    try { cLen = new FileInfo(localCand).Length; } catch { }
                    if (cLen < MinWimBytes) { use = false; L("LMT-PE: 本地 " + wimFile + " 体积异常(" + cLen + "), 不用"); }
                    // 32 位视为 MD5; 版本不符的 wim 直接弃用走下载
                    if (use && wimWantMd5.Length == 32)
                    {
                        L("LMT-PE: 校验本地 " + wimFile + " 的 MD5...");
                        string gotMd5l = "";
                        try { gotMd5l = Md5Helper.Compute(localCand, null); }
                        catch (Exception ex) { L("LMT-PE: 本地 " + wimFile + " 校验异常: " + ex.Message); }
                        // If hashing threw, gotMd5l stays empty and the comparison fails, so the
                        // candidate is rejected.
                        if (!string.Equals(gotMd5l, wimWantMd5, StringComparison.OrdinalIgnoreCase))
                        { use = false; L("LMT-PE: 本地 " + wimFile + " MD5 与配置不一致(本地 "
                                               + (gotMd5l.Length > 8 ? gotMd5l.Substring(0, 8) : gotMd5l) + " / 配置 "
                                               + wimWantMd5.Substring(0, 8) + "), 改为下载"); }
                    }
                    if (use) { wim = localCand; L("LMT-PE: 复用本地 " + wimFile + " -> " + wim); }
                }

                if (wim.Length == 0)
                {
                    // 暂存目录已有就复用
                    try
                    {
                        // A staged copy goes through the same size and MD5 checks. An error here
                        // is swallowed and leads to a download.
                        string sc = Path.Combine(stageDir, wimFile);
                        if (File.Exists(sc))
                        {
                            long sLen = 0; try { sLen = new FileInfo(sc).Length; } catch { }
                            bool reuse = (sLen >= MinWimBytes);
                            // 有期望MD5就用 MD5 校验
                            if (reuse && wimWantMd5.Length == 32)
                            {
                                string gotMd5 = "";
                                try { gotMd5 = Md5Helper.Compute(sc, null); } catch { }
                                if (!string.Equals(gotMd5, wimWantMd5, StringComparison.OrdinalIgnoreCase))
                                {
                                    reuse = false;
                                    L("LMT-PE: 暂存缓存 " + wimFile + " 效验不符 -> 交给下载引擎重下");
                                }
                            }
                            if (reuse) { wim = sc; L("LMT-PE: 复用暂存缓存的 " + wimFile + " -> " + wim); }
                        }
                    }
                    catch { }
                }

                if (wim.Length == 0)
                {
                    // 本地/暂存缓存都没有时才下载
                    PeEntry ent = cfg != null && cfg.PeEntries.ContainsKey(peKey) ? cfg.PeEntries[peKey] : null;
                    // The download is tried only when neither copy was usable. A missing config
                    // entry or an empty stageDir then ends with err set.
                    if (ent == null) { err = "配置缺少 [" + peKey + "] 下载项, 且本地没有 " + wimFile; return ""; }
                    if (string.IsNullOrEmpty(stageDir)) { err = "暂存目录为空"; return ""; }
                    try { Directory.CreateDirectory(stageDir); } catch { }
                    L("LMT-PE: 开始下载 " + cardName + "(" + wimFile + ") ...");

                    StagingSpec sp = new StagingSpec();
                    sp.Key = peKey; sp.Card = cardName; sp.ConfigKey = peKey;
                    // The file name from the config entry wins over wimFile, so the downloaded
                    // file name may differ from wimFile.
                    sp.FileName = (ent.Filename != null && ent.Filename.Length > 0) ? ent.Filename : wimFile; // 优先用配置里的文件名
                    StagingFetcher fetcher = new StagingFetcher(cfg, stageDir, log, progress);
                    fetcher.Add(sp);
                    // Start and then Wait make the download block this call until the fetcher has
                    // finished.
                    fetcher.Start(); fetcher.Wait();
                    StagedResult sr = fetcher.Get(peKey);
                    if (sr == null || !sr.Ok) { err = cardName + " 下载失败" + (sr != null && sr.Note != null && sr.Note.Length > 0 ? "(" + sr.Note + ")" : ""); return ""; }
                    wim = sr.LocalPath;
                    L("LMT-PE: " + cardName + " 下载完成 -> " + wim);
                }

                // wimLocal is set before the ISO step, so it also holds the wim path when the
                // build later fails.
                wimLocal = wim;

                // ISO 已是当前版本就直接返回
                if (isoFresh)
                {
                    L("LMT-PE: " + isoName + " 已是当前版本(本轮仅补齐 wim 供 UEFI 用)");
                    return isoPath;
                }

                // 合成 ISO: 用所选底wim放进核壳后合成
                bool built = BuildIso(lmtRoot, shellSub, wim, wimNameInIso, isoPath,
                                      peKey == "km7pe" ? "KM7PE" : "KM10PE", log);
                if (!built)
                {
                    // If the build fails but an ISO of at least MinIsoBytes already exists, that
                    // ISO is returned without err, even when force asked for a rebuild.
                    bool oldIsoUsable = false;
                    try { oldIsoUsable = File.Exists(isoPath) && new FileInfo(isoPath).Length >= MinIsoBytes; }
                    catch { }
                    if (oldIsoUsable)
                    {
                        L("!! LMT-PE: 合成 " + isoName + " 失败, 退回使用现有 ISO 继续制作(PE 可能不是最新)");
                        return isoPath;
                    }
                    err = "合成 " + isoName + " 失败(详见日志)";
                    return "";
                }
                return isoPath;
            }
            catch (Exception ex)
            {
                err = cardName + " 准备异常: " + ex.Message;
                return "";
            }
        }

        // ---------------------------------------------------------------------
        // 合成 ISO: 用 oscdimg 把核壳目录打成 ISO
        //  - 核壳目录: lmtRoot\shell\{shellSub}
        //  - 底 wim: wimSrc 放到 核壳下的 {wimNameInIso}
        //  - 输出: isoPath(先写 .building 临时文件, 成功后再改名)
        // ---------------------------------------------------------------------
        public static bool BuildIso(string lmtRoot, string shellSub,
            string wimSrc, string wimNameInIso, string isoPath, string label,
            Action<string> log)
        {
            Action<string> L = s => { if (log != null) { try { log(s); } catch { } } };
            try
            {
                // The shell directory becomes the root of the ISO image, so only its contents end
                // up on the ISO.
                string shellDir = Path.Combine(lmtRoot, "shell", shellSub);
                if (!Directory.Exists(shellDir)) { L("!! 合成ISO: 缺少外壳目录 " + shellDir); return false; }
                if (!File.Exists(wimSrc)) { L("!! 合成ISO: 缺少 wim " + wimSrc); return false; }

                // IntPtr.Size is 8 in a 64-bit process, which picks oscdimg_x64.exe, and otherwise
                // oscdimg_x86.exe.
                string oscBin = Path.Combine(lmtRoot, "bin", IntPtr.Size == 8 ? "oscdimg_x64.exe" : "oscdimg_x86.exe");
                string bootSec = Path.Combine(lmtRoot, "bin", "etfsboot.com");
                if (!File.Exists(oscBin)) { L("!! 合成ISO: 缺少 " + oscBin); return false; }
                if (!File.Exists(bootSec)) { L("!! 合成ISO: 缺少 " + bootSec); return false; }

                // 清掉核壳目录里现有的 wim(oscdimg 会把目录当镜像根)
                try
                {
                    // Removes every .wim in the shell tree, at any depth, so that only the chosen
                    // wim is packed. Delete failures are ignored.
                    string[] oldWims = Directory.GetFiles(shellDir, "*.wim", SearchOption.AllDirectories);
                    for (int i = 0; i < oldWims.Length; i++) { try { File.Delete(oldWims[i]); } catch { } }
                }
                catch { }

                string wimDst = Path.Combine(shellDir, wimNameInIso);
                bool linked = false;
                // A hard link avoids copying the wim, but it only works when the shell directory
                // and the wim are on the same volume. Otherwise the code falls back to a full copy
                // with overwrite.
                try { linked = TryHardLink(wimSrc, wimDst); } catch { linked = false; }
                if (!linked)
                {
                    L("LMT-PE: 硬链接不可用(跨分区?), 使用普通复制...");
                    File.Copy(wimSrc, wimDst, true);
                }
                try
                {
                    string isoDir = Path.GetDirectoryName(isoPath);
                    if (!string.IsNullOrEmpty(isoDir)) Directory.CreateDirectory(isoDir);
                    // oscdimg writes to a .building file, so a failed run never replaces a working
                    // ISO at isoPath.
                    string tmpIso = isoPath + ".building";
                    try { if (File.Exists(tmpIso)) File.Delete(tmpIso); } catch { }

                    // The boot sector file comes from lmtRoot\bin, -l sets the volume label,
                    // shellDir is the image root, and tmpIso is the output.
                    string args = "-h -d -m -o -u1 -g -udfver150 -bootdata:1#p00,e,b\"" + bootSec + "\" -l" + label
                                  + " \"" + shellDir + "\" \"" + tmpIso + "\"";
                    L("LMT-PE: oscdimg " + args);
                    ProcResult r = ProcessRunner.Run(oscBin, args, null, 0, 936);
                    // Success needs exit code 0, an output file, and at least MinIsoBytes of
                    // output. A short file counts as a failure and is deleted.
                    bool ok = r != null && r.ExitCode == 0 && File.Exists(tmpIso)
                              && new FileInfo(tmpIso).Length >= MinIsoBytes;
                    if (!ok)
                    {
                        L("!! 合成ISO: oscdimg 失败 exit=" + (r == null ? -1 : r.ExitCode)
                          + (r != null && r.OutputText.Length > 0 ? " | " + ShortTail(r.OutputText, 400) : ""));
                        try { if (File.Exists(tmpIso)) File.Delete(tmpIso); } catch { }
                        return false;
                    }
                    // The old ISO is deleted first because File.Move fails when the destination
                    // already exists.
                    try { if (File.Exists(isoPath)) File.Delete(isoPath); } catch { }
                    File.Move(tmpIso, isoPath);
                    L("LMT-PE: ISO 合成完成 -> " + isoPath + " (" + (new FileInfo(isoPath).Length / (1024 * 1024)) + " MB)");
                    return true;
                }
                finally { try { if (File.Exists(wimDst)) File.Delete(wimDst); } catch { } }
            }
            catch (Exception ex)
            {
                L("!! 合成ISO 异常: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Any stale newLink is deleted first, because creating a hard link fails when the target
        /// name exists. The result counts as true only if the call succeeds and the file exists.
        /// </summary>
        private static bool TryHardLink(string existing, string newLink)
        {
            try
            {
                if (File.Exists(newLink)) File.Delete(newLink);
                bool ok = CreateHardLinkW(newLink, existing, IntPtr.Zero);
                if (ok && File.Exists(newLink)) return true;
                else return false;
            }
            catch { return false; }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        // md5 小工具
        private static string Md5OfBytes(byte[] data)
        {
            try
            {
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    byte[] h = md5.ComputeHash(data);
                    string s = "";
                    for (int i = 0; i < h.Length; i++) s += h[i].ToString("X2");
                    return s;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Line breaks become spaces, the text is trimmed, and only the last max characters are
        /// kept. For example, 1000 characters with max 400 keep characters 600 to 999.
        /// </summary>
        private static string ShortTail(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            if (s.Length > max) return s.Substring(s.Length - max);
            return s;
        }
    }
}
