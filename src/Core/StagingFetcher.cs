/*
 * Queues resources before Start and then fetches them one at a time on a single background thread
 * into a staging directory. Each queued StagingSpec gets a StagedResult object up front. Work
 * later fills that object in place, so Get, All, ReadyBytes and PendingCount can be called at any
 * time and see live progress. AddLocal registers results that need no download, and the worker
 * skips those specs. _specs, _localSpecs and _results are shared between callers and the worker
 * under _lk. _running counts worker threads that have not yet finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ValriNo.Core
{
    // 下载暂存（互不干扰的后台下载队列）
    //
    // 本类的作用：在后台按顺序把资源预先下载到暂存目录备用，让下载和安装同时进行。
    //
    // 职责边界：
    //   * 本类只做「下载 → 把结果放到一个已知的本地路径上」，不复制到任何盘符；
    //   * 调用方按结果里的 LocalPath 取文件。

    // 一项暂存任务。由调用方填好再交给 StagingFetcher。
    // 优先级：LocalPath > Os > Links > ConfigKey
    public class StagingSpec
    {
        // 结果分发的键（同一批里唯一）。
        public string Key = "";

        // 卡片标题（界面显示用）
        public string Card = "";

        // 保存到暂存目录下的文件名
        public string FileName = "";

        // 已知的本地路径。若文件已存在则直接使用。
        public string LocalPath = "";

        // 任选其一：
        // 1) 系统镜像
        public OsEntry Os;

        // 2) 工具文件的下载链接
        public LinkInfo Links;

        // 3) 配置中的资源键
        public string ConfigKey = "";
    }

    // 暂存完成后的结果
    public class StagedResult
    {
        public bool Downloaded;   // 本次是否真的下载了（false = 复用已存在的本地文件）
        /// <summary>
        /// Success is judged only by a non-empty LocalPath. On failure LocalPath stays "" and Note
        /// carries the reason.
        /// </summary>
        public bool Ok { get { return LocalPath != null && LocalPath.Length > 0; } }
        public string Key = "";
        public string Card = "";
        public string LocalPath = "";
        public string Note = "";  // 说明（失败原因等）
    }

    /// <summary>
    /// Add and AddLocal are meant to be called before Start. Wait blocks until the worker ends or a
    /// deadline passes.
    /// </summary>
    public class StagingFetcher
    {
        private readonly KmConfig _cfg;
        private readonly string _stageDir;
        private readonly Action<string> _log;

        // 进度回调 (key, card, pct%, 速度B/s, 状态)
        // 供界面按工具显示独立进度条
        private readonly Action<string, string, int, long, string> _progress;

        private readonly List<StagingSpec> _specs = new List<StagingSpec>();
        /// <summary>
        /// Keys are compared case-insensitively, so "Res1" and "res1" share one entry, and the
        /// later registration replaces the earlier result.
        /// </summary>
        private readonly Dictionary<string, StagedResult> _results = new Dictionary<string, StagedResult>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Thread> _threads = new List<Thread>();
        // AddLocal 登记的项: 结果已定, 工作线程不再下载
        private readonly HashSet<StagingSpec> _localSpecs = new HashSet<StagingSpec>();
        private readonly object _lk = new object();
        private bool _started;
        /// <summary>
        /// Raised in Start before the threads run and lowered in each thread's finally, so Running
        /// reads 0 only after the worker has exited.
        /// </summary>
        private int _running;

        // stageDir：暂存根目录，文件放在其下；进度回调可为 null
        public StagingFetcher(KmConfig cfg, string stageDir, Action<string> log,
            Action<string, string, int, long, string> progress)
        {
            _cfg = cfg;
            _stageDir = stageDir;
            _log = log;
            _progress = progress;
        }

        /// <summary>
        /// Exceptions from the log and progress callbacks are swallowed, so a failing UI handler
        /// cannot abort a download.
        /// </summary>
        private void L(string s) { if (_log != null) try { _log(s); } catch {} }
        private void P(string key, string card, int pct, long speed, string status)
        {
            if (_progress != null) try { _progress(key, card, pct, speed, status); } catch {}
        }

        // 加入暂存队列（启动前加入）
        public void Add(StagingSpec s)
        {
            if (s == null) return;
            // The default key comes from the count before this spec is added. With two specs
            // queued, the next unnamed one becomes "res3".
            if (string.IsNullOrEmpty(s.Key)) s.Key = "res" + (_specs.Count + 1);
            if (string.IsNullOrEmpty(s.Card)) s.Card = s.Key;

            lock (_lk)
            {
                _specs.Add(s);
                // The result is created now, so Get returns a non-null pending entry (Ok false)
                // before the worker reaches it. Work mutates this same instance.
                var r = new StagedResult { Key = s.Key, Card = s.Card };
                _results[s.Key] = r;
            }
        }

        public int Count { get { lock (_lk) return _specs.Count; } }

        // 直接登记一条【已经准备好】的结果，不再下载。
        public void AddLocal(StagingSpec s, StagedResult r)
        {
            if (s == null) return;
            if (r == null) return;
            if (string.IsNullOrEmpty(s.Key)) s.Key = "res" + (_specs.Count + 1);
            if (string.IsNullOrEmpty(s.Card)) s.Card = s.Key;
            if (string.IsNullOrEmpty(r.Key)) r.Key = s.Key;
            if (string.IsNullOrEmpty(r.Card)) r.Card = s.Card;
            lock (_lk)
            {
                _specs.Add(s);
                // The result is stored exactly as given, with no check that its file exists, and
                // the worker will not process this spec.
                _localSpecs.Add(s);
                _results[s.Key] = r;
            }
            L("暂存 " + s.Key + ": 登记既有结果 -> " + (r.Ok ? r.LocalPath : "未取得(" + r.Note + ")"));
        }

        public int Running { get { return Thread.VolatileRead(ref _running); } }

        public void Start()
        {
            lock (_lk)
            {
                // Calling Start again does nothing.
                if (_started) return;
                _started = true;
                // 串行：在一个后台线程里按加入顺序逐个完成。
                var serialTh = new Thread(() =>
                {
                    // The loop reads _specs and _localSpecs without taking _lk and uses the list's
                    // current count on each pass. The finally lowers _running even if Work throws.
                    try
                    {
                        for (int i = 0; i < _specs.Count; i++)
                            if (!_localSpecs.Contains(_specs[i])) Work(_specs[i]);
                    }
                    finally { Interlocked.Decrement(ref _running); }
                });
                serialTh.IsBackground = true;
                serialTh.Name = "stage-serial";
                _threads.Add(serialTh);
            }

            // Incrementing before starting any thread keeps Running from briefly reading 0 while
            // the worker is already live.
            foreach (var th in _threads) Interlocked.Increment(ref _running);
            foreach (var th in _threads) th.Start();

            L("串行暂存: 已启动 1 个下载线程(共 " + _specs.Count + " 项, 逐个下载+效验)");
        }

        private void Work(StagingSpec spec)
        {
            StagedResult r;
            // If no result is registered for the key, a detached object is filled instead, and
            // callers never see it.
            lock (_lk) _results.TryGetValue(spec.Key, out r);
            if (r == null) r = new StagedResult();
            try
            {
                if (!Directory.Exists(_stageDir)) Directory.CreateDirectory(_stageDir);

                // 0) 本地路径优先：文件已存在则直接使用。
                if (!string.IsNullOrEmpty(spec.LocalPath) && File.Exists(spec.LocalPath))
                {
                    r.LocalPath = spec.LocalPath;
                    r.Downloaded = false;
                    r.Note = "复用本地文件";
                    L("暂存 " + spec.Key + ": 复用本地 " + spec.LocalPath);
                    P(spec.Key, spec.Card, 100, 0, "就绪(本地)");
                    return;
                }

                var eng = new InstallEngine();
                // Downloads here ignore the install flow's pause state.
                eng.IsPaused = () => false; // 不受安装流程的暂停控制
                eng.Log = s => L(spec.Key + " " + s);

                // 绑定进度
                var card = spec.Card; var key = spec.Key;
                eng.ItemProgress = ip =>
                {
                    if (ip == null) return;
                    // Percent and speed are truncated to whole numbers.
                    P(key, card, (int)ip.Percent, (long)ip.SpeedBps, ip.StatusText);
                };

                string got = "";
                // Only the first set source is used, in the order Os, Links, ConfigKey.
                if (spec.Os != null)
                {
                    eng.SystemTitle = spec.Os.Title;
                    // Only this branch catches its exception locally. Exceptions from the other
                    // two branches reach the outer catch, which also records the message in Note.
                    try { got = eng.DownloadOsTo(_cfg, spec.Os, _stageDir, spec.FileName); }
                    catch (Exception ex) { r.Note = ex.Message; L(spec.Key + " 系统镜像下载异常: " + ex); }
                }
                else if (spec.Links != null)
                {
                    got = eng.DownloadLinksTo(spec.Links, _stageDir, spec.FileName, spec.Card);
                }
                else if (!string.IsNullOrEmpty(spec.ConfigKey))
                {
                    eng.PeKey = spec.ConfigKey;
                    got = eng.DownloadResourceTo(_cfg, spec.ConfigKey, _stageDir, spec.FileName, spec.Card);
                }
                else { r.Note = "既没有 ConfigKey 也没有 Links"; L("暂存 " + spec.Key + ": " + r.Note); return; }

                // A returned path counts as success only if the file exists. Otherwise Note keeps
                // any earlier message or gets a default one.
                if (!string.IsNullOrEmpty(got) && File.Exists(got))
                {
                    r.LocalPath = got;
                    r.Downloaded = true;
                    P(spec.Key, spec.Card, 100, 0, "已就绪");
                    L("暂存 " + spec.Key + ": 已就绪 -> " + got);
                }
                else
                {
                    if (string.IsNullOrEmpty(r.Note)) r.Note = "未取得(配置无此资源或下载失败)";
                    L("暂存 " + spec.Key + ": " + r.Note);
                }
            }
            catch (Exception e) { r.Note = e.Message; L("暂存 " + spec.Key + " 异常: " + e); }
        }

        // 等待所有暂存线程结束。timeoutMs=0 表示一直等。
        // 返回 true = 全部完成；false = 超时仍未完成（线程仍在跑，下载不断）
        public bool Wait(int timeoutMs)
        {
            List<Thread> ths;
            lock (_lk) ths = new List<Thread>(_threads);

            // A single deadline in milliseconds since the Unix epoch is shared by all threads.
            // With timeoutMs 5000 it is now + 5000.
            long end = timeoutMs > 0 ? (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds + timeoutMs : 0;

            bool allDone = true;
            foreach (var th in ths)
            {
                if (th == null) continue;
                // Any timeoutMs of 0 or less, including negative values, waits with no limit.
                if (timeoutMs <= 0) th.Join();
                else
                {
                    long left = end - (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                    // Once the deadline has passed, each remaining thread is counted as unfinished
                    // without being joined.
                    if (left <= 0) { allDone = false; continue; }
                    // The remaining time is clamped because Join takes an int.
                    if (!th.Join((int)Math.Min(left, int.MaxValue))) allDone = false;
                }
            }
            return allDone;
        }

        public bool Wait()
        {
            return Wait(0);
        }

        // 精确查某条结果；若尚未完成则对应线程会继续跑，查到的是当前状态
        public StagedResult Get(string key)
        {
            StagedResult r;
            lock (_lk)
            {
                // An unknown key returns null. The returned object is live and may still change
                // while the worker runs.
                _results.TryGetValue(key, out r);
                return r;
            }
        }

        // 所有结果（完成后取）
        public List<StagedResult> All()
        {
            var list = new List<StagedResult>();
            lock (_lk)
            {
                // Results come back in registration order as the same instances Work mutates. With
                // duplicate keys, the same result appears once per spec.
                foreach (var s in _specs)
                {
                    StagedResult r;
                    if (_results.TryGetValue(s.Key, out r) && r != null) list.Add(r);
                }
            }
            return list;
        }

        // 已完成部分的总大小（估算进度用）
        public long ReadyBytes()
        {
            long n = 0;
            foreach (var r in All())
            {
                if (!r.Ok) continue;
                // Files that cannot be read are skipped, so the total reflects the files readable
                // right now.
                try { n += new FileInfo(r.LocalPath).Length; } catch {}
            }
            return n;
        }

        public int PendingCount()
        {
            int n = 0;
            // Counts both failed items and items not yet processed, without telling them apart.
            foreach (var r in All()) if (!r.Ok) n++;
            return n;
        }
    }
}
