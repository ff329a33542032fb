using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ValriNo.App;
using ValriNo.Core;
using Xunit;

namespace ValriNo.Tests
{
    /// <summary>Issue 2's server jobs (J2, J3/J4 downloads, J12, J13, J15) against the stand-in, and the rules they rest on.</summary>
    public class ServerJobsTests
    {
        /// <summary>
        /// Hashes a file as lowercase hex without dashes, the form the asserts expect from config
        /// entries and update replies.
        /// </summary>
        static string Md5Of(string file)
        {
            using (FileStream fs = File.OpenRead(file))
            using (MD5 m = MD5.Create())
                return BitConverter.ToString(m.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Creates a uniquely named directory under the system temp path; the GUID in "N" form is
        /// 32 hex digits with no dashes.
        /// </summary>
        static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "km_t2_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Loads the configuration with both inputs null and fails the test unless a config comes
        /// back and the error text is empty, not just null; internal, so other classes in this
        /// assembly can call it.
        /// </summary>
        internal static KmConfig LoadConfig()
        {
            string src, err;
            KmConfig cfg = KmConfigSource.Load(null, null, out src, out err);
            Assert.True(cfg != null, "config load failed: " + err);
            Assert.Equal("", err);
            return cfg;
        }

        // ---------------- jobs ----------------

        [Fact]
        public void J2_ConfigLoad_ReturnsStandInOsAndPeEntries()
        {
            StandIn.Up();
            KmConfig cfg = LoadConfig();

            // The order is asserted as win10, win11, win7, so index 0 below is win10 and index 2
            // is win7.
            Assert.Equal(new[] { "win10", "win11", "win7" }, cfg.OsEntries.Select(e => e.OsBuild).ToArray());
            OsEntry w10 = cfg.OsEntries[0];
            string w10File = Path.Combine(StandIn.DataDir, "files", "win10_22h2_x64.wim");
            Assert.Equal("Windows 10 22H2 64位 专业版", w10.Title);
            Assert.Equal("win10_22h2_x64.wim", w10.Filename);
            Assert.Equal("文件大小:3.44KB", w10.Size);
            Assert.Equal(Md5Of(w10File), w10.Links.Md5);
            Assert.Equal("http://127.0.0.1:18790/files/win10_22h2_x64.wim", w10.Links.Links.Single().Url);
            Assert.True(w10.UsbCatFlag);
            Assert.False(cfg.OsEntries[2].UsbCatFlag);

            Assert.Equal(5, cfg.PeEntries.Count);
            PeEntry pe = cfg.PeEntries["KM10PE"]; // keys are case-insensitive
            string peFile = Path.Combine(StandIn.DataDir, "files", "km10PE64.wim");
            // PE sizes come back as the plain byte count in decimal, unlike the formatted size
            // text of OS entries.
            Assert.Equal(new FileInfo(peFile).Length.ToString(), pe.Size);
            Assert.Equal(Md5Of(peFile), pe.Links.Md5);
            Assert.Equal("km10PE64.wim", pe.Filename);
            Assert.Equal("http://127.0.0.1:18790/files/km10PE64.wim", pe.Links.Links.Single().Url);
            Assert.True(pe.Usb);
            Assert.False(cfg.PeEntries["oesoft"].Usb);
            Assert.True(cfg.UqdShowOs);
            // An unset VIP password must read as an empty string, not null.
            Assert.Equal("", cfg.VipPassword);
        }

        [Fact]
        public void J12_ResolveThenResolveUpdate_FindsUpdateOnStandIn()
        {
            StandIn.Up();
            KmSoftVersionInfo ver = KmSoftVersion.Resolve();
            Assert.True(ver.Ok, ver.Error);
            Assert.Equal("1.0.1", ver.LatestVersion);
            Assert.Equal(new[] { "1.0.0", "1.0.1" }, ver.Versions.Select(v => v.Version).ToArray());
            Assert.Equal("", ver.MatchedVersion); // the test host matches no listed build

            // ResolveUpdate works from the resolved info; with no matched build CurrentVersion
            // stays empty and the update is still offered, the rule
            // DecideUpdate_ComparesMatchedVersionWithLatest checks directly.
            KmUpdateInfo u = KmSoftVersion.ResolveUpdate(ver);
            Assert.True(u.Ok, u.Error);
            Assert.True(u.HasUpdate);
            Assert.Equal("1.0.1", u.LatestVersion);
            Assert.Equal("", u.CurrentVersion);
            Assert.Equal("http://127.0.0.1:18790/files/soft/ValriNo_v1.0.1.exe", u.BestDownloadUrl);
            Assert.Equal(Md5Of(Path.Combine(StandIn.DataDir, "files", "soft", "ValriNo_v1.0.1.exe")), u.Md5);

            // a startup reply whose version object has no list: the live "versions" reply is read instead
            // (set by reflection: naming the field here would read KM_API_BASE when this method is compiled)
            System.Reflection.FieldInfo body = typeof(KmApiClient).GetField("StartupBody");
            // The original value is kept so finally can put it back even when the assert fails;
            // otherwise later tests would read the changed startup reply.
            object startup = body.GetValue(null);
            try
            {
                // The version object here carries only latestVersion, so the list must come from
                // the live reply, which still yields 1.0.0 and 1.0.1.
                body.SetValue(null, "{\"version\":{\"latestVersion\":\"1.0.1\"}}");
                Assert.Equal(new[] { "1.0.0", "1.0.1" }, KmSoftVersion.Resolve().Versions.Select(v => v.Version).ToArray());
            }
            finally { body.SetValue(null, startup); }
        }

        [Fact]
        public void J13_UploadThenSubmitFeedback_StoresImageAndFeedback()
        {
            StandIn.Up();
            KmApiClient c = new KmApiClient();
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 };

            // The upload must be stored byte for byte; the returned body holds the URL under which
            // it was saved.
            KmApiResponse up = c.UploadFeedbackImage("shot1.png", png);
            Assert.True(up.BusOk, up.ErrorText());
            string url = KmJson.Str(KmJson.Obj(KmJson.TryParse(up.Body)), "url");
            Assert.EndsWith(".png", url);
            // The stored file is named by the last path segment of the returned URL, inside the
            // images folder of StandIn.StoreDir.
            string stored = Path.Combine(StandIn.StoreDir, "images", url.Substring(url.LastIndexOf('/') + 1));
            Assert.Equal(png, File.ReadAllBytes(stored));

            // Non-ASCII text, quotes, a backslash and CRLF test how the content survives the round
            // trip, and a new GUID makes the text differ on every run.
            string content = "无法启动 \"引号\" \\ 换行\r\n第二行 " + Guid.NewGuid().ToString("N");
            // The record is saved under the id from the reply, so it is read back from
            // feedback/<id>.json and each field compared with what was sent.
            KmApiResponse r = c.SubmitFeedback("标题", content, new[] { url }, "desktop", "", "1.0.0");
            Assert.True(r.BusOk, r.ErrorText());
            string id = KmJson.Str(KmJson.Obj(KmJson.TryParse(r.Body)), "id");
            Dictionary<string, object> fb = KmJson.Obj(KmJson.TryParse(
                File.ReadAllText(Path.Combine(StandIn.StoreDir, "feedback", id + ".json"))));
            Assert.Equal(content, KmJson.Str(fb, "content"));
            Assert.Equal("标题", KmJson.Str(fb, "title"));
            // The images array must hold exactly the one uploaded URL.
            Assert.Equal(url, (string)KmJson.Arr(fb["images"]).Single());
            Assert.Equal("desktop", KmJson.Str(fb, "source"));
            Assert.Equal("1.0.0", KmJson.Str(fb, "clientVersion"));
        }

        [Fact]
        public void J15_AdminLogin_IsRefusedAndStaysInactive()
        {
            StandIn.Up();
            // Reset clears any session another test left active, so Active reflects only this
            // attempt.
            KmVipSession.Reset();
            // The quote inside the password must not break the request: the service still has to
            // answer with its wrong-credentials text.
            string err = KmVipSession.TryActivate("admin\"123");
            Assert.Equal("账号或密码错误", err);
            Assert.False(KmVipSession.Active);
        }

        [Fact]
        public void J3J4_DownloadResilientWithoutAria2_ThenVerifyMd5()
        {
            StandIn.Up();
            PeEntry pe = LoadConfig().PeEntries["km10pe"];
            string dir = TempDir();
            // A no-op progress callback and a cancel check that always returns false let the
            // download run to the end.
            bool ok = Aria2Downloader.DownloadResilient(pe.Links.Links[0].Url, dir, pe.Filename, "", delegate(DownloadProgressInfo p) { }, () => false);
            Assert.True(ok);
            string target = Path.Combine(dir, pe.Filename);
            // Verify throws on a mismatch, so reaching the byte comparison means the MD5 already
            // matched.
            Md5Helper.Verify(target, pe.Links.Md5);
            Assert.Equal(File.ReadAllBytes(Path.Combine(StandIn.DataDir, "files", "km10PE64.wim")), File.ReadAllBytes(target));
        }

        [Fact]
        public void Download_ResumesFromKmresumeMarker()
        {
            StandIn.Up();
            PeEntry pe = LoadConfig().PeEntries["km7pe"];
            byte[] full = File.ReadAllBytes(Path.Combine(StandIn.DataDir, "files", "km7PE32.wim"));
            string dir = TempDir();
            string target = Path.Combine(dir, pe.Filename);
            // a paused download: the first 1000 bytes on disk plus garbage past the marked offset
            byte[] part = new byte[1200];
            Array.Copy(full, part, 1000);
            File.WriteAllBytes(target, part);
            // The marker holds the byte offset to resume from, here 1000, so the 200 garbage bytes
            // past it must be replaced for the MD5 check to pass.
            File.WriteAllText(target + ".kmresume", "1000");

            // The progress callback is null here, so the downloader must cope without one.
            Assert.True(Aria2Downloader.DownloadResilient(pe.Links.Links[0].Url, dir, pe.Filename, "", null, () => false));
            Md5Helper.Verify(target, pe.Links.Md5);
            // A finished download removes its resume marker.
            Assert.False(File.Exists(target + ".kmresume"));

            // the resumed part of a binary file may begin with '<': it is no web page
            byte[] bin = new byte[3000];
            // i * 7 cut to a byte gives a varied pattern; byte 1000, the first resumed byte, is
            // set to '<' so the resumed part begins like markup.
            for (int i = 0; i < bin.Length; i++) bin[i] = (byte)(i * 7);
            bin[1000] = (byte)'<';
            File.WriteAllBytes(Path.Combine(StandIn.DataDir, "files", "lt.bin"), bin);
            string lt = Path.Combine(dir, "lt.bin"), err;
            File.WriteAllBytes(lt, bin.Take(1000).ToArray());
            File.WriteAllText(lt + ".kmresume", "1000");
            // The built-in downloader is called directly with the URL pointed at lt.bin; err
            // carries its failure text into the assert message.
            Assert.True(InternalHttpDownloader.Download(pe.Links.Links[0].Url.Replace(pe.Filename, "lt.bin"), lt, null, () => false, out err), err);
            Assert.Equal(bin, File.ReadAllBytes(lt));
        }

        // ---------------- rules ----------------

        [Fact]
        public void KmJson_ParsesValuesAndRejectsBadInput()
        {
            Dictionary<string, object> d = KmJson.Obj(KmJson.TryParse(
                " { \"a\" : [1, -2, 1.5, 2e3, true, false, null, {}, []], \"s\": \"q\\\"b\\\\s\\/n\\n\\u4e2d\\u00e9\", \"o\": {\"k\": \"v\"} } "));
            List<object> a = KmJson.Arr(d["a"]);
            // Whole numbers parse as long and numbers with a fraction or exponent as double, e.g.
            // 2e3 becomes 2000.0, so the expected values are written as 1L and 2000.0.
            Assert.Equal(new object[] { 1L, -2L, 1.5, 2000.0, true, false, null }, a.Take(7).ToArray());
            Assert.Empty(KmJson.Obj(a[7]));
            Assert.Empty(KmJson.Arr(a[8]));
            Assert.Equal("q\"b\\s/n\n中é", KmJson.Str(d, "s"));
            Assert.Equal("v", KmJson.Str(KmJson.Obj(d["o"]), "k"));
            // Int trims a string value before parsing it, so " -2 " gives -2; a string that is not
            // a number falls back to the default 9.
            Assert.Equal(-2, KmJson.Int(new Dictionary<string, object> { { "n", " -2 " } }, "n", 9));
            Assert.Equal(9, KmJson.Int(d, "s", 9));

            foreach (string bad in new[] { null, "", "  ", "{", "[1,2", "{\"a\":}", "{\"a\" 1}", "[1] x", "tru", "\"abc", "{a:1}", "\"\\u12\"" })
                Assert.Null(KmJson.TryParse(bad));
        }

        [Fact]
        public void MatchSelf_MatchesFirstByMd5IgnoringCase_AndClearsStaleMatch()
        {
            KmSoftVersionInfo r = new KmSoftVersionInfo();
            // An uppercase self hash against lowercase entries shows that matching ignores case.
            r.SelfMd5 = "ABCDEF";
            // Two entries share the hash, and the first, 1.0, must win; only 1.0 is flagged
            // latest.
            foreach (string[] x in new[] { new[] { "0.9", "" }, new[] { "1.0", "abcdef" }, new[] { "1.1", "abcdef" } })
            {
                KmSoftVersionEntry e = new KmSoftVersionEntry(); e.Version = x[0]; e.Md5 = x[1]; e.IsLatest = x[0] == "1.0";
                r.Versions.Add(e);
            }
            KmSoftVersion.MatchSelf(r);
            Assert.Equal("1.0", r.MatchedVersion);
            Assert.True(r.IsLatest);

            // A hash that matches nothing must clear the earlier match rather than keep it.
            r.SelfMd5 = "123456";
            KmSoftVersion.MatchSelf(r);
            Assert.Equal("", r.MatchedVersion);
            Assert.Null(r.Matched);
            Assert.False(r.IsLatest);

            r.SelfMd5 = ""; // an empty self hash matches the entry without MD5 neither
            KmSoftVersion.MatchSelf(r);
            Assert.Equal("", r.MatchedVersion);
        }

        [Fact]
        public void DecideUpdate_ComparesMatchedVersionWithLatest()
        {
            // Each case builds fresh objects and checks that CurrentVersion is copied from the
            // matched version before HasUpdate is returned.
            Func<string, string, bool> decide = delegate(string current, string latest)
            {
                KmSoftVersionInfo ver = new KmSoftVersionInfo(); ver.MatchedVersion = current;
                KmUpdateInfo u = new KmUpdateInfo(); u.LatestVersion = latest;
                KmSoftVersion.DecideUpdate(u, ver);
                Assert.Equal(current, u.CurrentVersion);
                return u.HasUpdate;
            };
            Assert.False(decide("1.0.1", "1.0.1"));
            Assert.True(decide("1.0.0", "1.0.1"));
            Assert.True(decide("", "1.0.1"));   // unknown build: always offered the latest
            Assert.False(decide("", ""));       // no latest named: never an update
            Assert.False(decide("1.0.0", ""));

            // With no version info an update is offered whenever a latest version is named,
            // overriding the HasUpdate of false set beforehand.
            KmUpdateInfo n = new KmUpdateInfo(); n.LatestVersion = "2.0"; n.HasUpdate = false;
            KmSoftVersion.DecideUpdate(n, null);
            Assert.True(n.HasUpdate);
        }

        [Fact]
        public void ParseUpdateInto_FallsBackForUrlsNamesAndSize()
        {
            KmUpdateInfo a = new KmUpdateInfo();
            // Here the empty downloadUrlFull falls back to downloadUrl, the name is its last
            // segment, fileSize is trimmed to 52428800, md5 "AB-CD" becomes "abcd" and hasUpdate
            // given as 1L reads as true.
            Assert.True(KmSoftVersion.ParseUpdateInto(Dict(
                "latestVersion", "3.0.0", "downloadUrl", "/files/ValriNo_v3.exe", "downloadUrlFull", "",
                "fileSize", " 52428800 ", "md5", "AB-CD", "hasUpdate", 1L), a, null));
            Assert.Equal("/files/ValriNo_v3.exe", a.DownloadUrl);
            Assert.Equal("/files/ValriNo_v3.exe", a.BestDownloadUrl);
            Assert.Equal("ValriNo_v3.exe", a.SaveFileName);
            Assert.Equal(52428800L, a.FileSizeBytes);
            Assert.Equal("abcd", a.Md5);
            Assert.True(a.ServerHasUpdate);

            KmUpdateInfo b = new KmUpdateInfo();
            KmSoftVersion.ParseUpdateInto(Dict(
                "latestVersion", "3.0.0", "downloadUrlFull", "http://h/dl/ValriNo.exe", "downloadUrl", "/x.exe",
                "packageUrl", "/pkg/%E5%8C%85.zip?t=1", "fileSizeBytes", 10L, "fileSize", "99"), b, null);
            // downloadUrlFull wins over downloadUrl, packageUrl becomes the best URL and its name
            // is percent-decoded without the query, and fileSizeBytes 10 beats fileSize 99.
            Assert.Equal("http://h/dl/ValriNo.exe", b.DownloadUrl);
            Assert.Equal("/pkg/%E5%8C%85.zip?t=1", b.BestDownloadUrl);
            Assert.Equal("包.zip", b.SaveFileName);
            Assert.Equal(10L, b.FileSizeBytes);

            KmUpdateInfo c = new KmUpdateInfo();
            // A URL ending in a query gives no file name, so one is built from PROG_NAME and the
            // version with its space turned into an underscore: "3.0 beta" gives _v3.0_beta.exe.
            KmSoftVersion.ParseUpdateInto(Dict("latestVersion", "3.0 beta", "downloadUrl", "http://h/download?id=3"), c, null);
            Assert.Equal(KmSoftVersion.PROG_NAME + "_v3.0_beta.exe", c.SaveFileName);
            // A null reply is reported as failure.
            Assert.False(KmSoftVersion.ParseUpdateInto(null, c, null));
        }

        /// <summary>
        /// Builds a dictionary from alternating string keys and values; a repeated key keeps its
        /// last value.
        /// </summary>
        static Dictionary<string, object> Dict(params object[] kv)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        [Fact]
        public void Md5_VerifyAcceptsRightRejectsWrong_NormalizeStripsSeparators()
        {
            string f = Path.Combine(TempDir(), "a.bin");
            File.WriteAllText(f, "abc");
            Md5Helper.Verify(f, " 900150983cd24fb0d6963f7d28e17f72 ");   // any case, trimmed
            Md5Helper.Verify(f, "  ");                                       // no MD5: not checked
            Exception ex = Assert.ThrowsAny<Exception>(() => Md5Helper.Verify(f, "00000000000000000000000000000000"));
            // The failure message names the file's actual hash, in uppercase.
            Assert.Contains("900150983CD24FB0D6963F7D28E17F72", ex.Message);

            // NormalizeMd5 drops dashes, tabs and spaces and lowercases the rest; it keeps 16
            // digits here because the input holds only 16.
            Assert.Equal("900150983cd24fb0", KmSoftVersion.NormalizeMd5(" 9001-5098\t3CD2 4FB0 "));
            // A null hash normalizes to an empty string.
            Assert.Equal("", KmSoftVersion.NormalizeMd5(null));
        }
    }
}
