/*
 * Holds the front-end configuration the platform sends and builds it from gateway JSON. Load takes
 * the config object from the startup all reply the first time only. On every later call, or when
 * startup failed, it sends a config request instead. It then copies fields into KmConfig and its
 * entry classes with KmJson's lenient readers. Missing keys become empty strings, false or empty
 * lists rather than errors, so Load returns null only when the request fails or the config object
 * is absent.
 */
using System;
using System.Collections.Generic;

namespace ValriNo.Core
{
    /// <summary>平台下发的前端配置(系统镜像、PE 资源、工具、开关)。</summary>
    public class KmConfig
    {
        public string Rev = "";
        public UpdateEntry Update = new UpdateEntry();
        public List<OsEntry> OsEntries = new List<OsEntry>();
        /// <summary>PE 资源, 键: km7pe / km10pe / netdrv / oesoft / pesoft。</summary>
        public Dictionary<string, PeEntry> PeEntries = new Dictionary<string, PeEntry>(StringComparer.OrdinalIgnoreCase);
        public List<ToolEntry> Tools = new List<ToolEntry>();
        /// <summary>U 盘制作时是否让用户挑选一并写入的系统。</summary>
        public bool UqdShowOs;
        /// <summary>
        /// Raw text as received, kept beside the parsed flag from IsOn.
        /// </summary>
        public string UqdShowOsRaw = "";
        public bool ShowFeedback;
        public string ShowFeedbackRaw = "";
        /// <summary>交给 U 盘里 PE 程序(-mode lmt -config)的配置地址。</summary>
        public string RaiseUrl = "";
        /// <summary>首页 VIP 口令; 空 = 不启用口令门。</summary>
        public string VipPassword = "";
    }

    /// <summary>配置里的 update 段。</summary>
    public class UpdateEntry
    {
        public string Version = "";
        public string Abandon = "";
        public string Tips = "";
        public string Http = "";
    }

    /// <summary>一条系统镜像。Size / Date 为平台给的带标签文本(如 "文件大小:4.52GB")。</summary>
    public class OsEntry
    {
        public string Title = "";
        public string Filename = "";
        public string Size = "";
        public string Date = "";
        public string Index = "";
        public string OsArch = "";
        public string Ext = "";
        public string OsBuild = "";
        public string Reference = "";
        public bool UsbCatFlag;
        public string UsbCatTitle = "";
        public string UsbCatReference = "";
        public LinkInfo Links = new LinkInfo();
        /// <summary>镜像内选中的版本(未选为 null)。</summary>
        public OsAggregate SelectedAggregate;
    }

    public class OsAggregate
    {
        public string ImageName = "";
    }

    /// <summary>PE 资源。Size 为精确字节数文本。</summary>
    public class PeEntry
    {
        public string Filename = "";
        public string Size = "";
        /// <summary>制作 U 盘时是否一并写入。</summary>
        public bool Usb;
        public LinkInfo Links = new LinkInfo();
    }

    public class ToolEntry
    {
        public string Id = "";
        public string Filename = "";
        public bool Usb;
        public LinkInfo Links = new LinkInfo();
    }

    /// <summary>一个资源的下载链接(主链接在前, 其余为备用)与 MD5。</summary>
    public class LinkInfo
    {
        public string Filename = "";
        public string Md5 = "";
        public List<KmLink> Links = new List<KmLink>();
    }

    public class KmLink
    {
        public string Url = "";
    }

    public static class KmConfigSource
    {
        /// <summary>
        /// Flips on the first Load after a successful startup fetch, so the cached all reply is
        /// parsed only once.
        /// </summary>
        static bool _startupUsed;

