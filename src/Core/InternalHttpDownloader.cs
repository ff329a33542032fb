/*
 * Downloads a URL to a file over HttpWebRequest with resume support and no external process. The
 * resume offset comes from a .kmresume marker holding a byte count, or else from the existing file
 * length, is capped at the file's real length, and is sent as a Range header. A 206 reply appends
 * at that offset, while any other reply rewrites the file from byte 0. Each attempt first reads up
 * to 8 KB to spot an HTML page, may take a cookie from a document.cookie assignment and retry with
 * it, then streams to disk and reports progress every 200 ms. Up to five attempts are made, with a
 * pausable 10-second countdown between them.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ValriNo.Core
{
    /// <summary>
    /// 纯 .NET 弹性 HTTP 下载器：不依赖外部进程。
    /// - HTTP Range 断点续传 + .kmresume 标记
    /// - 服务器忽略 Range(200) 时自动截断重下
    /// - 网络错误自动重试 5 次，支持暂停
    /// - 处理 JS cookie 验证页
    /// </summary>
    public static class InternalHttpDownloader
    {
        /// <summary>
        /// Convenience overload that discards the rangeHonored result.
        /// </summary>
        public static bool Download(string url, string outPath,
            Action<DownloadProgressInfo> progress, Func<bool> isPaused, out string err)
        {
            bool ignore;
            return Download(url, outPath, progress, isPaused, out err, out ignore);
        }

        /// <summary>
        /// rangeHonored: 服务器返回 206（本次实际使用了 HTTP Range 续传）时为 true。
        /// </summary>
        public static bool Download(string url, string outPath,
            Action<DownloadProgressInfo> progress, Func<bool> isPaused, out string err, out bool rangeHonored)
        {
            err = "";
            rangeHonored = false;
            string cookie = "";
            bool clientGotCookie = false;

            // Sets the process-wide protocol set. If the runtime rejects this combination, the
            // exception is ignored and the previous setting stays.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }

            try
            {
                string marker = outPath + ".kmresume";
                long existing = 0;
                // An unreadable or non-numeric marker resets the offset to 0, which then falls
                // back to the file length.
                if (File.Exists(marker))
                {
                    try { existing = long.Parse(File.ReadAllText(marker).Trim()); }
                    catch { existing = 0; }
                }
                if (existing <= 0 && File.Exists(outPath))
                    existing = new FileInfo(outPath).Length;
                if (existing < 0) existing = 0;

                // 安全: 断点大小不能超过磁盘上实际文件长度
                if (existing > 0)
                {
                    // For example, a marker of 5000000 with a 4000000-byte file resumes at
                    // 4000000, and a marker with no output file resumes at 0.
                    if (File.Exists(outPath)) existing = Math.Min(existing, new FileInfo(outPath).Length);
                    else existing = 0;
                }

                Exception lastEx = null;
                // Try 0 runs at once, and tries 1 to 4 each follow a countdown. A continue after
                // picking up a cookie also uses up one of the five tries and passes through the
                // countdown.
                for (int tries = 0; tries < 5; tries++)
                {
                    if (tries > 0)
                    {
                        // Runs ten one-second steps, each checking for a pause first and then
                        // reporting the current file length with BytesTotal -1 and the seconds
                        // left. A pause here returns false with err set.
                        for (int w = 0; w < 10; w++)
                        {
                            if (isPaused != null && isPaused()) { err = "已暂停"; return false; }
                            if (progress != null) { try { var wi = new DownloadProgressInfo(); long cur = 0; try { if (File.Exists(outPath)) cur = new FileInfo(outPath).Length; } catch { } wi.BytesDone = cur; wi.BytesTotal = -1; wi.Percent = 0; wi.StatusText = "网络中断，正在重试(" + tries + "/5)，" + (10 - w) + " 秒后重试…"; progress(wi); } catch { } }
                            System.Threading.Thread.Sleep(1000);
                        }
                    }

                    try
                    {
                        // 重试前必须刷新续传偏移, 否则截掉本次半截数据会导致字节错位/内容截断
                        if (tries > 0)
                        {
                            // Re-reads the marker that the catch block below wrote, so a retry
                            // resumes from the bytes now on disk.
                            try { if (File.Exists(marker)) existing = long.Parse(File.ReadAllText(marker).Trim()); } catch { }
                            if (existing <= 0 && File.Exists(outPath)) existing = new FileInfo(outPath).Length;
                            if (existing < 0) existing = 0;
                            if (existing > 0 && File.Exists(outPath))
                                existing = Math.Min(existing, new FileInfo(outPath).Length);
                        }
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                        req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) ValriNo/1.0";
                        req.Accept = "*/*";
                        req.Timeout = 30000;
                        // Timeout covers getting the response and ReadWriteTimeout covers each
                        // stream read. A read stalled past 120 s throws into the catch block,
                        // which records the offset for the next try.
                        req.ReadWriteTimeout = 120000;
                        req.AllowAutoRedirect = true;
                        // Decompression is turned off, so the bytes written and the Range offset
                        // both refer to the raw body as sent.
                        req.AutomaticDecompression = DecompressionMethods.None;
                        req.KeepAlive = true;
                        if (cookie.Length > 0) req.Headers["Cookie"] = cookie;
                        if (existing > 0)
                        {
                            // If AddRange throws, the request goes out without Range, and a 200
                            // reply then makes the file be rewritten from the start.
                            try { req.AddRange(existing); }
                            catch { }
                        }

                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        using (Stream net = resp.GetResponseStream())
                        {
                            // 嗅探响应体头 8KB, 检测 JS cookie 验证页
                            string ct = (resp.ContentType ?? "").ToLowerInvariant();
                            // The sniffed bytes are kept, not dropped. They are written to the
                            // file first below so the body stays in order.
                            byte[] sniff = new byte[8192];
                            int sLen = 0;
                            while (sLen < sniff.Length)
                            {
                                int rd = net.Read(sniff, sLen, sniff.Length - sLen);
                                if (rd <= 0) break;
                                sLen += rd;
                            }
                            // A resumed (206) body starts mid-file, so only a whole body is sniffed by its first byte.
                            bool isHtml = ct.IndexOf("text/html", StringComparison.Ordinal) >= 0 ||
                                          (sLen > 0 && resp.StatusCode != HttpStatusCode.PartialContent && (sniff[0] == '<' || sniff[0] == 0xEF));
                            // A body counts as HTML by its content type, or, for replies other
                            // than 206, by a first byte of '<' or 0xEF. Such a body is never
                            // written to disk.
                            if (isHtml)
                            {
                                // A cookie is tried only once per call. A second HTML reply, or
                                // one with no cookie to extract, deletes both the output file and
                                // the marker and fails without further tries.
                                if (!clientGotCookie && sLen > 0)
                                {
                                    string body = Encoding.UTF8.GetString(sniff, 0, sLen);
                                    string c = ExtractJsCookie(body);
                                    if (c.Length > 0)
                                    {
                                        cookie = c; // 重试时带上 JS cookie
                                        clientGotCookie = true;
                                        continue;  // 用 cookie 重试
                                    }
                                }
                                err = "服务器返回网页(需浏览器验证或链接失效)";
                                try { if (File.Exists(outPath)) File.Delete(outPath); } catch { }
                                try { if (File.Exists(marker)) File.Delete(marker); } catch { }
                                return false;
                            }

                            // ContentLength is -1 when the server sends no length, which leaves
                            // expectedTotal unknown and progress at 0 percent.
                            long cl = resp.ContentLength;
                            long expectedTotal;
                            FileStream fs;
                            long got;
                            // For 206 the expected total is the offset plus the remaining length,
                            // so an offset of 4000000 with Content-Length 6000000 gives 10000000.
                            // got starts at the offset so that the percent covers the whole file.
                            if (resp.StatusCode == HttpStatusCode.PartialContent)
                            {
                                rangeHonored = true;
                                fs = new FileStream(outPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                                fs.Seek(existing, SeekOrigin.Begin);
                                got = existing;
                                expectedTotal = cl > 0 ? existing + cl : -1;
                            }
                            else
                            {
                                // 服务器忽略了 Range, 必须截断重下
                                rangeHonored = false;
                                existing = 0;
                                // FileMode.Create truncates, so an older, longer file cannot leave
                                // stale bytes after a full re-download.
                                fs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                                got = 0;
                                expectedTotal = cl;
                            }

                            byte[] buf = new byte[262144];
                            long lastT = 0, lastB = 0;
                            try
                            {
                                if (sLen > 0)
                                {
                                    fs.Write(sniff, 0, sLen);
                                    got += sLen;
                                }
                                while (true)
                                {
                                    // On pause, buffered data is flushed and the file length is
                                    // written to the marker so the next call resumes there. err
                                    // then reads as paused and the method returns at once without
                                    // retrying.
                                    if (isPaused != null && isPaused())
                                    {
                                        fs.Flush();
                                        Mark(marker, fs.Length);
                                        err = "已暂停";
                                        return false;
                                    }
                                    int n = net.Read(buf, 0, buf.Length);
                                    if (n <= 0) break;
                                    fs.Write(buf, 0, n);
                                    got += n;
                                    long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                                    // Reports at most once per 200 ms. Speed is the bytes since
                                    // the previous report over the elapsed time, so 1048576 bytes
                                    // in 250 ms gives 4194304 B/s, and the first report shows
                                    // speed 0 because lastT starts at 0.
                                    if (progress != null && (now - lastT) >= 200)
                                    {
                                        double spd = 0;
                                        if (lastT > 0 && now > lastT)
                                        {
                                            long dt = now - lastT;
                                            long db = got - lastB;
                                            if (db > 0) spd = db / (dt / 1000.0);
                                        }
                                        lastT = now; lastB = got;
                                        var pi = new DownloadProgressInfo();
                                        pi.BytesDone = got;
                                        pi.BytesTotal = expectedTotal > 0 ? expectedTotal : -1;
                                        pi.Percent = expectedTotal > 0 ? Math.Min(100.0, got * 100.0 / expectedTotal) : 0;
                                        pi.SpeedBps = spd;
                                        // ETA is the remaining bytes divided by that speed,
                                        // formatted by FormatEta.
                                        pi.EtaText = (expectedTotal > 0 && spd > 0) ? FormatEta((long)((expectedTotal - got) / spd)) : "";
                                        pi.StatusText = "下载中";
                                        // Exceptions from the callback are swallowed so they
                                        // cannot abort the transfer.
                                        try { progress(pi); } catch { }
                                    }
                                }
                            }
                            finally
                            {
                                try { fs.Flush(); } catch { }
                                fs.Dispose();
                            }

                            // A stream ending short of the expected total fails the call at once
                            // instead of retrying, after saving the byte count to the marker. With
                            // an unknown total, any clean end of stream counts as complete.
                            if (expectedTotal > 0 && got < expectedTotal)
                            {
                                Mark(marker, got);
                                err = "下载未完成(" + got + "/" + expectedTotal + ")";
                                return false;
                            }
                        }
                        try { File.Delete(marker); } catch { }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the request or stream, including the WebException
                        // GetResponse throws for error statuses, records the file length in the
                        // marker and moves on to the next try.
                        lastEx = ex;
                        // 保留偏移, 下次从已下载字节继续
                        try
                        {
                            FileInfo fi = new FileInfo(outPath);
                            if (fi.Exists && fi.Length > 0)
                                Mark(outPath + ".kmresume", fi.Length);
                        }
                        catch { }
                    }
                }
                // After five failed tries, err holds the last exception's message.
                err = lastEx != null ? lastEx.Message : "下载失败";
                return false;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }

        // 从 JS cookie 验证页中提取 document.cookie 的值
        private static string ExtractJsCookie(string html)
        {
            // Matches the exact text 'document.cookie = ' with single spaces. For example,
            // document.cookie = "k=v; path=/" yields k=v, because the quoted value is cut at its
            // first semicolon.
            int p = html.IndexOf("document.cookie = ", StringComparison.OrdinalIgnoreCase);
            if (p < 0) return "";
            p += "document.cookie = ".Length;
            // 取双引号内的值，无结束引号时截到分号
            int q = html.IndexOf('"', p);
            if (q < 0) q = p;
            int q2 = html.IndexOf('"', q + 1);
            if (q2 < 0) q2 = html.IndexOf(';', q + 1);
            if (q2 < 0) return "";
            string cookie = html.Substring(q + 1, q2 - q - 1).Trim();
            int semi = cookie.IndexOf(';');
            if (semi > 0) cookie = cookie.Substring(0, semi).Trim();
            return cookie;
        }

        /// <summary>
        /// For example, 45 gives 45s, 125 gives 2m5s, and 3725 gives 1h2m, with seconds dropped
        /// above an hour. Zero or less gives an empty string.
        /// </summary>
        private static string FormatEta(long seconds)
        {
            if (seconds <= 0) return "";
            if (seconds < 60) return seconds + "s";
            long m = seconds / 60;
            if (m < 60) return m + "m" + (seconds % 60) + "s";
            long h = m / 60;
            return h + "h" + (m % 60) + "m";
        }

        /// <summary>
        /// Writes the byte count as plain text, the format the resume logic parses back, and
        /// ignores write errors.
        /// </summary>
        private static void Mark(string marker, long len)
        {
            try { File.WriteAllText(marker, len.ToString()); }
            catch { }
        }
    }
}
