// KmServerStub: the vendor server's stand-in (平台服务端的替身), so ValriNo can be run and tested
// here. Start it, then point the client at it with KM_API_BASE=http://127.0.0.1:PORT.
//   mono stubs/Server/bin/Debug/net48/KmServerStub.exe --port 8790 --data stubs/Server/data [--store DIR]
// Tests may call StubServer.Start(port, dataDir) in-process and Stop() it.
//
// POST /api/v1/gateway with a JSON body {"action": ...}. Every reply is JSON, HTTP 200,
// {"code":0,"msg":"ok",...} on success, {"code":1,"msg":"..."} on refusal:
//   all            -> "version" (as versions), "meta" (meta.json), "config" (config.json)
//   config / meta  -> "config" / "meta" alone
//   versions, version -> latestVersion, count, versions[...], hasUpdate and the latest release's
//                     downloadUrl(Full), fileSizeBytes, fileSizeText, md5, force, changelog, publishedAt
//   feedbackUpload {name, data(base64)} -> "url" (served at /uploads/NAME)
//   feedbackSubmit {title, content, images[], source, contact, clientVersion} -> "id"
//   adminLogin     -> always refused
// GET /api/v1/client/versions is the REST form of "versions". GET/HEAD /files/... serves the data
// folder's files (with Range). Entries in config.json / versions.json name their file with "file";
// the reply replaces it with links, md5 and size computed from the file at request time.
// Feedback (feedback/*.json) and images (images/*) go to the store folder, by default
// <temp>/KmServerStub.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace KmServerStub
{
    public class StubServer
    {
        readonly HttpListener _http = new HttpListener();
        public readonly int Port;
        public readonly string DataDir;
        public readonly string StoreDir;
        int _seq;

        StubServer(int port, string dataDir, string storeDir)
        {
            Port = port;
            DataDir = Path.GetFullPath(dataDir);
            StoreDir = Path.GetFullPath(storeDir ?? Path.Combine(Path.GetTempPath(), "KmServerStub"));
        }

        public static StubServer Start(int port, string dataDir, string storeDir = null)
        {
            StubServer s = new StubServer(port, dataDir, storeDir);
            s._http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            s._http.Prefixes.Add("http://localhost:" + port + "/");
            s._http.Start();
            Thread t = new Thread(s.Loop);
            t.IsBackground = true;
            t.Start();
            return s;
        }

        public void Stop()
        {
            try { _http.Stop(); _http.Close(); } catch { }
        }

        static int Main(string[] args)
        {
            int port = 8790;
            string data = "data", store = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--store") store = args[i + 1];
            }
            StubServer s = Start(port, data, store);
            Console.WriteLine("KmServerStub listening on http://127.0.0.1:" + port + "/  data=" + s.DataDir + "  store=" + s.StoreDir);
            Console.WriteLine("Client: KM_API_BASE=http://127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        void Loop()
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _http.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(ctx); });
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest q = ctx.Request;
            string path = Uri.UnescapeDataString(q.Url.AbsolutePath);
            string site = q.Url.Scheme + "://" + q.Url.Authority;
            try
            {
                if (path.StartsWith("/files/")) ServeFile(ctx, DataDir, path.Substring(1));
                else if (path.StartsWith("/uploads/")) ServeFile(ctx, Path.Combine(StoreDir, "images"), path.Substring(9));
                else if (path == "/api/v1/client/versions" && q.HttpMethod == "GET") Reply(ctx, 200, Ok(Versions(site)));
                else if (path == "/api/v1/gateway" && q.HttpMethod == "POST")
                {
                    string body;
                    using (StreamReader r = new StreamReader(q.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                    Dictionary<string, object> req = Json().DeserializeObject(body) as Dictionary<string, object>;
                    if (req == null) req = new Dictionary<string, object>();
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " gateway " + S(req, "action"));
                    Reply(ctx, 200, Gateway(req, site));
                }
                else Reply(ctx, 404, Fail("not found: " + path));
            }
            catch (Exception ex)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + q.HttpMethod + " " + path + " failed: " + ex.Message);
                try { Reply(ctx, 500, Fail(ex.Message)); } catch { }
            }
        }

        Dictionary<string, object> Gateway(Dictionary<string, object> req, string site)
        {
            string action = S(req, "action");
            Dictionary<string, object> r = Ok(null);
            switch (action)
            {
                case "all":
                    r["version"] = Versions(site);
                    r["meta"] = Load("meta.json");
                    r["config"] = Config(site);
                    return r;
                case "config": r["config"] = Config(site); return r;
                case "meta": r["meta"] = Load("meta.json"); return r;
                case "versions":
                case "version": return Ok(Versions(site));
                case "feedbackUpload":
                    {
                        byte[] data = Convert.FromBase64String(S(req, "data"));
                        if (data.Length == 0) return Fail("图片为空");
                        string name = Stamp() + Path.GetExtension(Path.GetFileName(S(req, "name")));
                        Directory.CreateDirectory(Path.Combine(StoreDir, "images"));
                        File.WriteAllBytes(Path.Combine(StoreDir, "images", name), data);
                        r["url"] = site + "/uploads/" + name;
                        return r;
                    }
                case "feedbackSubmit":
                    {
                        string id = Stamp();
                        req.Remove("action");
                        Directory.CreateDirectory(Path.Combine(StoreDir, "feedback"));
                        File.WriteAllText(Path.Combine(StoreDir, "feedback", id + ".json"), Json().Serialize(req), new UTF8Encoding(false));
                        r["id"] = id;
                        return r;
                    }
                case "adminLogin": return Fail("账号或密码错误");
                default: return Fail("未知 action: " + action);
            }
        }

        // config.json with each entry's "file" turned into links / md5 / size / filename
        Dictionary<string, object> Config(string site)
        {
            Dictionary<string, object> c = Load("config.json");
            foreach (object o in Arr(c, "os")) Resolve(o as Dictionary<string, object>, site, true);
            object pe;
            if (c.TryGetValue("pe", out pe) && pe is Dictionary<string, object>)
                foreach (object o in ((Dictionary<string, object>)pe).Values) Resolve(o as Dictionary<string, object>, site, false);
            foreach (object o in Arr(c, "tools")) Resolve(o as Dictionary<string, object>, site, false);
            return c;
        }

        // Systems get a labelled size text ("文件大小:1.50KB"), PE resources and tools the exact byte count.
        void Resolve(Dictionary<string, object> e, string site, bool os)
        {
            if (e == null || !e.ContainsKey("file")) return;
            string rel = S(e, "file");
            e.Remove("file");
            string full = Path.Combine(DataDir, rel);
            long len = new FileInfo(full).Length;
            if (S(e, "filename").Length == 0) e["filename"] = Path.GetFileName(full);
            e["links"] = new object[] { site + "/" + UrlPath(rel) };
            e["md5"] = Md5(full);
            e["size"] = os ? "文件大小:" + SizeText(len) : len.ToString();
        }

        // versions.json in list order; the last one is the latest release
        Dictionary<string, object> Versions(string site)
        {
            object[] list = Arr(Load("versions.json"), "versions");
            Dictionary<string, object> latest = null;
            foreach (object o in list)
            {
                Dictionary<string, object> v = (Dictionary<string, object>)o;
                string rel = S(v, "file");
                v.Remove("file");
                string full = Path.Combine(DataDir, rel);
                long len = new FileInfo(full).Length;
                v["downloadUrl"] = "/" + UrlPath(rel);
                v["downloadUrlFull"] = site + "/" + UrlPath(rel);
                v["fileSizeBytes"] = len;
                v["fileSizeText"] = SizeText(len);
                v["md5"] = Md5(full);
                v["isLatest"] = 0;
                latest = v;
            }
            Dictionary<string, object> r = new Dictionary<string, object>();
            if (latest != null)
            {
                latest["isLatest"] = 1;
                foreach (string k in new string[] { "downloadUrl", "downloadUrlFull", "fileSizeBytes", "fileSizeText", "md5", "force", "changelog", "publishedAt" })
                    if (latest.ContainsKey(k)) r[k] = latest[k];
            }
            r["latestVersion"] = latest == null ? "" : S(latest, "version");
            r["hasUpdate"] = latest == null ? 0 : 1;
            r["count"] = list.Length;
            r["versions"] = list;
            return r;
        }

        void ServeFile(HttpListenerContext ctx, string root, string rel)
        {
            string full = Path.GetFullPath(Path.Combine(root, rel));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(full)) { Reply(ctx, 404, Fail("not found")); return; }
            HttpListenerResponse w = ctx.Response;
            using (FileStream fs = File.OpenRead(full))
            {
                long from = 0, to = fs.Length - 1;
                Match m = Regex.Match(ctx.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d*)$");
                if (m.Success)
                {
                    from = long.Parse(m.Groups[1].Value);
                    if (m.Groups[2].Value.Length > 0) to = Math.Min(to, long.Parse(m.Groups[2].Value));
                    if (from > to)
                    {
                        w.StatusCode = 416;
                        w.AddHeader("Content-Range", "bytes */" + fs.Length);
                        w.Close();
                        return;
                    }
                    w.StatusCode = 206;
                    w.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + fs.Length);
                }
                w.ContentType = "application/octet-stream";
                w.AddHeader("Accept-Ranges", "bytes");
                w.ContentLength64 = to - from + 1;
                if (ctx.Request.HttpMethod != "HEAD")
                {
                    fs.Seek(from, SeekOrigin.Begin);
                    byte[] buf = new byte[65536];
                    long left = to - from + 1;
                    int n;
                    while (left > 0 && (n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left))) > 0)
                    {
                        w.OutputStream.Write(buf, 0, n);
                        left -= n;
                    }
                }
                w.Close();
            }
        }

        static void Reply(HttpListenerContext ctx, int status, Dictionary<string, object> d)
        {
            byte[] b = Encoding.UTF8.GetBytes(Json().Serialize(d));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        static Dictionary<string, object> Ok(Dictionary<string, object> d)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["code"] = 0;
            r["msg"] = "ok";
            if (d != null) foreach (KeyValuePair<string, object> kv in d) r[kv.Key] = kv.Value;
            return r;
        }

        static Dictionary<string, object> Fail(string msg)
        {
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["code"] = 1;
            r["msg"] = msg;
            return r;
        }

        Dictionary<string, object> Load(string name)
        {
            return (Dictionary<string, object>)Json().DeserializeObject(File.ReadAllText(Path.Combine(DataDir, name), Encoding.UTF8));
        }

        static JavaScriptSerializer Json()
        {
            JavaScriptSerializer j = new JavaScriptSerializer();
            j.MaxJsonLength = int.MaxValue;
            return j;
        }

        static string S(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        static object[] Arr(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v is object[] ? (object[])v : new object[0];
        }

        string Stamp()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Interlocked.Increment(ref _seq);
        }

        static string UrlPath(string rel)
        {
            string[] parts = rel.Replace('\\', '/').Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        static string SizeText(long n)
        {
            if (n >= 1L << 30) return (n / 1073741824.0).ToString("0.00", CultureInfo.InvariantCulture) + "GB";
            if (n >= 1L << 20) return (n / 1048576.0).ToString("0.00", CultureInfo.InvariantCulture) + "MB";
            if (n >= 1L << 10) return (n / 1024.0).ToString("0.00", CultureInfo.InvariantCulture) + "KB";
            return n + "B";
        }

        static string Md5(string file)
        {
            using (FileStream fs = File.OpenRead(file))
            using (MD5 m = MD5.Create())
                return BitConverter.ToString(m.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }
}