        /// <summary>
        /// 取配置: 首次用启动网关(all)回复里的 config, 之后(刷新/重试)发 config 请求。
        /// src = 来源, detail = 错误说明(成功为 "")。失败返回 null。
        /// </summary>
        public static KmConfig Load(KmApiClient api, Action<string> log, out string src, out string detail)
        {
            src = ""; detail = "";
            Dictionary<string, object> root;
            // When FetchStartupOnce fails, every Load, including the first, falls through to a
            // config request.
            if (KmApiClient.FetchStartupOnce(log) && !_startupUsed)
            {
                _startupUsed = true;
                root = KmApiClient.StartupDict;
                src = "gateway:all";
            }
            else
            {
                if (api == null) api = new KmApiClient();
                // Uses the given client if there is one, else a fresh one; the request goes to the
                // same gateway path as the startup call.
                KmApiResponse r = api.Post("/api/v1/gateway", "{\"action\":\"config\"}");
                // On failure src stays empty and detail carries ErrorText.
                if (!r.BusOk) { detail = r.ErrorText(); return null; }
                root = KmJson.Obj(KmJson.TryParse(r.Body));
                src = "gateway:config";
            }
            object c;
            // A reply that lacks config, or whose config is not an object, ends with null and the
            // detail below.
            Dictionary<string, object> d = (root != null && root.TryGetValue("config", out c)) ? KmJson.Obj(c) : null;
            if (d == null) { detail = "返回内容缺少 config"; return null; }

            KmConfig cfg = new KmConfig();
            cfg.Rev = KmJson.Str(d, "rev");
            // A missing update section gives a null dictionary, which KmJson.Str reads as "" for
            // all four fields.
            Dictionary<string, object> u = Sub(d, "update");
            cfg.Update.Version = KmJson.Str(u, "version");
            cfg.Update.Abandon = KmJson.Str(u, "abandon");
            cfg.Update.Tips = KmJson.Str(u, "tips");
            cfg.Update.Http = KmJson.Str(u, "http");
            cfg.UqdShowOsRaw = KmJson.Str(d, "uqdShowOs");
            cfg.UqdShowOs = IsOn(cfg.UqdShowOsRaw);
            cfg.ShowFeedbackRaw = KmJson.Str(d, "showFeedback");
            cfg.ShowFeedback = IsOn(cfg.ShowFeedbackRaw);
            cfg.RaiseUrl = KmJson.Str(d, "raiseUrl");
            cfg.VipPassword = KmJson.Str(d, "vipPassword");

            foreach (Dictionary<string, object> o in Items(d, "os"))
            {
                OsEntry e = new OsEntry();
                e.Title = KmJson.Str(o, "title");
                e.Filename = KmJson.Str(o, "filename");
                e.Size = KmJson.Str(o, "size");
                e.Date = KmJson.Str(o, "date");
                e.Index = KmJson.Str(o, "index");
                e.OsArch = KmJson.Str(o, "osArch");
                e.Ext = KmJson.Str(o, "ext");
                e.OsBuild = KmJson.Str(o, "osBuild");
                e.Reference = KmJson.Str(o, "reference");
                // Int maps true to 1, so usbCatFlag may be 1, "1" or true; anything else,
                // including 2, is off.
                e.UsbCatFlag = KmJson.Int(o, "usbCatFlag", 0) == 1;
                e.UsbCatTitle = KmJson.Str(o, "usbCatTitle");
                e.UsbCatReference = KmJson.Str(o, "usbCatReference");
                e.Links = Links(o);
                cfg.OsEntries.Add(e);
            }
            Dictionary<string, object> pe = Sub(d, "pe");
            if (pe != null)
                foreach (KeyValuePair<string, object> kv in pe)
                {
                    Dictionary<string, object> o = KmJson.Obj(kv.Value);
                    // Non-object values under pe are skipped without error.
                    if (o == null) continue;
                    PeEntry p = new PeEntry();
                    p.Filename = KmJson.Str(o, "filename");
                    p.Size = KmJson.Str(o, "size");
                    p.Usb = KmJson.Int(o, "usb", 0) == 1;
                    p.Links = Links(o);
                    // Keys keep their JSON spelling but lookups ignore case, so "KM10PE" finds
                    // "km10pe"; two keys that differ only in case overwrite each other, and the
                    // later one wins.
                    cfg.PeEntries[kv.Key] = p;
                }
            foreach (Dictionary<string, object> o in Items(d, "tools"))
            {
                ToolEntry t = new ToolEntry();
                t.Id = KmJson.Str(o, "id");
                t.Filename = KmJson.Str(o, "filename");
                t.Usb = KmJson.Int(o, "usb", 0) == 1;
                t.Links = Links(o);
                cfg.Tools.Add(t);
            }
            // Reports counts only; entries are not checked for completeness.
            if (log != null) log("配置: 系统 " + cfg.OsEntries.Count + " 条, PE 资源 " + cfg.PeEntries.Count + " 项, 工具 " + cfg.Tools.Count + " 个");
            return cfg;
        }

        static bool IsOn(string raw)
        {
            // Exact match only, with no trimming: "1", "true" and "TRUE" are on, while " 1", "yes"
            // and "0" are off. A JSON true also arrives here as "true" through KmJson.Str.
            return raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
        }

        static Dictionary<string, object> Sub(Dictionary<string, object> d, string key)
        {
            object v;
            // Returns null for a missing key or for a value that is not an object.
            return d.TryGetValue(key, out v) ? KmJson.Obj(v) : null;
        }

        static List<Dictionary<string, object>> Items(Dictionary<string, object> d, string key)
        {
            List<Dictionary<string, object>> r = new List<Dictionary<string, object>>();
            object v;
            List<object> a = d.TryGetValue(key, out v) ? KmJson.Arr(v) : null;
            if (a != null)
                foreach (object x in a) { Dictionary<string, object> o = KmJson.Obj(x); if (o != null) r.Add(o); }
            return r;
        }

        // "links": ["主链接", "备用链接", ...], "md5", "filename"
        static LinkInfo Links(Dictionary<string, object> o)
        {
            LinkInfo li = new LinkInfo();
            // filename and md5 are read from the same object as the entry itself.
            li.Filename = KmJson.Str(o, "filename");
            li.Md5 = KmJson.Str(o, "md5");
            object v;
            List<object> a = o.TryGetValue("links", out v) ? KmJson.Arr(v) : null;
            if (a != null)
                foreach (object x in a)
                {
                    string url = x as string;
                    // Array order is kept, so the first valid URL stays the primary link;
                    // non-string and empty entries are skipped.
                    if (!string.IsNullOrEmpty(url)) { KmLink l = new KmLink(); l.Url = url; li.Links.Add(l); }
                }
            return li;
        }
    }
}
