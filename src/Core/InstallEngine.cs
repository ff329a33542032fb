/*
 * Downloads what an unattended reinstall needs (OS image, PE WIM, and optional network-driver and
 * enhancement packages) into a workspace, reusing local copies when an MD5, a recorded size or a
 * WIM header check allows. It then prepares the PE boot entry and writes an encrypted plan to the
 * system drive root. Every download goes through DownloadOne, which keeps sidecar files (.aria2,
 * .kmresume, .size, .md5fail, .winload-ok) next to the target. Run or RunPeOnly sets WorkspaceDir
 * and PeWimPath. FinalizePeEnvironment needs PeWimPath and stores the probed disk and partition
 * for WriteFinalPlan, so the calls must come in that order. Log and Progress are called without
 * null checks on the Run paths, so the host must set them first.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace ValriNo.Core
{
    /// <summary>
    /// 一键装机引擎：下载系统镜像 / PE / 网卡驱动 / 增强包（断点续传 + MD5 校验），
    /// 配置 PE 启动项，并把安装计划加密写入系统分区根目录下的 AutoInstall.ini。
    /// </summary>
    public partial class InstallEngine
    {
        // ------- 回调（工具侧注入）-------
        public Action<string> Log;
        /// <summary>
        /// Overall percentage; Run and RunPeOnly both finish by reporting 90.
        /// </summary>
        public Action<int> Progress;
        /// <summary>
        /// Only FireItem calls this, and it swallows any exception the handler throws, so a faulty
        /// UI handler cannot break a download.
        /// </summary>
        public Action<ItemProgressInfo> ItemProgress;   // 每项进度（PE/系统/驱动/增强）
        /// <summary>
        /// Polled through the pause predicate handed to DownloadResilient, and by ThrowIfPaused.
        /// </summary>
        public Func<bool> IsPaused;                      // 返回 true 则暂停下载
        /// <summary>
        /// Raised once when free space falls under 1 GiB. It is cleared with "" only after free
        /// space climbs back to 2 GiB, so the warning does not flicker near the threshold.
        /// </summary>
        public Action<string> SpaceWarning;              // 磁盘剩余<1G时(非"")显示提醒, ""表示恢复正常

        /// <summary>
        /// Only item 0 (system image) is renamed, and only when SystemTitle is non-empty. It is
        /// used in the "verifying/downloading" status texts, while final status texts keep the raw
        /// name.
        /// </summary>
        private string DisplayName(int idx, string name) {
            // 系统镜像 = 产品标题(如 "微软原版|Windows 10 专业版|稳定"), 其它 = 原名
            if (idx == 0 && SystemTitle.Length > 0) return SystemTitle;
            return name;
        }

        // 计划文件 [Plan] 段选项
        public bool EnableAdmin;
        /// <summary>
        /// Besides its own plan line, this also forces Opt6 in WritePlan regardless of
        /// OptChecks[5].
        /// </summary>
        public bool WipeOtherDisks;
        /// <summary>
        /// Chooses User or Administrator for UnattendAccount and forces Opt7 in WritePlan.
        /// </summary>
        public bool UnattendAsUser;
        /// <summary>
        /// When false, Run skips the netdrv download, and DriverFileName keeps whatever it held
        /// before.
        /// </summary>
        public bool DownloadDriver = true;
        public bool DownloadEnhance = true;
        /// <summary>
        /// Either this or InjectNvmeUsb3 makes FinalizePeEnvironment run the DISM export.
        /// </summary>
        public bool BackupDrivers;       // 导出当前系统驱动并注入新系统
        /// <summary>
        /// InjectDrivers=1 is written only when this is set and the export actually filled
        /// DriverDir.
        /// </summary>
        public bool InjectNvmeUsb3;
        /// <summary>
        /// Slots 0..14 map to Opt1..Opt15. A null or shorter array writes 0 for the missing slots.
        /// </summary>
        public bool[] OptChecks = new bool[15];
        public bool OptMaster;           // 一键优化总开关
        /// <summary>
        /// Written verbatim as PowerPlan=.
        /// </summary>
        public int OptPowerPlan;
        // 驱动备份目录(PE 注入源); 备份失败时为空
        public string DriverDir = "";
        /// <summary>
        /// Gates the system-partition probe in FinalizePeEnvironment; when false, TargetDisk and
        /// TargetPartition are written as 0.
        /// </summary>
        public bool InjectAgent;
        // 资源键: 默认 km10pe
        public string PeKey = "km10pe";
        /// <summary>
        /// Chosen by Run or RunPeOnly. FinalizePeEnvironment later deletes mount folders under it
        /// and exports drivers into its kmdrv subfolder.
        /// </summary>
        public string WorkspaceDir = "";
        /// <summary>
        /// A value that is non-blank after Trim bypasses Workspace.PlanWorkspace and forces
        /// WorkspaceOnSystem to false.
        /// </summary>
        public string WorkspaceOverride = "";
        public bool WorkspaceOnSystem;
        /// <summary>
        /// Set only by Run; DownloadOsTo returns its path instead of storing it here.
        /// </summary>
        public string ImageFile = "";
        public string ImageExt = "";
        public string SystemTitle = "";
        public string DriverFileName = "";
        public string EnhanceFileName = "";
        /// <summary>
        /// Must name an existing file before FinalizePeEnvironment is called, or it throws.
        /// </summary>
        public string PeWimPath = "";
        /// <summary>
        /// An empty string is written to the plan as ImageIndex=1.
        /// </summary>
        public string CurrentIndex = "1";

        // 单项进度(传给 ItemProgress 回调): 索引 0=系统镜像 1=PE 2=驱动 3=增强
        private int _activeItem = -1;

        // ============================================================
        //  仅下载 PE
        // ============================================================
        public void RunPeOnly(KmConfig cfg)
        {
            // Unlike Run, this checks up front that the PE entry exists and has at least one link.
            LinkInfo pe = PeLinks(cfg, PeKey);
            if (pe == null || pe.Links.Count == 0)
                throw new Exception("配置中缺少 PE 下载信息 (" + PeKey + ")");

            // Fixed 3 GiB requirement (3 << 30), since only the PE is fetched here instead of a
            // sized OS image.
            long workspaceNeedBytes = 3L << 30;
            if (WorkspaceOverride != null && WorkspaceOverride.Trim().Length > 0)
            {
                WorkspaceDir = WorkspaceOverride.Trim();
                WorkspaceOnSystem = false;
                Directory.CreateDirectory(WorkspaceDir);
                Log("工作目录: " + WorkspaceDir + " (手动设置)");
            }
            else
            {
                // PlanWorkspace picks the folder and reports through the out parameter whether it
                // lies on the system partition; that flag ends up in the plan.
                WorkspaceDir = Workspace.PlanWorkspace(workspaceNeedBytes, out WorkspaceOnSystem, s => Log(s));
            }

            // 先确保本机 aria2; 失败则改用内置下载引擎
            string aria2 = "";
            // If EnsureAria2 throws, aria2 stays "" and is passed to DownloadOne as is.
            try { aria2 = Aria2Downloader.EnsureAria2(WorkspaceDir, s => Log(s)); }
            catch (Exception ea) { Log("aria2 不可用, 将改用内置下载引擎: " + ea.Message); }

            string peFn = PeFileName(cfg, PeKey, "winpe_km.wim"); // 下载带 .wim 后缀
            // essential=true, so a failed download throws. The platform size text is passed so a
            // PE with no MD5 can still be reused when its length matches.
            DownloadOne(1, "PE 环境", WorkspaceDir, peFn, pe, pe.Md5, true, aria2, PeSizeText(cfg, PeKey));

            PeWimPath = Path.Combine(WorkspaceDir, peFn);
            Progress(90);
            Log("PE 下载校验完成, 等待确认进入 ...");
        }

        /// <summary>
        /// 通用资源下载：按配置中的键名（netdrv/oesoft/km10pe 等）单独下载到指定目录。
        /// </summary>
        public string DownloadResourceTo(KmConfig cfg, string key, string dir, string fallbackName,
            string subject = "")
        {
            // Every failure, including a missing key, is logged and turned into "". Log is
            // null-checked here because this entry point may run before the host wires callbacks.
            // Progress always goes to item slot 2, whatever the resource is.
            try
            {
                LinkInfo li = PeLinks(cfg, key);
                if (li == null || li.Links.Count == 0)
                {
                    if (Log != null) Log("资源 " + key + ": 配置中无此资源, 跳过");
                    return "";
                }
                string fn = PeFileName(cfg, key, fallbackName);
                string aria2 = "";
                try { aria2 = Aria2Downloader.EnsureAria2(dir, s => { if (Log != null) Log(s); }); }
                catch (Exception ea) { if (Log != null) Log("aria2 不可用, 将改用内置下载引擎: " + ea.Message); }
                // An empty subject falls back to the network-driver label.
                string itemName = string.IsNullOrEmpty(subject) ? "网卡驱动" : subject;
                // Non-essential: a failed download returns silently instead of throwing, which is
                // why the result is checked with File.Exists.
                DownloadOne(2, itemName, dir, fn, li, li.Md5, false, aria2);
                string p = Path.Combine(dir, fn);
                return File.Exists(p) ? p : "";
            }
            catch (Exception ex)
            {
                if (Log != null) Log("资源 " + key + " 下载失败(已跳过): " + ex.Message);
                return "";
            }
        }

        /// <summary>按给定的下载链接保存任意文件到指定目录。</summary>
        public string DownloadLinksTo(LinkInfo links, string dir, string fileName, string subject)
        {
            // Same contract as DownloadResourceTo, but the caller supplies the links directly
            // instead of a config key.
            try
            {
                if (links == null || links.Links == null || links.Links.Count == 0)
                {
                    if (Log != null) Log("资源 " + subject + ": 没有可用下载链接, 跳过");
                    return "";
                }
                // Invalid file-name characters become '_'; a null or blank name becomes
                // download.bin.
                string fn = SafeFileName(fileName);
                if (fn.Length == 0) fn = "download.bin";
                // The target folder is created before EnsureAria2 is handed it.
                Directory.CreateDirectory(dir);
                string aria2 = "";
                try { aria2 = Aria2Downloader.EnsureAria2(dir, s => { if (Log != null) Log(s); }); }
                catch (Exception ea) { if (Log != null) Log("aria2 不可用, 将改用内置下载引擎: " + ea.Message); }
                DownloadOne(2, subject, dir, fn, links, links.Md5, false, aria2);
                string p = Path.Combine(dir, fn);
                return File.Exists(p) ? p : "";
            }
            catch (Exception ex)
            {
                if (Log != null) Log("资源 " + subject + " 下载失败(已跳过): " + ex.Message);
                return "";
            }
        }

        // ============================================================
        //  镜像下载与保存
        // ============================================================
        public string DownloadOsTo(KmConfig cfg, OsEntry entry, string dir, string fallbackName)
        {
            // Missing links give "" instead of an exception, yet the download itself is essential
            // and throws on failure. A normal return therefore means the file was downloaded or
            // verified.
            if (entry == null || entry.Links == null || entry.Links.Links == null || entry.Links.Links.Count == 0)
            {
                if (Log != null) Log("系统镜像: 配置中无可用下载链接");
                return "";
            }
            Directory.CreateDirectory(dir);
            string fn = SafeFileName(entry.Filename);
            // SafeFileName returns download.bin for null or blank names, so that value is also
            // treated as "no usable name". Example: Filename null becomes download.bin, which
            // becomes fallbackName.
            if (fn.Length == 0 || fn == "download.bin") fn = fallbackName;
            string aria2 = "";
            try { aria2 = Aria2Downloader.EnsureAria2(dir, s => { if (Log != null) Log(s); }); }
            catch (Exception ea) { if (Log != null) Log("aria2 不可用, 将改用内置下载引擎: " + ea.Message); }
            // Uses entry.Title as the item name, so status text shows the product title, not the
            // system-image label.
            DownloadOne(0, entry.Title, dir, fn, entry.Links, entry.Links.Md5, true, aria2);
            return Path.Combine(dir, fn);
        }

        /// <summary>
        /// Steps in order: workspace, aria2, OS image, PE, then the optional driver and enhancement
        /// packages. Only the OS image and the PE are essential; the two optional packages are
        /// skipped with a log line when their config key is missing or has no links.
        /// </summary>
        public void Run(KmConfig cfg, OsEntry entry)
        {
            if (entry.Links == null || entry.Links.Links.Count == 0)
                throw new Exception("该镜像没有可用的下载链接");
            // Checks only that the PE key exists. An entry with an empty link list reaches
            // DownloadOne, which throws because the PE is essential.
            if (PeLinks(cfg, PeKey) == null)
                throw new Exception("配置中缺少 PE 下载信息 (" + PeKey + ")");

            // ---------------- 第 1 步：创建工作目录 ----------------
            long workspaceNeedBytes = Workspace.EstimateNeedBytes(entry.Size);
            // Same manual-override rule as RunPeOnly; the space estimate is ignored when an
            // override is set.
            if (WorkspaceOverride != null && WorkspaceOverride.Trim().Length > 0)
            {
                WorkspaceDir = WorkspaceOverride.Trim();
                WorkspaceOnSystem = false;
                Directory.CreateDirectory(WorkspaceDir);
                Log("工作目录: " + WorkspaceDir + " (手动设置)");
            }
            else
            {
                // The space estimate comes from entry.Size through Workspace.EstimateNeedBytes.
                WorkspaceDir = Workspace.PlanWorkspace(workspaceNeedBytes, out WorkspaceOnSystem, s => Log(s));
            }

            // 先确保本机 aria2; 失败则改用内置下载引擎
            string aria2 = "";
            try { aria2 = Aria2Downloader.EnsureAria2(WorkspaceDir, s => Log(s)); }
            catch (Exception ea) { Log("aria2 不可用, 将改用内置下载引擎: " + ea.Message); }

            // ---------------- 第 2 步：下载系统镜像（断点续传 + 自动校验 MD5）----------------
            string osFn = SafeFileName(entry.Filename);
            // Named "system image" at index 0, so DisplayName swaps in SystemTitle for status
            // texts.
            DownloadOne(0, "系统镜像", WorkspaceDir, osFn, entry.Links, entry.Links.Md5, true, aria2);
            ImageFile = Path.Combine(WorkspaceDir, osFn);
            // Copied as given into the plan's ImageExt line.
            ImageExt = entry.Ext;

            // ---------------- 第 3 步：下载 PE(MD5 校验) ----------------
            LinkInfo pe = PeLinks(cfg, PeKey);
            string peFn = PeFileName(cfg, PeKey, "winpe_km.wim"); // 下载带 .wim 后缀
            // pe cannot be null here because of the check at the top of Run.
            DownloadOne(1, "PE 环境", WorkspaceDir, peFn, pe, pe.Md5, true, aria2, PeSizeText(cfg, PeKey));
            PeWimPath = Path.Combine(WorkspaceDir, peFn);

            // ---------------- 第 4 步(可选)：网卡驱动 + 增强包 ----------------
            if (DownloadDriver)
            {
                // netdrv is looked up through the same PE entry table as the PE itself.
                LinkInfo nl = PeLinks(cfg, "netdrv");
                if (nl != null && nl.Links.Count > 0)
                {
                    // Only the file name is stored; the plan pairs it with Workspace= to locate
                    // it.
                    DriverFileName = PeFileName(cfg, "netdrv", "netdrv.exe");
                    DownloadOne(2, "网卡驱动", WorkspaceDir, DriverFileName, nl, nl.Md5, false, aria2);
                }
                else Log("网卡驱动: 配置中无此资源, 跳过");
            }
            if (DownloadEnhance)
            {
                // Same pattern as the driver, with key oesoft and item slot 3.
                LinkInfo el = PeLinks(cfg, "oesoft");
                if (el != null && el.Links.Count > 0)
                {
                    EnhanceFileName = PeFileName(cfg, "oesoft", "enhance.dat");
                    DownloadOne(3, "增强包", WorkspaceDir, EnhanceFileName, el, el.Md5, false, aria2);
                }
                else Log("增强包: 配置中无此资源, 跳过");
            }

            // Stops at 90; the remaining steps need the user's confirmation.
            Progress(90);
            Log("下载校验完成, 等待确认进入 PE ...");
        }

        /// <summary>
        /// Sends msg to both the engine's Log and the caller's delegate. Each call sits in its own
        /// try so a throwing logger cannot stop the other or the caller. A null msg is dropped.
        /// </summary>
        private void Say(Action<string> log, string msg)
        {
            if (msg == null) return;
            try { if (Log != null) Log(msg); } catch { }
            // 同时通知调用方传入的日志委托
            if (log != null) { try { log(msg); } catch { } }
        }

        /// <summary>
        /// Success needs DISM exit code 0 and at least one .inf anywhere under dir. DriverDir is
        /// set only on success and cleared otherwise, so WritePlan writes InjectDrivers=0 after a
        /// failed export.
        /// </summary>
        private void ExportDriversTo(string dir)
        {
            try
            {
                Log("备份当前系统驱动: 正在导出驱动到 " + dir + " ...");
                Directory.CreateDirectory(dir);
                // Exports the running system's third-party drivers; the last argument is the same
                // 936 code page that WritePlan uses for GBK.
                ProcResult dr = ProcessRunner.Run("dism.exe", "/online /export-driver /destination:\"" + dir + "\"", null, 0, 936);
                bool ok = dr.ExitCode == 0;
                // If enumerating dir throws, ok keeps the exit-code result alone.
                try { ok = ok && Directory.GetFiles(dir, "*.inf", SearchOption.AllDirectories).Length > 0; } catch { }
                if (ok) {
                    DriverDir = dir; // PE 注入源
                    Log("✓ 当前系统驱动备份完成: " + dir);
                } else {
                    DriverDir = "";
                    // At most the first 500 characters of DISM output are logged.
                    Log("✗ 驱动备份失败(dism 退出码 " + dr.ExitCode + "), 新系统将不带本机驱动。输出: "
                        + (dr.OutputText != null && dr.OutputText.Length > 0 ? dr.OutputText.Substring(0, Math.Min(500, dr.OutputText.Length)) : "无"));
                }
            }
            catch (Exception ex) { DriverDir = ""; Log("✗ 驱动备份失败: " + ex.Message); }
        }


        /// <summary>按当前系统返回驱动备份子目录名(Win7/Win8/Win10/Win11)。</summary>
        private static string CurrentOsFolder()
        {
            // Names 7 and 8 are matched on ProductName ("Windows 8" also matches 8.1). Windows 11
            // is recognised by name or by build >= 22000. Example: "Windows 10 Pro" with build
            // "22631" returns Win11; with build "19045" it returns Win10.
            try
            {
                using (RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (k != null) {
                        object p = k.GetValue("ProductName"), b = k.GetValue("CurrentBuildNumber");
                        string prod = p != null ? p.ToString() : "", bld = b != null ? b.ToString() : "";
                        if (prod.IndexOf("Windows 7", StringComparison.OrdinalIgnoreCase) >= 0) return "Win7";
                        if (prod.IndexOf("Windows 8", StringComparison.OrdinalIgnoreCase) >= 0) return "Win8";
                        // A missing or non-numeric build leaves build at 0, which falls through to
                        // Win10.
                        int build = 0; int.TryParse(bld, out build);
                        if (prod.IndexOf("Windows 11", StringComparison.OrdinalIgnoreCase) >= 0 || build >= 22000)
                            return "Win11";
                        return "Win10";
                    }
            }
            catch { }
            // Reached when the key is missing or reading it throws; only Win7 or Win10 can come
            // from here.
            return Environment.OSVersion.Version.Major < 10 ? "Win7" : "Win10";
        }

        /// <summary>
        /// 校验 PE 文件存在后清理残留挂载、按需备份驱动,
        /// 再并行配置 PE 启动项(PeBoot.Prepare)与探测系统分区, 返回 PE 启动项结果。
        /// </summary>
        public PeBootResult FinalizePeEnvironment(Action<string> log)
        {
            // The PE file must exist before anything else runs. Stale mount folders and mounts are
            // cleared first, then drivers are exported when asked, and only after that do
            // PeBoot.Prepare and the partition probe run in parallel.
            if (string.IsNullOrEmpty(PeWimPath) || !File.Exists(PeWimPath))
                throw new Exception("PE 文件不存在, 无法配置启动项");
            // 开始配置 PE 之前先清掉工作目录里上一轮遗留的挂载点
            try
            {
                // Deleted recursively, each in its own try, so one locked folder does not stop the
                // others.
                string[] subdirs = { "km_mount", "km_inject", "mount" };
                foreach (string sd in subdirs)
                {
                    string subPath = System.IO.Path.Combine(WorkspaceDir, sd);
                    if (System.IO.Directory.Exists(subPath))
                    {
                        try { System.IO.Directory.Delete(subPath, true); Log("已清理下载目录里的历史挂载点: " + subPath); } catch (Exception) { }
                    }
                }
            }
            catch { }
            Log("清理残留挂载 ...");
            // Cleared before PeBoot.Prepare runs, since Prepare works on the same WIM.
            PeBoot.CleanupAllMounts(s => Log(s));
            try { System.Threading.Thread.Sleep(500); } catch { }

            // NVMe/USB3 injection draws on the same backup, so either option triggers the export.
            if (BackupDrivers || InjectNvmeUsb3)
            {
                Say(log, "正在备份系统驱动中...");
                // 驱动导出目录按当前系统版本(Win7/Win8/Win10/Win11)分开放
                string exportToDir = System.IO.Path.Combine(WorkspaceDir, "kmdrv", CurrentOsFolder());
                ExportDriversTo(exportToDir);
                // Shown whatever the outcome; the actual result is logged by ExportDriversTo and
                // carried in DriverDir.
                Say(log, "驱动备份完成");
            }

            // ---- 并行1: Prepare ----
            PeBootResult pb = null;
            // Captures Prepare's exception on the worker thread so it can be rethrown on the
            // calling thread after Join.
            Exception pbFail = null;
            // ---- 并行2: 探测目标安装位置(系统分区) — 与Prepare互不依赖 ----
            int pDisk = 0, pPart = 0;
            {
                // pDisk and pPart stay 0 when InjectAgent is false or the probe throws; the plan
                // then carries 0/0.
                Thread th2 = new Thread(delegate() {
                    try {
                        if (InjectAgent)
                        {
                            int d = 0, p = 0; long sz;
                            if (Workspace.GetSystemPartitionInfo(out d, out p, out sz))
                                Log("目标: 磁盘 " + d + " 分区 " + p + " (系统分区)");
                            else
                                Log("警告: 无法自动探测系统分区号, PE 中将自动回退识别");
                            pDisk = d; pPart = p;
                        }
                    } catch { }
                }); th2.IsBackground = true;
                // Background threads so they cannot keep the process alive if the host exits.
                Thread th1 = new Thread(delegate() {
                    try { pb = PeBoot.Prepare(PeWimPath, s => Log(s)); }
                    catch (Exception ex) { pbFail = ex; }
                }); th1.IsBackground = true;
                th1.Start(); th2.Start();
                // Both joins must finish before pb, pbFail, pDisk and pPart are read.
                th1.Join(); th2.Join();
                // A Prepare failure wins over everything else and surfaces to the caller.
                if (pbFail != null) throw pbFail;
                if (pb == null) throw new Exception("PE 启动项配置失败");
                // Stashed for WriteFinalPlan, which has no other source for the target disk and
                // partition.
                _pendingDisk = pDisk; _pendingPart = pPart;
                if (log != null) log("PE 启动环境配置完成");
                return pb;
            }
        }

        /// <summary>将 FinalizePeEnvironment 得到的 PE 启动描述写入系统分区的 AutoInstall.ini。</summary>
        public void WriteFinalPlan(PeBootResult pb)
        {
            // The plan goes to the root of the drive holding the Windows folder, e.g.
            // C:\AutoInstall.ini. Without a prior FinalizePeEnvironment, TargetDisk and
            // TargetPartition are written as 0.
            string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            // 固定写入系统分区根目录
            string planPath = Path.Combine(root, "AutoInstall.ini");
            // 清理工作目录中残留的旧计划文件
            try { string legacy = Path.Combine(WorkspaceDir, "AutoInstall.ini"); if (File.Exists(legacy)) File.Delete(legacy); } catch { }
            WritePlan(planPath, _pendingDisk, _pendingPart, pb);
            Log("自动安装计划已写入(隐藏于系统盘根目录)");
        }

        private int _pendingDisk, _pendingPart;

        // 平台登记的 MD5 与下载文件连续不一致时的提示
        public const string Md5MismatchMessage = "MD5与下载文件不匹配，请联系管理员更改！";

        // ============================================================
        //  本地镜像/PE 复用判断
        // ============================================================
        private static bool IsWimTarget(string target)
        {
            // Case-insensitive suffix test; only .wim targets get the header check, size-based
            // reuse and adoption.
            if (string.IsNullOrEmpty(target)) return false;
            return target.EndsWith(".wim", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 只认领同目录中"与平台登记 MD5 一致"的其它 WIM(复制为目标名); 无 MD5 时只认带 .winload-ok 标记的。
        /// </summary>
        private static string AdoptLocalWim(string dir, string target, string expectMd5)
        {
            // Scans dir for other .wim files of at least 100 MB that pass WimLooksComplete. With
            // an MD5 given, only files whose hash matches survive, and the largest one is copied
            // over the target name together with its .winload-ok marker. Returns "" when nothing
            // qualifies or on any error.
            try
            {
                if (!Directory.Exists(dir)) return "";
                // Normalised to trimmed upper case and compared ordinally with Md5Helper.Compute's
                // result.
                string want = expectMd5 == null ? "" : expectMd5.Trim().ToUpperInvariant();
                string bestSrc = ""; long bestLen = -1; bool bestPatched = false;
                foreach (string f in Directory.GetFiles(dir, "*.wim"))
                {
                    // The target itself is excluded; this method only runs when the target is
                    // absent.
                    if (string.Equals(f, target, StringComparison.OrdinalIgnoreCase)) continue;
                    FileInfo fi; try { fi = new FileInfo(f); } catch { continue; }
                    if (!fi.Exists || fi.Length < 100L * 1024 * 1024) continue;
                    if (!WimLooksComplete(f)) continue; // 损坏文件一律不认, 重新下载
                    bool ok = false;
                    if (want.Length > 0)
                    {
                        // Hashing reads each whole candidate, so the cheaper size and header
                        // checks run first.
                        bool eq = false; try { eq = string.Equals(Md5Helper.Compute(f, null), want, StringComparison.Ordinal); } catch { }
                        if (!eq) continue; // MD5 不一致不认领, 直接下载
                        ok = true;
                    }
                    else
                    {
                        if (File.Exists(f + ".winload-ok")) ok = true;
                    }
                    if (ok && !bestPatched) { bestSrc = f; bestLen = fi.Length; bestPatched = true; }
                    else if (ok == bestPatched && fi.Length > bestLen) { bestSrc = f; bestLen = fi.Length; }
                }
                if (bestSrc.Length == 0) return "";
                // Overwrites the target name; the source file stays where it is.
                File.Copy(bestSrc, target, true);
                // 随 wim 一起认领 .winload-ok 标记
                try { if (File.Exists(bestSrc + ".winload-ok")) File.Copy(bestSrc + ".winload-ok", target + ".winload-ok", true); } catch { }
                return target;
            }
            catch { }
            return "";
        }

        /// <summary>
        /// A cheap structural check, used where no MD5 is available or before hashing.
        /// </summary>
        private static bool WimLooksComplete(string path)
        {
            // 要求: 文件 >= 100MB + WIM 头魔数正确 + 头中记录的资源范围非零且在文件长度内
            try
            {
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists || fi.Length < 100L * 1024 * 1024) return false;
                byte[] hdr = new byte[4 * 1024];
                int n;
                using (FileStream fs = File.OpenRead(path)) { n = fs.Read(hdr, 0, hdr.Length); }
                // A shorter read cannot contain the fields checked below.
                if (n < 0xD0) return false; // 不足 208 字节
                // 魔数: "MSWIM"
                if (hdr[0] != 0x4D || hdr[1] != 0x53 || hdr[2] != 0x57 ||
                    hdr[3] != 0x49 || hdr[4] != 0x4D) return false;
                // 资源查找表的资源头(0x30): 7 字节大小 + 1 字节标志, 其后 8 字节偏移
                long resSize = BitConverter.ToInt64(hdr, 0x30) & 0x00FFFFFFFFFFFFFFL;
                // Example: an offset of 0x2F0000000 plus a size of 0x12000 must not go past the
                // file length, otherwise the file is treated as truncated.
                long resOff = BitConverter.ToInt64(hdr, 0x38);
                // Zero or negative values come from an unfinished or zeroed header.
                if (resOff <= 0 || resSize == 0) return false;
                if (resOff + resSize > fi.Length) return false;
                return true;
            }
            catch { return false; }
        }

        // 本地已存在的文件: 平台登记了 MD5 则比对, 一致才复用
        private bool ReuseWithVerify(string target, int idx, string name, string md5, string expectMd5, long len)
        {
            // Returns true to mean "reuse the file". A mismatch returns false after logging both
            // hashes and pausing 1.5 s, so the status stays visible. The only caller in this file
            // passes a non-empty expectMd5.
            string dsp = DisplayName(idx, name);
            // p is a 0..1 fraction. Example: p=0.25 with len 4 GiB reports 25% and 1 GiB done.
            Action<double> onProg = delegate(double p) {
                FireItem(idx, name, p * 100, (long)(p * len), len, 0, "", "正在校验 " + dsp + " ...");
            };
            try
            {
                FireItem(idx, name, 0, 0, len, 0, "", "正在校验 " + dsp + " ...");
                Log(name + ": 已存在, 校验中...");
                if (expectMd5.Length == 0)
                {
                    string localMd5 = Md5Helper.Compute(target, onProg);
                    Log(name + ": 已算出本地 MD5=" + localMd5 + ", 但平台未下发 MD5, 无法比对");
                    FireItem(idx, name, 100, len, len, 0, "", name + " 已就绪(平台未下发 MD5, 无法比对)");
                    Thread.Sleep(1200);
                    FireItem(idx, name, 100, len, len, 0, "", name + " 已就绪");
                    return true;
                }
                bool match = true;
                // Verify signals a mismatch by throwing, so any exception here counts as mismatch.
                try { Md5Helper.Verify(target, md5, onProg); }
                catch { match = false; }
                if (!match)
                {
                    string localMd5 = "";
                    // Hashes the file a second time just to put the local MD5 in the log.
                    try { localMd5 = Md5Helper.Compute(target, null); } catch { }
                    Log(name + ": !! 校验失败 —— 本地 MD5=" + localMd5 + " , 平台登记 MD5=" + expectMd5 + " (本地文件与平台登记的不一致)");
                    FireItem(idx, name, 100, len, len, 0, "", name + " 校验失败 ✗（与平台登记不一致）");
                    Thread.Sleep(1500);
                    return false;
                }
                Log(name + ": 校验成功(与平台登记 MD5 一致)");
                FireItem(idx, name, 100, len, len, 0, "", name + " 校验成功 ✓");
                // The pauses hold each status long enough for the UI to show it before the next
                // update.
                Thread.Sleep(1200);
                FireItem(idx, name, 100, len, len, 0, "", name + " 已就绪");
                return true;
            }
            catch (Exception ex)
            {
                Log(name + ": 校验过程异常: " + ex.Message);
                return false;
            }
        }

        // 判断文件是否打过 winload 补丁: 同名 .winload-ok 标记存在, 且其中记录的长度与当前文件长度一致
        private static bool PatchedByUs(string file, out long patchedLen)
        {
            // The marker holds '|'-separated fields; the last one is the file length recorded at
            // patch time. Example: marker "x|123456" and a 123456-byte file gives true with
            // patchedLen 123456; any other length gives false.
            patchedLen = 0;
            try
            {
                string tag = file + ".winload-ok";
                if (!File.Exists(tag)) return false;
                string[] p = File.ReadAllText(tag).Trim().Split('|');
                if (p.Length < 2) return false;
                long recLen;
                if (!long.TryParse(p[p.Length - 1].Trim(), out recLen)) return false;
                long cur = new FileInfo(file).Length;
                if (recLen != cur) return false; // 长度对不上=文件被改过
                patchedLen = cur;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes the target and its download/resume sidecars but keeps .size, .md5fail and
        /// .winload-ok. The MD5 failure count therefore survives a deleted download.
        /// </summary>
        private static void TryDeleteSidecars(string target)
        {
            try { File.Delete(target); } catch { }
            try { File.Delete(target + ".ok"); } catch { }
            try { File.Delete(target + ".aria2"); } catch { }
            try { File.Delete(target + ".kmresume"); } catch { }
            try { File.Delete(target + ".aria2err.txt"); } catch { }
        }

        private static string SizeSidecar(string target)
        {
            return target + ".size";
        }

        /// <summary>
        /// The platform's exact byte count comes first, then the .size record written after an
        /// unverified download. 0 means unknown, which forces a new download.
        /// </summary>
        private static long ResolveReuseSize(string target, string sizeText)
        {
            long platformBytes = ParseExactBytes(sizeText);
            if (platformBytes > 0) return platformBytes;
            try
            {
                string sidecar = SizeSidecar(target);
                if (File.Exists(sidecar))
                {
                    long rec;
                    if (long.TryParse(File.ReadAllText(sidecar).Trim(), out rec) && rec > 0) return rec;
                }
            }
            catch { }
            return 0L;
        }

        // 只认"精确字节数": 整文本是一个正整数, 或最后一个冒号之后是正整数(如 "Size:7070242069")。
        // 带单位的格式(如 "25 GB")一律返回 0。
        private static long ParseExactBytes(string sizeText)
        {
            // Example: "Size: 7,070,242,069" becomes "7070242069". "25 GB" becomes "25GB" after
            // spaces are removed and hits a letter, giving 0. A minus sign or a value too large
            // for long also gives 0.
            if (string.IsNullOrEmpty(sizeText)) return 0L;
            string t = sizeText.Trim();
            int c = t.LastIndexOf(':');
            if (c >= 0) t = t.Substring(c + 1);
            t = t.Replace(",", "").Replace(" ", "").Trim();
            if (t.Length == 0) return 0L;
            foreach (char ch in t) if (ch < '0' || ch > '9') return 0L;
            long v;
            return long.TryParse(t, out v) ? v : 0L;
        }

        /// <summary>
        /// Any failure is swallowed; the only cost is that a later run cannot reuse the file by
        /// size.
        /// </summary>
        private static void WriteReuseSize(string target, long len)
        {
            try
            {
                string sidecar = SizeSidecar(target);
                // Called first because the sidecar is hidden by the previous write.
                PeBoot.PrepareForOverwrite(sidecar);
                File.WriteAllText(sidecar, len.ToString());
                PeBoot.HideFile(sidecar, null, "大小记录");
            }
            catch { }
        }

        private static string Md5FailFile(string target)
        {
            return target + ".md5fail";
        }

        /// <summary>
        /// The file holds "count|md5". The count applies only while the recorded MD5 matches the
        /// current one, ignoring case, so a changed platform MD5 starts again at 0. Example:
        /// "2|ABC…" with expected "abc…" gives 2.
        /// </summary>
        private static int ReadMd5FailCount(string target, string expectMd5)
        {
            try
            {
                string f = Md5FailFile(target);
                if (!File.Exists(f)) return 0;
                string[] parts = File.ReadAllText(f).Split('|');
                if (parts.Length < 2) return 0;
                if (!string.Equals(parts[1].Trim(), expectMd5 == null ? "" : expectMd5.Trim(),
                    StringComparison.OrdinalIgnoreCase)) return 0;
                int n;
                return int.TryParse(parts[0].Trim(), out n) ? n : 0;
            }
            catch { return 0; }
        }

        private static int BumpMd5FailCount(string target, string expectMd5)
        {
            // The incremented count is returned even when saving it fails.
            int n = ReadMd5FailCount(target, expectMd5) + 1;
            try
            {
                string f = Md5FailFile(target);
                PeBoot.PrepareForOverwrite(f);
                File.WriteAllText(f, n + "|" + (expectMd5 == null ? "" : expectMd5));
                PeBoot.HideFile(f, null, "校验失败计数");
            }
            catch { }
            return n;
        }

        private static void ClearMd5FailCount(string target)
        {
            // Called after a successful verification, so the three-failure limit counts
            // consecutive failures only.
            try { string f = Md5FailFile(target); if (File.Exists(f)) File.Delete(f); } catch { }
        }

        // ============================================================
        //  单个资源的下载（含断点续传 / MD5 校验 / 备用链接）
        // ============================================================
        // idx: 0=系统镜像 1=PE 2=驱动 3=增强   md5: 平台指定的 MD5
        private void DownloadOne(int idx, string name, string dir, string file, LinkInfo links, string md5, bool essential, string aria2, string sizeText = null)
        {
            // Decides in order: resume a partial file, reuse an existing file (MD5 for any type,
            // size or header for WIMs), adopt a matching WIM from the same folder, and otherwise
            // download. Downloads use up to 3 rounds over all links with MD5 checking. An
            // essential item throws on failure; a non-essential one reports "skipped" and returns.
            _activeItem = idx;
            // A non-essential item with no links is shown as skipped instead of failing the whole
            // run.
            if (links == null || links.Links.Count == 0)
            {
                if (essential) throw new Exception(name + ": 配置中无可用下载链接");
                FireItem(idx, name, 0, 0, 0, 0, "", name + ": 配置中无此资源, 跳过");
                return;
            }
            string target = Path.Combine(dir, file);
            Directory.CreateDirectory(dir);

            // 只要 .aria2 控制文件还在(或工具自己的 .kmresume 控制文件还在)，本地文件就算不完整 → 续传
            bool partial = File.Exists(target + ".aria2") || File.Exists(target + ".kmresume");
            // A leftover .aria2 or .kmresume file marks the target as incomplete, so the reuse
            // branches below are bypassed.
            if (partial) Log(name + ": 检测到上次下载未完成, 将断点续传...");

            // 控制文件残留但本地 WIM 已完整: 清理控制文件后走下面的复用流程, 不再续传
            if (partial && File.Exists(target) && WimLooksComplete(target))
            {
                // Removing the control files lets the existing WIM go through the normal reuse
                // checks instead of resuming.
                try { File.Delete(target + ".aria2"); } catch { }
                try { File.Delete(target + ".kmresume"); } catch { }
                partial = false;
                Log(name + ": 本地文件已完整(仅残留下载控制文件), 已清理控制文件并复用, 不重新下载");
            }

            // Normalised once; an empty value means the platform gave no MD5 and switches every
            // branch below to its no-MD5 rules.
            string expectMd5 = md5 == null ? "" : md5.Trim().ToUpperInvariant();
            bool targetIsWim = IsWimTarget(target);

            // Only complete files reach this block. A non-WIM without an MD5 is not reused here
            // and falls through to a new download.
            if (!partial && File.Exists(target))
            {
                long fileLen = new FileInfo(target).Length;
                if (targetIsWim)
                {
                    // WIM: 平台登记了 MD5 则比对一致后复用; 否则按大小判断能否复用
                    if (expectMd5.Length > 0)
                    {
                        bool ok = ReuseWithVerify(target, idx, name, md5, expectMd5, fileLen);
                        if (ok) return;
                        Log(name + ": 校验失败(本地与平台登记 MD5 不一致) -> 删除本地文件并重新下载");
                        // Removing the target makes the adoption step below eligible before
                        // downloading.
                        TryDeleteSidecars(target);
                    }
                    else
                    {
                        // 没给 MD5: 用平台下发或下载时记录的大小比对本地文件长度
                        long platformSize = ResolveReuseSize(target, sizeText);
                        long localLen = 0;
                        try { localLen = new FileInfo(target).Length; } catch { }
                        // Example: the platform says "Size:7070242069" and the local file is
                        // exactly 7070242069 bytes, so it is reused without hashing.
                        if (platformSize > 0 && localLen == platformSize)
                        {
                            Log(name + ": 平台未下发 MD5, 本地大小与记录一致(" + localLen + " 字节) -> 直接复用, 不下载不校验");
                            FireItem(idx, name, 100, localLen, localLen, 0, "", name + " 已就绪");
                            return;
                        }
                        Log(name + ": 平台未下发 MD5" + (platformSize > 0 ? ", 本地大小 " + localLen + " != 记录 " + platformSize : ", 且没有大小记录") + " -> 重新下载一份(只下一次, 不校验)");
                        TryDeleteSidecars(target);
                    }
                }
                else if (expectMd5.Length > 0)
                {
                    try
                    {
                        // 非 .wim 文件: 平台提供 MD5 就比对
                        Log(name + ": 已存在, 校验中...");
                        FireItem(idx, name, 1, fileLen, fileLen, 0, "", "正在校验 " + DisplayName(idx, name) + " ...");
                        // Verify throws on mismatch, which sends control to the catch below.
                        Md5Helper.Verify(target, md5, delegate(double p) {
                            FireItem(idx, name, p * 100, fileLen, fileLen, 0, "", "正在校验 " + DisplayName(idx, name) + " ...");
                        });
                        Log(name + ": 校验成功");
                        FireItem(idx, name, 100, fileLen, fileLen, 0, "", name + " 校验成功 ✓"); Thread.Sleep(2000);
                        FireItem(idx, name, 100, fileLen, fileLen, 0, "", name + " 已就绪");
                        return; // 已存在且校验通过
                    }
                    catch
                    {
                        Log(name + ": 已存在但校验失败, 重新下载");
                        FireItem(idx, name, 0, 0, 0, 0, "", name + " 校验失败 ✗, 正在重新下载..."); Thread.Sleep(2000);
                        // Falls through to the download loop.
                        TryDeleteSidecars(target);
                    }
                }
            }

            // 本地无目标 WIM 时, 先认领同目录中与平台登记 MD5 一致的其它 WIM(复制为目标名)
            if (!partial && !File.Exists(target) && targetIsWim && expectMd5.Length > 0)
            {
                try
                {
                    // Only files whose MD5 matches qualify; errors are ignored and lead to a
                    // normal download.
                    string adopted = AdoptLocalWim(dir, target, expectMd5);
                    if (adopted.Length > 0) {
                        long adoptLen = new FileInfo(adopted).Length;
                        Log(name + ": 复用本地PE(同目录认领其它文件名的 PE -> " + Path.GetFileName(adopted) + ", " + adoptLen + " 字节, 未下载)");
                        FireItem(idx, name, 100, adoptLen, adoptLen, 0, "", name + " 已就绪");
                        return;
                    }
                } catch { }
            }
            else if (!partial && !File.Exists(target) && targetIsWim && expectMd5.Length == 0)
                Log(name + ": 平台未下发 MD5 -> 不在同目录认领本地 PE, 直接下载最新文件");

            Log(name + ": 本地未找到可用PE, 开始下载 " + name);
            bool downloaded = false;
            bool spaceWarned = false;  // 磁盘<1G 告警
            long dlLen = 0L;
            // Read before any network traffic, so a file that already failed three times stops the
            // run at once.
            int md5FailCount = ReadMd5FailCount(target, expectMd5);
            // 已连续 3 次校验失败(与平台登记 MD5 不一致)则停止下载并提示
            if (expectMd5.Length > 0 && md5FailCount >= 3)
            {
                Log(name + ": !! 已连续 " + md5FailCount + " 次校验失败(与平台登记 MD5 不一致), 按用户要求停止下载并提示");
                throw new Exception(Md5MismatchMessage);
            }
            // Each round tries the links in order until one succeeds. A round ends early with
            // continue only after an MD5 mismatch.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                downloaded = false;
                foreach (KmLink L in links.Links)
                {
                    // Empty URLs are skipped, so a list holding only empty URLs counts as a failed
                    // round.
                    if (L.Url.Length == 0) continue;
                    Log(name + ": 开始下载 " + L.Url + (attempt > 1 ? "  (第 " + attempt + " 次尝试)" : ""));
                    // The progress callback also checks the target drive's free space. Example:
                    // 0.8 GiB free warns once; 1.5 GiB changes nothing; 2.1 GiB clears the
                    // warning.
                    downloaded = Aria2Downloader.DownloadResilient(L.Url, dir, file, aria2, pi => {
                        // 顺带做磁盘<1G检查
                        try {
                            System.IO.DriveInfo drv = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(target)));
                            if (drv.IsReady) {
                                long free = drv.AvailableFreeSpace;
                                if (free < 1L<<30) {
                                    if (!spaceWarned) {
                                        spaceWarned = true;
                                        string wm = "磁盘剩余空间即将不足(剩 " + (free/1024.0/1024.0/1024.0).ToString("0.0") + " GB), 请抓紧清理!(下载不会中断)";
                                        if (Log != null) Log(wm);
                                        if (SpaceWarning != null) SpaceWarning(wm);
                                    }
                                } else if (spaceWarned && free >= (1L<<31)) { spaceWarned = false; if (SpaceWarning != null) SpaceWarning(""); }
                            }
                        } catch {}
                        FireItem(idx, name, pi.Percent, pi.BytesDone, pi.BytesTotal, pi.SpeedBps, pi.EtaText, "正在下载 " + DisplayName(idx, name));
                    }, () => IsPaused != null && IsPaused());
                    if (downloaded) break; // 第 1 条链接成功就用
                    Log(name + ": 该链接下载失败, 尝试备用链接");
                }
                // 下载成功后清理残留的错误记录与续传控制文件
                if (downloaded) { try { File.Delete(target + ".aria2err.txt"); } catch { } try { File.Delete(target + ".kmresume"); } catch { } }
                // A round where every link failed ends the method; link failures are not retried
                // across rounds.
                if (!downloaded)
                {
                    // The message points at the .aria2err.txt file next to the target for details.
                    if (essential) throw new Exception(name + " 下载失败, 请检查网络后重试\r\n(失败详情已保存到 " + target + ".aria2err.txt)");
                    FireItem(idx, name, 0, 0, 0, 0, "", name + ": 下载失败(已跳过)");
                    return;
                }

                // 下载完成: 平台登记了 MD5 则比对; 未登记时 WIM 做结构自检
                Log(name + ": 下载完成, 正在校验 MD5 ...");
                // Bytes actually on disk are used for the remaining progress reports, not the
                // downloader's total.
                dlLen = new FileInfo(target).Length;
                FireItem(idx, name, 100, dlLen, dlLen, 0, "", "正在校验 " + DisplayName(idx, name) + " ...");
                if (expectMd5.Length > 0)
                {
                    try
                    {
                        Md5Helper.Verify(target, md5, delegate(double p) {
                            FireItem(idx, name, p * 100, dlLen, dlLen, 0, "", "正在校验 " + DisplayName(idx, name) + " ...");
                        });
                        Log(name + ": 校验成功");
                        ClearMd5FailCount(target); // 校验通过 -> 清失败计数
                        FireItem(idx, name, 100, dlLen, dlLen, 0, "", name + " 校验成功 ✓"); Thread.Sleep(2000);
                    }
                    catch (Exception ex)
                    {
                        Log(name + ": 校验失败: " + ex.Message);
                        // The count is saved to disk, so failures from earlier runs add up.
                        // Example: two failures last run plus one now gives 3 and throws on the
                        // first attempt.
                        int fails = BumpMd5FailCount(target, expectMd5);
                        FireItem(idx, name, 100, dlLen, dlLen, 0, "", "✗ " + name + " 校验失败(与服务器不一致, 已连续 " + fails + "/" + 3 + " 次)"); Thread.Sleep(2000);
                        if (attempt >= 3 || fails >= 3)
                        {
                            Log(name + ": !! 连续 " + fails + " 次校验失败 -> 停止下载(不再重试下载几百 MB)");
                            FireItem(idx, name, 100, dlLen, dlLen, 0, "", "✗ " + name + ": MD5与下载文件不匹配，请联系管理员更改！");
                            throw new Exception(Md5MismatchMessage);
                        }
                        Log(name + ": 将删除刚下载的文件并重新下载(第 " + (attempt + 1) + " 次)");
                        // The .md5fail record survives this deletion, so the count carries into
                        // the next round.
                        TryDeleteSidecars(target);
                        continue; // 重新下载本文件
                    }
                    break; // MD5 校验通过
                }
                else if (targetIsWim && !WimLooksComplete(target))
                {
                    // A WIM without an MD5 that fails the header check is deleted and throws at
                    // once, with no retry round.
                    Log(name + ": 下载完成但文件不完整(非完整 WIM), 删除后重试");
                    FireItem(idx, name, 0, 0, 0, 0, "", name + " 文件不完整 ✗"); Thread.Sleep(2000);
                    TryDeleteSidecars(target);
                    throw new Exception(name + " 下载完成但文件不完整(WIM 结构自检未通过), 请重新下载");
                }
                else
                {
                    Log(name + ": 未提供 MD5 -> 不比对哈希(下载完不校验), 直接使用");
                    // Records the length so a later run can reuse this unhashed file by size.
                    WriteReuseSize(target, dlLen);
                    break;
                }
            }
            // Reached only through a break, i.e. after a successful download and check.
            FireItem(idx, name, 100, dlLen, dlLen, 0, "", name + " 已就绪");
        }

        // 逐项进度上报(只上报进度, 不写日志)
        private void FireItem(int idx, string name, double pct, long done, long total, double speed, string eta, string status)
        {
            // Progress only, no log line; each call builds a fresh ItemProgressInfo.
            if (ItemProgress == null) return;
            try { ItemProgress(new ItemProgressInfo { Index = idx, Name = name, Percent = pct, DoneBytes = done, TotalBytes = total,
                                 SpeedBps = speed, EtaText = eta, StatusText = status }); } catch { }
        }

        // —— 读平台项 ——
        private static LinkInfo PeLinks(KmConfig cfg, string key)
        {
            // Used for every resource key (PE, netdrv, oesoft), not only PE; null when cfg is null
            // or the key is absent.
            if (cfg != null && cfg.PeEntries.ContainsKey(key)) return cfg.PeEntries[key].Links;
            return null;
        }
        private static PeEntry PeEntryOf(KmConfig cfg, string key)
        {
            if (cfg != null && cfg.PeEntries.ContainsKey(key)) return cfg.PeEntries[key];
            return null;
        }
        // 优先使用平台配置中的文件名, 否则用 fallback
        private static string PeFileName(KmConfig cfg, string key, string fallback)
        {
            PeEntry e = PeEntryOf(cfg, key);
            // Platform names are sanitised with SafeFileName; an empty name falls back.
            if (e != null && e.Filename.Length > 0) return SafeFileName(e.Filename);
            return fallback;
        }

        // 平台下发的大小(用于判断本地 WIM 能否复用)
        private static string PeSizeText(KmConfig cfg, string key)
        {
            // Passes the raw platform text; ParseExactBytes later decides whether it is an exact
            // byte count.
            PeEntry e = PeEntryOf(cfg, key);
            return e != null && e.Size != null ? e.Size : null;
        }

        // ============================================================
        //  写安装计划 AutoInstall.ini（Key = Value 格式）
        // ============================================================
        private void WritePlan(string planPath, int disk, int part, PeBootResult pb)
        {
            // Builds Key=Value lines under [Plan], encodes them as GBK with ASCII as fallback,
            // seals them with KmPlanCrypto and writes the container as a Hidden+System file.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[Plan]");
            sb.AppendLine("Workspace=" + WorkspaceDir);
            sb.AppendLine("ImageFile=" + ImageFile);
            // An empty CurrentIndex is written as 1.
            sb.AppendLine("ImageIndex=" + (CurrentIndex.Length > 0 ? CurrentIndex : "1"));
            sb.AppendLine("ImageExt=" + ImageExt);
            sb.AppendLine("TargetDisk=" + disk);
            sb.AppendLine("TargetPartition=" + part);
            sb.AppendLine("WorkspaceOnSystemPartition=" + (WorkspaceOnSystem ? "1" : "0"));
            sb.AppendLine("EnableAdmin=" + (EnableAdmin ? "1" : "0"));
            sb.AppendLine("DriverFile=" + DriverFileName);
            sb.AppendLine("EnhanceFile=" + EnhanceFileName);
            sb.AppendLine("DriverDir=" + (DriverDir != null ? DriverDir : ""));
            // Needs both the option and a successful export.
            sb.AppendLine("InjectDrivers=" + (InjectNvmeUsb3 && !string.IsNullOrEmpty(DriverDir) ? "1" : "0"));
            sb.AppendLine("WipeOtherDisks=" + (WipeOtherDisks ? "1" : "0"));
            sb.AppendLine("UnattendAccount=" + (UnattendAsUser ? "User" : "Administrator"));
            // Tied to EnableAdmin, not to a separate option.
            sb.AppendLine("Unattend=" + (EnableAdmin ? "1" : "0"));
            // 格式化目标系统分区
            sb.AppendLine("Format=1");
            // The line is left out entirely when the master switch is off.
            if (OptMaster) sb.AppendLine("Optimize=1");
            for (int i = 0; i < 15; i++) {
                bool ov = OptChecks != null && OptChecks.Length > i ? OptChecks[i] : false;
                // Example: OptChecks[5] false but WipeOtherDisks true writes Opt6=1; the plan
                // always follows the dedicated flags.
                if (i == 5) ov = WipeOtherDisks; // 与 UI 开关一致兜底
                if (i == 6) ov = UnattendAsUser;
                sb.AppendLine("Opt" + (i + 1) + "=" + (ov ? "1" : "0"));
            }
            sb.AppendLine("PowerPlan=" + OptPowerPlan);
            if (pb != null)
            {
                // Written only when a PE boot result is available.
                sb.AppendLine("PeEntryGuid=" + pb.PeGuid);
                sb.AppendLine("SdiEntryGuid=" + pb.SdiGuid);
            }
            string planText = sb.ToString();
            byte[] plain;
            // 计划正文按 GBK 编码, 落盘容器封装为 KMENC1
            try { plain = Encoding.GetEncoding(936).GetBytes(planText); }
            catch { plain = Encoding.ASCII.GetBytes(planText); }
            // The nonce is derived from the key and the plaintext rather than generated
            // separately.
            byte[] key = KmPlanCrypto.StorageKey();
            byte[] nonce = KmPlanCrypto.DeriveNonce(key, plain);
            string container = KmPlanCrypto.SealText(key, plain, nonce);
            // Called first because an existing plan already carries the Hidden and System
            // attributes set below.
            PeBoot.PrepareForOverwrite(planPath);
            File.WriteAllText(planPath, container, KmPlanCrypto.ContainerEncoding);
            try { File.SetAttributes(planPath, FileAttributes.Hidden | FileAttributes.System); } catch { }
            Log("安装计划: " + planPath);
            Log("安装计划已加密封装(KMENC1, 改一个字节即被 PE 拒绝)");
        }

        // ============================================================
        //  工具
        // ============================================================
        private static string SafeFileName(string name)
        {
            // Each invalid character becomes '_' and the result is trimmed. Example: "a:b?.iso"
            // gives "a_b_.iso"; a name that is blank after trimming gives download.bin.
            if (string.IsNullOrEmpty(name)) return "download.bin";
            char[] bad = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name) sb.Append(Array.IndexOf(bad, c) >= 0 ? '_' : c);
            string r = sb.ToString().Trim();
            return r.Length > 0 ? r : "download.bin";
        }

        private void ThrowIfPaused()
        {
            // Turns a requested pause into an OperationCanceledException for the caller to catch.
            if (IsPaused != null && IsPaused()) throw new OperationCanceledException("下载已暂停");
        }
    }
}
