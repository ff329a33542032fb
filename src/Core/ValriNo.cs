/*
 * Resolves this program's release status against a remote version service, and also runs external
 * processes, forces reboot or shutdown, hashes files and picks a disk workspace. Resolve hashes
 * the running executable and reads a version list from KmApiClient's startup data or a live
 * gateway request; MatchSelf then marks the entry whose MD5 equals that hash. ResolveUpdate fills
 * a KmUpdateInfo, and DecideUpdate compares the matched version with the latest one, so it needs
 * the KmSoftVersionInfo that Resolve returned. ProcessRunner keeps its running process in a shared
 * static field so KillCurrent can stop it from another thread. Version lookups report failures
 * through Error fields, while Md5Helper.Verify and PlanWorkspace throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Reflection;

namespace ValriNo.Core
{
    /// <summary>
    /// 程序版本信息的获取、解析与更新判定。
    /// </summary>
    public static class KmSoftVersion
    {
        /// <summary>
        /// Used as the prefix of the fallback save file name in ParseUpdateInto.
        /// </summary>
        public const string PROG_NAME = "快马一键重装系统";

        /// <summary>
        /// 把版本号转成显示/下载文件名后缀。
        /// 以 "_v" 开头，数字、字母、'.'、'_'、'-' 保留，其余字符替换为 '_'。
        /// 3.0.0 → "_v3.0.0"；版本号为空时返回空
        /// </summary>
        public static string VersionFileSuffix(string version)
        {
            if (string.IsNullOrEmpty(version)) return "";
            StringBuilder sb = new StringBuilder("_v");
            foreach (char ch in version)
            {
                // Only ASCII letters and digits pass, so non-ASCII letters and spaces become '_';
                // for example "3.0 beta" gives "_v3.0_beta".
                bool safe = (ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')
                            || ch == '.' || ch == '_' || ch == '-';
                sb.Append(safe ? ch : '_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reports the entry assembly's path, byte length and lowercase hex MD5. Any failure resets
        /// every out value to empty or zero, so callers test the path or MD5 length instead of
        /// catching.
        /// </summary>
        public static void SelfFileInfo(out string path, out long size, out string md5)
        {
            path = ""; size = 0; md5 = "";
            try
            {
                Assembly asm = Assembly.GetEntryAssembly();
                if (asm == null) return;
                path = asm.Location;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) { path = ""; return; }
                FileInfo fi = new FileInfo(path); size = fi.Length;
                // FileShare.ReadWrite lets the hash open the executable even if another handle
                // already has it open for writing.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (MD5 m = MD5.Create())
                {
                    byte[] h = m.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(h.Length * 2);
                    // The "x2" format gives lowercase hex, the same case that NormalizeMd5
                    // produces for server values.
                    for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                    md5 = sb.ToString();
                }
            }
            catch { path = ""; size = 0; md5 = ""; }
        }

        /// <summary>
        /// Builds a KmSoftVersionInfo without throwing: exceptions land in Error, and only FromDict
        /// sets Ok. If a request succeeds but holds no version array, Error stays unset and only
        /// LastVersionDiag explains why.
        /// </summary>
        public static KmSoftVersionInfo Resolve()
        {
            KmSoftVersionInfo r = new KmSoftVersionInfo();
            string selfPath;
            // Writes the size and hash straight into r, so the hash is present before FromDict
            // calls MatchSelf.
            SelfFileInfo(out selfPath, out r.SelfSize, out r.SelfMd5);
            try { if (selfPath.Length > 0 && File.Exists(selfPath)) r.SelfWriteUtc = File.GetLastWriteTimeUtc(selfPath); } catch { }

            try
            {
                KmApiClient.EnableModernTls();
                KmApiClient api = new KmApiClient();
                // 优先复用启动时已拿到的 version，解析不出版本时再请求 versions
                Dictionary<string, object> v = null;
                string startupBody = KmApiClient.StartupBody;
                if (!string.IsNullOrEmpty(startupBody))
                {
                    // The startup body is parsed again here, and its root's "version" member must
                    // itself be an object to be used.
                    Dictionary<string, object> all = KmJson.Obj(KmJson.TryParse(startupBody));
                    object vv;
                    if (all != null && all.TryGetValue("version", out vv)) v = KmJson.Obj(vv);
                }
                if (v != null)
                {
                    // The startup body counts only if it carries a non-empty versions array.
                    // Otherwise the code falls through to a live request, whose body is parsed.
                    if (FromDict(v, r)) { LogRequestCount(); return r; }
                    v = null;
                }

                // dbg gathers the HTTP code, business flag, transport error and at most 220 body
                // characters for LastVersionDiag.
                KmApiResponse resp = api.Post("/api/v1/gateway", "{\"action\":\"versions\"}");
                string dbg = "HTTP=" + (resp == null ? -1 : resp.HttpCode) + " BusOk=" + (resp == null ? "?" : (resp.BusOk ? "1" : "0"))
                           + " 传输错误=[" + (resp == null ? "" : resp.TransportError) + "]"
                           + " 正文=[" + (resp == null || resp.Body == null ? "" : (resp.Body.Length > 220 ? resp.Body.Substring(0, 220) : resp.Body)) + "]";
                if (resp == null || !resp.BusOk)
                {
                    // The REST fallback replaces resp, so the checks below see only its result; an
                    // exception here becomes null and is reported as no response.
                    try { resp = api.Get(api.ClientVersionsPath()); } catch { resp = null; }
                    dbg += " || 回退REST: HTTP=" + (resp == null ? -1 : resp.HttpCode) + " BusOk=" + (resp == null ? "?" : (resp.BusOk ? "1" : "0"));
                }
                if (resp == null) { r.Error = "接口无响应"; LogVersionDiag("versions 请求失败: " + dbg); return r; }
                if (!resp.BusOk) { r.Error = resp.ErrorText(); LogVersionDiag("versions 请求失败: " + dbg); return r; }
                LogVersionDiag("versions 请求成功: " + dbg);
                // The live response body is parsed here (v is null whenever the startup data gave
                // no usable version list).
                if (v == null)
                {
                    // The whole response root is treated as the version dictionary, so the
                    // versions array must be at the top level of the body.
                    Dictionary<string, object> root = KmJson.Obj(KmJson.TryParse(resp.Body));
                    if (root == null) { r.Error = "返回内容不是合法 JSON"; LogVersionDiag("versions 解析失败: 正文=[" + (resp.Body == null ? "" : (resp.Body.Length > 300 ? resp.Body.Substring(0, 300) : resp.Body)) + "]"); return r; }
                    v = root;
                }
                if (!FromDict(v, r))
                {
                    // Logs the server's count and its key list to show which shape came back
                    // instead of a versions array.
                    LogVersionDiag("versions 解析后仍无版本数组: count=" + KmJson.Int(v, "count", 0) + " 键=" + string.Join(",", new List<string>(v.Keys).ToArray()));
                    return r;
                }
                LogVersionDiag("versions 解析成功: 条数=" + r.Versions.Count + " 最新=" + r.LatestVersion);
                return r;
            }
            catch (Exception ex) { r.Error = ex.Message; return r; }
        }

        static void LogRequestCount()
        {
            try { lock (KmApiClient.RequestActions) { } } catch { }
        }

        /// <summary>最近一次 versions 解析/请求的诊断信息</summary>
        public static string LastVersionDiag = "";

        /// <summary>
        /// Overwrites rather than appends, so only the latest message is kept.
        /// </summary>
        static void LogVersionDiag(string s)
        {
            try { LastVersionDiag = s; } catch { }
        }

        /// <summary>
        /// Returns false when versions is missing or empty, but by then LatestVersion and Count are
        /// already written into r. Entries that are not objects are skipped. Entries are appended
        /// without clearing r.Versions, and MatchSelf runs only after all of them are added.
        /// </summary>
        static bool FromDict(Dictionary<string, object> d, KmSoftVersionInfo r)
        {
            if (d == null || r == null) return false;
            r.LatestVersion = KmJson.Str(d, "latestVersion");
            r.Count = KmJson.Int(d, "count", 0);
            object arr;
            List<object> vs = d.TryGetValue("versions", out arr) ? KmJson.Arr(arr) : null;
            if (vs == null || vs.Count == 0) return false;
            for (int i = 0; i < vs.Count; i++)
            {
                Dictionary<string, object> x = KmJson.Obj(vs[i]);
                if (x == null) continue;
                KmSoftVersionEntry e = new KmSoftVersionEntry();
                e.Id = KmJson.Int(x, "id", 0);
                e.Version = KmJson.Str(x, "version");
                // Only the value 1 sets these flags; enabled defaults to 1, so an entry without
                // that key counts as enabled.
                e.IsLatest = KmJson.Int(x, "isLatest", 0) == 1;
                e.Force = KmJson.Int(x, "force", 0) == 1;
                e.DownloadUrl = KmJson.Str(x, "downloadUrl");
                e.DownloadUrlFull = KmJson.Str(x, "downloadUrlFull");
                e.PackageUrl = KmJson.Str(x, "packageUrl");
                e.PackageUrlFull = KmJson.Str(x, "packageUrlFull");
                e.Enabled = KmJson.Int(x, "enabled", 1) == 1;
                e.Downloads = KmJson.Int(x, "downloads", 0);
                e.CreatedBy = KmJson.Str(x, "createdBy");
                e.UpdatedAt = KmJson.Str(x, "updatedAt");
                e.FileSizeBytes = KmJson.Int(x, "fileSizeBytes", 0);
                // A missing or non-positive fileSizeBytes falls back to the fileSize string: "
                // 524288000 " gives 524288000, while text such as "500MB" fails TryParse and
                // leaves 0.
                if (e.FileSizeBytes <= 0)
                {
                    string fsz = KmJson.Str(x, "fileSize"); long lv;
                    if (fsz != null && long.TryParse(fsz.Trim(), out lv)) e.FileSizeBytes = lv;
                }
                e.FileSizeText = KmJson.Str(x, "fileSizeText");
                // Normalized here so MatchSelf can compare server hashes written with dashes or
                // spaces against the local hash.
                e.Md5 = NormalizeMd5(KmJson.Str(x, "md5"));
                e.Changelog = KmJson.Str(x, "changelog");
                e.PublishedAt = KmJson.Str(x, "publishedAt");
                r.Versions.Add(e);
            }
            MatchSelf(r);
            r.Ok = true;
            return true;
        }

        /// <summary>把一份 update 字典解析进已有的 KmUpdateInfo。</summary>
        public static bool ParseUpdateInto(Dictionary<string, object> d, KmUpdateInfo target, KmSoftVersionInfo ver)
        {
            // Returns false only for a null dictionary or target; every other field gets defaults
            // from KmJson when keys are absent.
            if (d == null || target == null) return false;
            target.ServerHasUpdate = KmJson.Int(d, "hasUpdate", 0) == 1;
            target.UpdateReason = KmJson.Str(d, "updateReason");
            target.LatestVersion = KmJson.Str(d, "latestVersion");
            // The full URL is preferred, and the plain URL is used when the full one is empty. The
            // package URL below follows the same order.
            target.DownloadUrl = KmJson.Str(d, "downloadUrlFull"); if (target.DownloadUrl.Length == 0) target.DownloadUrl = KmJson.Str(d, "downloadUrl");
            target.PackageUrl = KmJson.Str(d, "packageUrlFull"); if (target.PackageUrl.Length == 0) target.PackageUrl = KmJson.Str(d, "packageUrl");
            // The file name comes from the package URL first and from the download URL only when
            // that yields nothing.
            target.PackageFileName = FileNameFromUrl(target.PackageUrl);
            if (target.PackageFileName.Length == 0) target.PackageFileName = FileNameFromUrl(target.DownloadUrl);
            target.FileSizeBytes = KmJson.Int(d, "fileSizeBytes", 0);
            if (target.FileSizeBytes <= 0) { string fsz = KmJson.Str(d, "fileSize"); long lv; if (fsz != null && long.TryParse(fsz.Trim(), out lv)) target.FileSizeBytes = lv; }
            target.FileSizeText = KmJson.Str(d, "fileSizeText");
            target.Md5 = NormalizeMd5(KmJson.Str(d, "md5"));
            target.Changelog = KmJson.Str(d, "changelog");
            target.Force = KmJson.Int(d, "force", 0) == 1;
            target.Message = KmJson.Str(d, "message");
            target.PublishedAt = KmJson.Str(d, "publishedAt");
            target.BestDownloadUrl = target.PackageUrl.Length > 0 ? target.PackageUrl : target.DownloadUrl;
            // With no file name in either URL and LatestVersion "3.1.0", the name becomes
            // PROG_NAME + "_v3.1.0.exe"; an empty version gives PROG_NAME + ".exe".
            target.SaveFileName = target.PackageFileName.Length > 0 ? target.PackageFileName : (PROG_NAME + VersionFileSuffix(target.LatestVersion) + ".exe");
            target.Ok = true;
            return true;
        }

        /// <summary>判定 HasUpdate：当前版本未识别或与最新版本不同即视为有更新</summary>
        public static void DecideUpdate(KmUpdateInfo u, KmSoftVersionInfo ver)
        {
            if (u == null) return;
            u.CurrentVersion = ver != null ? ver.MatchedVersion : "";
            bool recognized = !string.IsNullOrEmpty(u.CurrentVersion);
            // The "\x01" value makes an unrecognized build never equal the latest version, so any
            // non-empty LatestVersion then means an update. ServerHasUpdate is not consulted.
            // Matched "3.0.0" against latest "3.1.0" gives true, and an empty latest gives false.
            // The comparison is ordinal, so "3.1" and "3.1.0" count as different.
            if (u.LatestVersion.Length > 0 && !string.Equals(recognized ? u.CurrentVersion : "\x01", u.LatestVersion, StringComparison.Ordinal)) u.HasUpdate = true;
            else u.HasUpdate = false;
        }

        /// <summary>
        /// Clears the previous match first so a repeated call cannot keep a stale result. The first
        /// entry whose MD5 equals SelfMd5, ignoring case, wins; an empty SelfMd5 leaves the build
        /// unrecognized.
        /// </summary>
        public static void MatchSelf(KmSoftVersionInfo r)
        {
            if (r == null) return;
            r.Matched = null; r.MatchedVersion = ""; r.IsLatest = false;
            if (r.SelfMd5 == null || r.SelfMd5.Length == 0) return;
            for (int i = 0; i < r.Versions.Count; i++)
            {
                KmSoftVersionEntry e = r.Versions[i];
                if (e == null) continue;
                if (e.Md5 == null || e.Md5.Length == 0) continue;
                if (e.Md5.Length != 0 && string.Equals(e.Md5, r.SelfMd5, StringComparison.OrdinalIgnoreCase))
                {
                    r.Matched = e; r.MatchedVersion = e.Version; r.IsLatest = e.IsLatest;
                    return;
                }
            }
        }

        /// <summary>优先取启动时已获取的 version 更新信息，取不到时再请求接口</summary>
        public static KmUpdateInfo ResolveUpdate(KmSoftVersionInfo ver)
        {
            KmUpdateInfo u = new KmUpdateInfo();
            try
            {
                Dictionary<string, object> st = KmApiClient.StartupDict;
                object versionObj;
                Dictionary<string, object> v;
                if (st != null && st.TryGetValue("version", out versionObj))
                {
                    v = KmJson.Obj(versionObj);
                    // The startup "version" object is used only if it has a hasUpdate key;
                    // otherwise a live "version" request is made.
                    if (v != null && v.ContainsKey("hasUpdate") && ParseUpdateInto(v, u, ver)) { DecideUpdate(u, ver); return u; }
                }
                KmApiClient.EnableModernTls();
                KmApiClient api = new KmApiClient();
                KmApiResponse resp = api.Post("/api/v1/gateway", "{\"action\":\"version\"}");
                // Unlike Resolve, this path has no REST fallback when the gateway call fails.
                if (resp == null || !resp.BusOk) { u.Error = resp == null ? "接口无响应" : resp.ErrorText(); return u; }
                Dictionary<string, object> d = KmJson.Obj(KmJson.TryParse(resp.Body));
                if (d == null) { u.Error = "返回内容不是合法 JSON"; return u; }
                if (!ParseUpdateInto(d, u, ver)) return u;
                DecideUpdate(u, ver);
                return u;
            }
            catch (Exception ex) { u.Error = ex.Message; return u; }
        }

        /// <summary>
        /// Drops the query and fragment, keeps the text after the last '/', and percent-decodes it;
        /// ".../pkg/a%20b.zip?x=1#f" gives "a b.zip". A name without a dot gives "" so callers fall
        /// back to another name.
        /// </summary>
        public static string FileNameFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            try
            {
                int q = url.IndexOf('?'); if (q >= 0) url = url.Substring(0, q);
                int hh = url.IndexOf('#'); if (hh >= 0) url = url.Substring(0, hh);
                int slash = url.LastIndexOf('/');
                string name = slash >= 0 ? url.Substring(slash + 1) : url;
                try { name = Uri.UnescapeDataString(name); } catch { }
                if (name.Length == 0 || name.IndexOf('.') < 0) return "";
                return name;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Removes '-', spaces and tabs and lowercases the rest; other characters are kept, so
        /// "AB-CD EF" gives "abcdef".
        /// </summary>
        public static string NormalizeMd5(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(32);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '-' || ch == ' ' || ch == '\t') continue;
                sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Appends lines under a lock because the output and error handlers can run on different
    /// threads. Run sets ExitCode to -1 on timeout or an unreadable code, -2 when the process did
    /// not start, and -3 on an exception.
    /// </summary>
    public class ProcResult
    {
        public int ExitCode;
        StringBuilder _out = new StringBuilder();
        public void Append(string line) { lock (this) { _out.AppendLine(line); } }
        public string OutputText { get { lock (this) { return _out.ToString(); } } }
    }

    /// <summary>统一的外部进程执行器: 捕获 stdout/stderr(按 OEM 代码页解码) 并可实时回调</summary>
    public static class ProcessRunner
    {
        static readonly object LockObj = new object();
        /// <summary>
        /// Only one process is tracked, so a Run started while another is active replaces the
        /// reference.
        /// </summary>
        public static Process CurrentProcess = null;

        /// <summary>
        /// Kills whichever process Run most recently started and has not yet released; that Run
        /// then returns the killed process's exit code.
        /// </summary>
        public static void KillCurrent()
        {
            lock (LockObj) { if (CurrentProcess != null) { try { CurrentProcess.Kill(); } catch { } } }
        }

        /// <summary>
        /// Decodes both streams with codepage 936 by default and sends each line to onLine,
        /// ignoring its exceptions. A timeoutMs of 0 waits without limit.
        /// </summary>
        public static ProcResult Run(string fileName, string arguments, Action<string> onLine = null, int timeoutMs = 0, int codepage = 936)
        {
            ProcResult r = new ProcResult();
            Process p = null;
            try
            {
                p = new Process();
                p.StartInfo.FileName = fileName;
                p.StartInfo.Arguments = arguments;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                // If the code page is unavailable, the default stream encoding is kept.
                try { p.StartInfo.StandardOutputEncoding = Encoding.GetEncoding(codepage); } catch { }
                try { p.StartInfo.StandardErrorEncoding = Encoding.GetEncoding(codepage); } catch { }
                DataReceivedEventHandler handler = delegate(object s, DataReceivedEventArgs e)
                {
                    // A null Data marks the end of a stream and is not recorded.
                    if (e.Data == null) return;
                    r.Append(e.Data);
                    if (onLine != null) { try { onLine(e.Data); } catch { } }
                };
                p.OutputDataReceived += handler;
                p.ErrorDataReceived += handler;
                if (!p.Start()) { r.ExitCode = -2; r.Append("无法启动: " + fileName); return r; }
                lock (LockObj) { CurrentProcess = p; }
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (timeoutMs > 0 && !p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    // Waits again after Kill so the process has fully exited before ExitCode is
                    // set and the finally block disposes it.
                    p.WaitForExit();
                    r.ExitCode = -1;
                    r.Append("进程执行超时, 已终止: " + fileName);
                    return r;
                }
                // The parameterless WaitForExit also waits for the asynchronous output handlers to
                // finish, so OutputText is complete when Run returns.
                p.WaitForExit();
                try { r.ExitCode = p.ExitCode; } catch { r.ExitCode = -1; }
            }
            catch (Exception ex)
            {
                r.ExitCode = -3;
                r.Append("执行失败(" + fileName + "): " + ex.Message);
            }
            finally
            {
                // Clears the shared field only if it still refers to this process, leaving a newer
                // Run's process in place.
                lock (LockObj) { if (CurrentProcess == p) CurrentProcess = null; }
                if (p != null) { try { p.Dispose(); } catch { } }
            }
            return r;
        }

        const uint EWX_LOGOFF = 0x00000000;
        const uint EWX_SHUTDOWN = 0x00000001;
        const uint EWX_REBOOT = 0x00000002;
        const uint EWX_FORCE = 0x00000004;
        const uint EWX_POWEROFF = 0x00000008;
        const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        const uint TOKEN_QUERY = 0x0008;
        const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        /// <summary>
        /// With Pack = 1 and the LUID as one 64-bit field, the count, LUID and attributes sit at
        /// offsets 0, 4 and 12, matching the native single-entry layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TOKEN_PRIVILEGES { public uint PrivilegeCount; public long Luid; public uint Attributes; }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint uFlags, uint dwReason);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Any failure is ignored; ExitWindowsEx may then fail, and the callers fall back to
        /// shutdown.exe.
        /// </summary>
        private static void EnableShutdownPrivilege()
        {
            try
            {
                IntPtr tok; if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out tok)) return;
                try
                {
                    long luid; if (!LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, out luid)) return;
                    TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES(); tp.PrivilegeCount = 1; tp.Luid = luid; tp.Attributes = SE_PRIVILEGE_ENABLED;
                    AdjustTokenPrivileges(tok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                }
                finally { CloseHandle(tok); }
            }
            catch { }
        }

        /// <summary>
        /// Tries a forced ExitWindowsEx reboot first. A true result from the fallback means only
        /// that shutdown.exe was started.
        /// </summary>
        public static bool RebootNow()
        {
            EnableShutdownPrivilege();
            if (ExitWindowsEx(EWX_REBOOT | EWX_FORCE, 0)) return true;
            try { ProcessStartInfo si = new ProcessStartInfo("shutdown.exe", "/r /t 0 /f"); si.UseShellExecute = false; si.CreateNoWindow = true; si.WindowStyle = ProcessWindowStyle.Hidden; Process.Start(si); return true; } catch { }
            return false;
        }

        /// <summary>
        /// Powers off with the same order as RebootNow: a forced ExitWindowsEx first, then
        /// shutdown.exe.
        /// </summary>
        public static bool ShutdownNow()
        {
            EnableShutdownPrivilege();
            if (ExitWindowsEx(EWX_SHUTDOWN | EWX_POWEROFF | EWX_FORCE, 0)) return true;
            try { ProcessStartInfo si = new ProcessStartInfo("shutdown.exe", "/s /t 0 /f"); si.UseShellExecute = false; si.CreateNoWindow = true; si.WindowStyle = ProcessWindowStyle.Hidden; Process.Start(si); return true; } catch { }
            return false;
        }
    }

    public static class Md5Helper
    {
        /// <summary>
        /// Reads 1 MiB chunks and reports done/total after each one, skipping reports for empty
        /// files. Returns uppercase hex without dashes, unlike the lowercase hash from
        /// SelfFileInfo.
        /// </summary>
        public static string Compute(string file, Action<double> progress = null)
        {
            using (FileStream fs = File.OpenRead(file))
            using (MD5 md5 = MD5.Create())
            {
                byte[] buf = new byte[1024 * 1024];
                long total = fs.Length; long done = 0;
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    done += n;
                    md5.TransformBlock(buf, 0, n, null, 0);
                    if (progress != null && total > 0) progress((double)done / total);
                }
                // Finishing with an empty block completes the hash so that md5.Hash can be read.
                md5.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(md5.Hash).Replace("-", "");
            }
        }

        /// <summary>
        /// A blank expected value skips the check. The value is only trimmed and uppercased, so it
        /// must be plain hex to match Compute; a mismatch throws with both values in the message.
        /// </summary>
        public static void Verify(string file, string expected, Action<double> progress = null)
        {
            string exp = (expected == null ? "" : expected.Trim()).ToUpperInvariant();
            if (exp.Length == 0) return;
            string actual = Compute(file, progress);
            if (!actual.Equals(exp, StringComparison.Ordinal))
                throw new Exception("MD5 校验失败!\r\n期望: " + exp + "\r\n实际: " + actual + "\r\n文件可能损坏或不完整, 请重新下载。");
        }
    }

    public static class Workspace
    {
        /// <summary>
        /// The root of the Windows folder's drive, for example "C:\\".
        /// </summary>
        public static string SystemRoot { get { return Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); } }

        /// <summary>
        /// Chooses the ready fixed non-system drive with the most free space that still holds
        /// needBytes plus 1 GiB, and creates a ValriNo folder there. Otherwise it uses the system
        /// drive or throws. For an 8 GiB need, 9 GiB free is required; with D: at 20 GiB and E: at
        /// 50 GiB, E: is chosen.
        /// </summary>
        public static string PlanWorkspace(long needBytes, out bool onSystemPartition, Action<string> log)
        {
            string sys = SystemRoot;
            DriveInfo best = null;
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                if (d.DriveType != DriveType.Fixed) continue;
                if (string.Equals(Path.GetPathRoot(d.Name), sys, StringComparison.OrdinalIgnoreCase)) continue;
                if (!d.IsReady) continue;
                if (d.AvailableFreeSpace < needBytes + (long)1024 * 1024 * 1024) continue;
                if (best == null || d.AvailableFreeSpace > best.AvailableFreeSpace) best = d;
            }
            if (best != null)
            {
                onSystemPartition = false;
                string dir = Path.Combine(best.Name, "ValriNo");
                if (log != null) log("工作目录: " + dir + " (非系统分区)");
                Directory.CreateDirectory(dir);
                return dir;
            }
            DriveInfo sysDrv = new DriveInfo(sys);
            if (!sysDrv.IsReady || sysDrv.AvailableFreeSpace < needBytes + (long)1024 * 1024 * 1024)
                throw new Exception("可用磁盘空间不足, 至少需要 " + Math.Ceiling(needBytes / 1024.0 / 1024 / 1024 + 1) + " GB 剩余空间。");
            onSystemPartition = true;
            string d2 = Path.Combine(sys, "ValriNo");
            if (log != null) log("警告: 未找到合适的非系统分区, 将使用系统分区 " + d2 + " 存放镜像(PE中会自动转移到临时分区)");
            Directory.CreateDirectory(d2);
            return d2;
        }

        /// <summary>
        /// Takes the first number before a "G", adds 4 GiB, and keeps a floor of 8 GiB. "5.2 GB"
        /// gives 9.2 GiB, while "3G", "700MB" or null give 8 GiB.
        /// </summary>
        public static long EstimateNeedBytes(string sizeText)
        {
            long min = (long)8 * 1024 * 1024 * 1024;
            if (sizeText != null)
            {
                Match m = Regex.Match(sizeText, @"([\d.]+)\s*G");
                double g;
                if (m.Success && double.TryParse(m.Groups[1].Value, out g))
                {
                    long n = (long)((g + 4) * 1024 * 1024 * 1024);
                    if (n < min) return min;
                    return n;
                }
            }
            return min;
        }

        /// <summary>
        /// Uses the SystemDrive letter, or 'C' if it is missing or not A–Z, and asks VolumeDiskInfo
        /// first. The diskpart fallback finds only disk and partition, so sizeBytes stays 0 on that
        /// path.
        /// </summary>
        public static bool GetSystemPartitionInfo(out int disk, out int partition, out long sizeBytes)
        {
            disk = 0; partition = 0; sizeBytes = 0;
            string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
            char letter = 'C';
            if (systemDrive != null && systemDrive.Length >= 1) { char c = char.ToUpperInvariant(systemDrive[0]); if (c >= 'A' && c <= 'Z') letter = c; }
            if (VolumeDiskInfo.GetVolumeInfo(letter, out disk, out partition, out sizeBytes)) return true;
            // 卷信息查询失败时, 回退到 diskpart 文本解析
            disk = 0; partition = 0; sizeBytes = 0;
            string diskpartScript = Path.Combine(Path.GetTempPath(), "km_dp.txt");
            // The script selects the system volume and prints its details, which name the disk and
            // partition holding it.
            File.WriteAllText(diskpartScript, "select volume " + letter + "\r\ndetail volume\r\nexit\r\n");
            ProcResult r = ProcessRunner.Run("diskpart.exe", "/s \"" + diskpartScript + "\"", null, 0, 936);
            string txt = r.OutputText;
            // The first pattern expects disk and partition on one line and the second across two
            // lines, in the Chinese or English diskpart output.
            Match m = Regex.Match(txt, @"(?:磁盘|Disk)\s+(\d+)[^\r\n]*?(?:分区|Partition)\s+(\d+)", RegexOptions.IgnoreCase);
            if (m.Success) { disk = int.Parse(m.Groups[1].Value); partition = int.Parse(m.Groups[2].Value); return true; }
            Match m2 = Regex.Match(txt, @"(?:磁盘|Disk)\s+(\d+)\s*\r?\n\s*(?:分区|Partition)\s+(\d+)", RegexOptions.IgnoreCase);
            if (m2.Success) { disk = int.Parse(m2.Groups[1].Value); partition = int.Parse(m2.Groups[2].Value); return true; }
            return false;
        }
    }

    /// <summary>
    /// The text fields start empty so readers need no null checks.
    /// </summary>
    public class DownloadProgressInfo
    {
        public double Percent;
        public long BytesDone;
        public long BytesTotal;
        public double SpeedBps;
        public string EtaText = "";
        public string StatusText = "";
    }
}
