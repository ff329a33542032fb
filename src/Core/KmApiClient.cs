/*
 * Talks to the platform over HTTP. Every request funnels through Send, which fills a KmApiResponse
 * with the status code, body and business result instead of throwing. The startup call posts
 * action all once per process and keeps the parsed reply in static fields. KmConfigSource.Load and
 * FetchFeedbackEnabled reuse that reply before falling back to their own gateway requests. Request
 * bodies are built by string concatenation, with Q quoting every caller-supplied string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace ValriNo.Core
{
    /// <summary>
    /// 平台接口客户端: JSON(UTF-8) POST 到 {BaseUrl}/api/v1/gateway, 以 "action" 区分请求。
    /// 回复 HTTP 2xx 且 JSON 里 code == 0 才算业务成功。
    /// </summary>
    public class KmApiClient
    {
        const string Gateway = "/api/v1/gateway";

        /// <summary>平台地址: 环境变量 KM_API_BASE, 未设置时为配置站。</summary>
        public static readonly string BaseUrl = ReadBaseUrl();

        /// <summary>启动时一次性 all 请求的结果(含 version / meta / config)。</summary>
        public static bool StartupFetched;
        public static string StartupBody = "";
        public static Dictionary<string, object> StartupDict;

        /// <summary>请求记录的锁对象(ValriNo.cs 的 LogRequestCount 只锁它, 不记录内容)。</summary>
        public static readonly object RequestActions = new object();

        static readonly object StartupLock = new object();
        static bool _startupTried;

        static string ReadBaseUrl()
        {
            string s = Environment.GetEnvironmentVariable("KM_API_BASE");
            if (string.IsNullOrEmpty(s) || s.Trim().Length == 0) s = "https://netcheck.example";
            return s.Trim().TrimEnd('/');
        }

        public static void EnableModernTls()
        {
            // The OR adds TLS 1.2 and keeps the protocols already enabled; a runtime that rejects
            // the value is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        /// <summary>启动网关(all): 每个进程只发一次; 返回是否已取得。</summary>
        public static bool FetchStartupOnce(Action<string> log)
        {
            lock (StartupLock)
            {
                if (_startupTried) return StartupFetched;
                // Marked as tried before sending, so a failed startup request is not retried;
                // later callers just get false.
                _startupTried = true;
                EnableModernTls();
                KmApiResponse r = new KmApiClient().Post(Gateway, "{\"action\":\"all\"}");
                // Only a reply with code 0 and a JSON object body fills the static fields.
                Dictionary<string, object> d = r.BusOk ? KmJson.Obj(KmJson.TryParse(r.Body)) : null;
                if (d != null) { StartupBody = r.Body; StartupDict = d; StartupFetched = true; }
                if (log != null) log("启动网关(all): HTTP=" + r.HttpCode + (StartupFetched ? " 成功" : " 失败: " + r.ErrorText()));
                return StartupFetched;
            }
        }

        public string ClientVersionsPath() { return "/api/v1/client/versions"; }

        public KmApiResponse Get(string path) { return Send("GET", path, null); }

        public KmApiResponse Post(string path, string json) { return Send("POST", path, json ?? ""); }

        /// <summary>问题反馈入口开关 meta.feedbackEnabled; 取不到时抛出异常。</summary>
        public bool FetchFeedbackEnabled()
        {
            Dictionary<string, object> d = StartupDict;
            if (d == null)
            {
                // Without a cached startup reply, a meta request is sent; a transport or business
                // failure throws with ErrorText.
                KmApiResponse r = Post(Gateway, "{\"action\":\"meta\"}");
                if (!r.BusOk) throw new Exception(r.ErrorText());
                d = KmJson.Obj(KmJson.TryParse(r.Body));
            }
            object meta;
            if (d == null || !d.TryGetValue("meta", out meta) || KmJson.Obj(meta) == null) throw new Exception("返回内容缺少 meta");
            // A true boolean also reads as 1 through KmJson.Int, so both 1 and true enable
            // feedback; a missing flag gives 0.
            return KmJson.Int(KmJson.Obj(meta), "feedbackEnabled", 0) == 1;
        }

        /// <summary>上传一张反馈截图(base64); 成功回复带 "url"。</summary>
        public KmApiResponse UploadFeedbackImage(string fileName, byte[] data)
        {
            return Post(Gateway, "{\"action\":\"feedbackUpload\",\"name\":" + Q(fileName)
                + ",\"data\":\"" + Convert.ToBase64String(data ?? new byte[0]) + "\"}");
        }

        public KmApiResponse SubmitFeedback(string title, string content, string[] imageUrls, string source, string contact, string clientVersion)
        {
            StringBuilder imgs = new StringBuilder();
            if (imageUrls != null)
                for (int i = 0; i < imageUrls.Length; i++) imgs.Append(i > 0 ? "," : "").Append(Q(imageUrls[i]));
            return Post(Gateway, "{\"action\":\"feedbackSubmit\",\"title\":" + Q(title) + ",\"content\":" + Q(content)
                + ",\"images\":[" + imgs + "],\"source\":" + Q(source) + ",\"contact\":" + Q(contact)
                + ",\"clientVersion\":" + Q(clientVersion) + "}");
        }

        KmApiResponse Send(string method, string path, string json)
        {
            KmApiResponse r = new KmApiResponse();
            try
            {
                HttpWebRequest q = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
                q.Method = method;
                q.Timeout = 15000;
                q.ReadWriteTimeout = 30000;
                q.Accept = "application/json";
                // GET passes null and sends no body; Post turns a null json into an empty body
                // with Content-Length 0.
                if (json != null)
                {
                    byte[] b = Encoding.UTF8.GetBytes(json);
                    q.ContentType = "application/json; charset=utf-8";
                    q.ContentLength = b.Length;
                    using (Stream s = q.GetRequestStream()) s.Write(b, 0, b.Length);
                }
                // A WebException without a response (DNS failure, timeout, refused connection) is
                // rethrown to the outer catch, which leaves HttpCode at -1 and fills
                // TransportError.
                HttpWebResponse w;
                // 非 2xx 也读出状态码和正文
                try { w = (HttpWebResponse)q.GetResponse(); }
                catch (WebException we) { w = we.Response as HttpWebResponse; if (w == null) throw; }
                using (w)
                using (StreamReader sr = new StreamReader(w.GetResponseStream(), Encoding.UTF8))
                {
                    r.HttpCode = (int)w.StatusCode;
                    r.Body = sr.ReadToEnd();
                }
                // A missing or non-numeric code reads as -1, so a 2xx reply without code 0 is
                // still a business failure.
                r.BusOk = r.HttpCode >= 200 && r.HttpCode < 300
                          && KmJson.Int(KmJson.Obj(KmJson.TryParse(r.Body)), "code", -1) == 0;
            }
            catch (Exception ex) { r.TransportError = ex.Message; }
            return r;
        }

        internal static string Q(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }

    public class KmApiResponse
    {
        /// <summary>HTTP 状态码; 没有收到回复时为 -1。</summary>
        public int HttpCode = -1;
        public bool BusOk;
        public string TransportError = "";
        public string Body = "";

        public string ErrorText()
        {
            // Order of preference: the transport failure, then the server's msg field, then the
            // bare status, such as "HTTP 502".
            if (TransportError.Length > 0) return "网络错误: " + TransportError;
            string msg = KmJson.Str(KmJson.Obj(KmJson.TryParse(Body)), "msg");
            if (msg.Length > 0) return msg;
            return "HTTP " + HttpCode;
        }
    }
}
