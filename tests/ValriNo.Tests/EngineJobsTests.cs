using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ValriNo.App;
using ValriNo.Core;
using Xunit;
using static ValriNo.Tests.Reflect;

namespace ValriNo.Tests
{
    /// <summary>Issue 3's engine jobs: J3 (StartInstall → Run → PE prompt), J4 (StartPeOnly → RunPeOnly), and their rules.</summary>
    public class EngineJobsTests
    {

        static string Md5Of(string file)
        {
            using (FileStream fs = File.OpenRead(file))
            using (MD5 m = MD5.Create())
                return BitConverter.ToString(m.ComputeHash(fs)).Replace("-", "");
        }

        static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "km_t3_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static void AssertServed(string dir, string file, string md5)
        {
            string local = Path.Combine(dir, file);
            Assert.True(File.Exists(local), file);
            Assert.Equal(md5.ToUpperInvariant(), Md5Of(local));
            Assert.Equal(Md5Of(Path.Combine(StandIn.DataDir, "files", file)), Md5Of(local));
        }

        /// <summary>
        /// A main window with a handle (so InvokeUi marshals to this thread) and its config loaded from the
        /// stand-in runs start (StartInstall / StartPeOnly) with the download folder set, pumping the UI as the
        /// program's message loop would, until the finished run's auto-reboot step (ShowPeConfirm) has shown the
        /// PE prompt (answered "yes") and the error box (closed). Returns the engine log from the prompt on.
        /// </summary>
        static List<string> RunAndConfirm(MainForm f, string dir, Action<MainForm> start, List<string> dialogs)
        {
            IntPtr h = f.Handle;
            Call(f, "LoadConfig");
            Set(f, "_downloadDir", dir);
            List<string> log = new List<string>();
            using (System.Windows.Forms.Timer t = new System.Windows.Forms.Timer())
            {
                t.Interval = 100;
                t.Tick += delegate
                {
                    foreach (Form o in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        string n = o.GetType().Name;
                        if (n == "PeConfirmForm" && o.DialogResult != DialogResult.Yes)
                        {
                            dialogs.Add("done=" + Get(f, "_engineDone") + " " + ((string[])Get(f, "_progValues"))[4]);
                            InstallEngine eng = (InstallEngine)Get(f, "_engine");
                            Action<string> old = eng.Log;
                            eng.Log = delegate(string s) { lock (log) log.Add(s); old(s); };
                            dialogs.Add(n); o.DialogResult = DialogResult.Yes;
                        }
                        else if (n.Contains("MessageBox") && o.Visible) { dialogs.Add(n); o.Close(); }
                    }
                };
                t.Start();
                start(f);
                DateTime end = DateTime.Now.AddSeconds(120);
                while (!dialogs.Any(d => d.Contains("MessageBox")) && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
            }
            Assert.False(((Thread)Get(f, "_engineThread")).IsAlive);
            lock (log) return new List<string>(log);
        }

        // ---------------- jobs ----------------

        [Fact]
        public void J3_StartInstall_DownloadsAndVerifiesAll_ThenPeSetupFailsIntoErrorBox()
        {
            StandIn.Up();
            string dir = TempDir();
            List<string> dialogs = new List<string>();
            using (MainForm f = new MainForm())
            {
                OsEntry entry = null;
                List<string> log = RunAndConfirm(f, dir, delegate(MainForm m)
                {
                    entry = ((List<OsEntry>[])Get(m, "_cats"))[0][0];   // first row of the first tab, as page 1 offers it
                    Call(m, "StartInstall", entry);
                }, dialogs);

                KmConfig cfg = (KmConfig)Get(f, "_config");
                Assert.Equal("win10_22h2_x64.wim", entry.Filename);
                AssertServed(dir, entry.Filename, entry.Links.Md5);
                AssertServed(dir, "km10PE64.wim", cfg.PeEntries["km10pe"].Links.Md5);
                AssertServed(dir, "netdrv.exe", cfg.PeEntries["netdrv"].Links.Md5);
                AssertServed(dir, "enhance.dat", cfg.PeEntries["oesoft"].Links.Md5);
                Assert.Equal(dir, ((string[])Get(f, "_progValues"))[3]);   // parsed from the engine's "工作目录:" line

                // ShowPeConfirm → FinalizePeEnvironment fails (no BCD here), is retried once, then reported in a box
                Assert.Equal(new[] { "done=True 已就绪", "PeConfirmForm", "MessageBoxForm" }, dialogs.ToArray());
                Assert.Contains(log, s => s.StartsWith("配置 PE 环境失败, 稍后重试一次") && s.Contains("无法取得分区设备路径"));
                Assert.DoesNotContain(log, s => s.StartsWith("安装计划"));
                Assert.Equal(2, Get(f, "_page"));
                Assert.False(f.IsDisposed);
            }
        }

        [Fact]
        public void J4_StartPeOnly_DownloadsAndVerifiesPeOnly_ThenPeSetupFailsIntoErrorBox()
        {
            StandIn.Up();
            string dir = TempDir();
            List<string> dialogs = new List<string>();
            using (MainForm f = new MainForm())
            {
                List<string> log = RunAndConfirm(f, dir, delegate(MainForm m) { Call(m, "StartPeOnly"); }, dialogs);

                KmConfig cfg = (KmConfig)Get(f, "_config");
                AssertServed(dir, "km10PE64.wim", cfg.PeEntries["km10pe"].Links.Md5);
                Assert.Equal(new[] { "km10PE64.wim" }, Directory.GetFiles(dir).Select(Path.GetFileName).ToArray());
                Assert.Equal(Path.Combine(dir, "km10PE64.wim"), ((InstallEngine)Get(f, "_engine")).PeWimPath);

                Assert.Equal(new[] { "done=True 已就绪", "PeConfirmForm", "MessageBoxForm" }, dialogs.ToArray());
                Assert.Contains(log, s => s.StartsWith("配置 PE 环境失败, 稍后重试一次") && s.Contains("无法取得分区设备路径"));
                Assert.Equal(3, Get(f, "_page"));
            }
        }

        [Fact]
        public void J3_GoBackWhileTheLastFileIsVerified_StaysOnTheSelectPage_ClearedEnhanceBoxSkipsEnhance()
        {
            StandIn.Up();
            string dir = TempDir();
            List<string> dialogs = new List<string>();
            using (MainForm f = new MainForm())
            {
                IntPtr h = f.Handle;
                Call(f, "LoadConfig");
                Set(f, "_downloadDir", dir);
                ((bool[])Get(f, "_optCommon"))[2] = false;   // 下载增强 cleared: netdrv is the last file
                bool back = false;
                Thread th;
                using (System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    t.Tick += delegate
                    {
                        foreach (Form o in Application.OpenForms.Cast<Form>().ToArray())
                            if (!(o is MainForm) && o.Visible && o.DialogResult == DialogResult.None) { dialogs.Add(o.GetType().Name); o.DialogResult = DialogResult.Yes; }
                    };
                    t.Start();
                    Call(f, "StartInstall", ((List<OsEntry>[])Get(f, "_cats"))[0][0]);
                    th = (Thread)Get(f, "_engineThread");
                    DateTime end = DateTime.Now.AddSeconds(120);
                    while (th.IsAlive && DateTime.Now < end)
                    {
                        Application.DoEvents(); Thread.Sleep(20);
                        // the sidebar's U盘启动 while netdrv is verified (重新选择系统 is off then); 是 by the timer
                        if (!back && (bool)Get(f, "_verifying") && "网卡驱动".Equals(Get(f, "_activeTaskName")))
                        {
                            back = true;
                            Rectangle usb = ((Rectangle[])typeof(MainForm).GetField("NavRects", Any).GetValue(null))[1];
                            Call(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, usb.X + 5, usb.Y + 5, 0));
                        }
                    }
                    for (int i = 0; i < 50; i++) { Application.DoEvents(); Thread.Sleep(20); }
                }
                Assert.True(back && !th.IsAlive);   // the last file's run ended, not paused before an enhance download
                Assert.Equal(new[] { "MessageBoxForm" }, dialogs.ToArray());   // the go-back question only, no PE confirm
                Assert.Equal(1, Get(f, "_page"));
                Assert.False((bool)Get(f, "_engineDone"));
                Assert.True(File.Exists(Path.Combine(dir, "netdrv.exe")));
                Assert.False(File.Exists(Path.Combine(dir, "enhance.dat")));
            }
        }

        // ---------------- rules ----------------

        /// <summary>Opens a KMENC1 container as CoreHelpers documents it; null when the tag does not match.</summary>
        static byte[] Open(string container)
        {
            Assert.StartsWith("KMENC1:", container);
            byte[] body = Convert.FromBase64String(container.Substring(7));
            byte[] key = SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes("ValriNo/KMENC1/plan-key"));
            Func<byte[], byte[], byte[]> hmac = delegate(byte[] k, byte[] d) { return new HMACSHA256(k).ComputeHash(d); };
            byte[] nonce = body.Take(16).ToArray(), ct = body.Skip(16).Take(body.Length - 48).ToArray(), tag = body.Skip(body.Length - 32).ToArray();
            byte[] signed = Encoding.ASCII.GetBytes("KMENC1").Concat(nonce).Concat(ct).ToArray();
            if (!hmac(hmac(key, Encoding.ASCII.GetBytes("mac")), signed).SequenceEqual(tag)) return null;
            using (Aes aes = Aes.Create())
                return aes.CreateDecryptor(hmac(key, Encoding.ASCII.GetBytes("enc")), nonce).TransformFinalBlock(ct, 0, ct.Length);
        }

        [Fact]
        public void Plan_IsSealedKmenc1_RoundTripsWithUiOverrides_AndAChangedByteFailsTheTag()
        {
            // WriteFinalPlan's target is the Windows system root, which Mono has not; WritePlan is its writer.
            InstallEngine e = new InstallEngine();
            e.Log = delegate(string s) { };
            e.WorkspaceDir = "D:\\KMOS"; e.ImageFile = "D:\\KMOS\\win10.wim"; e.ImageExt = "wim"; e.CurrentIndex = "";
            e.WipeOtherDisks = true; e.UnattendAsUser = true; e.InjectNvmeUsb3 = true; e.OptMaster = true; e.OptPowerPlan = 2;
            e.OptChecks = new bool[15]; e.OptChecks[0] = true;
            string plan = Path.Combine(TempDir(), "AutoInstall.ini");
            Call(e, "WritePlan", plan, 1, 3, new PeBootResult { PeGuid = "{pe}", SdiGuid = "{sdi}" });

            string container = File.ReadAllText(plan, Encoding.ASCII);
            string text = Encoding.GetEncoding(936).GetString(Open(container));
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string l in new[] { "[Plan]", "Workspace=D:\\KMOS", "ImageIndex=1", "TargetDisk=1", "TargetPartition=3",
                "InjectDrivers=0", "WipeOtherDisks=1", "UnattendAccount=User", "Unattend=0", "Optimize=1",
                "Opt1=1", "Opt6=1", "Opt7=1", "Opt8=0", "PowerPlan=2", "PeEntryGuid={pe}", "SdiEntryGuid={sdi}" })
                Assert.Contains(l, lines);

            // same plan → same container; without a PE result and master switch those lines are left out
            Call(e, "WritePlan", plan, 1, 3, new PeBootResult { PeGuid = "{pe}", SdiGuid = "{sdi}" });
            Assert.Equal(container, File.ReadAllText(plan, Encoding.ASCII));
            e.OptMaster = false; e.DriverDir = "D:\\drv";
            Call(e, "WritePlan", plan, 1, 3, null);
            string text2 = Encoding.GetEncoding(936).GetString(Open(File.ReadAllText(plan, Encoding.ASCII)));
            Assert.DoesNotContain("Optimize=", text2);
            Assert.DoesNotContain("PeEntryGuid=", text2);
            Assert.Contains("InjectDrivers=1", text2);

            // the install centre seals its plan the same way, a Chinese image name and workspace kept
            StandIn.Up();
            using (InstallCenterForm c = new InstallCenterForm())
            {
                c.Show(); Application.DoEvents();
                Set(c, "_workspace", "D:\\系统"); Set(c, "_downloadedImage", "D:\\系统\\中文版.wim");
                Call(c, "WritePlan", plan, 1, 3, null);
                string text3 = Encoding.GetEncoding(936).GetString(Open(File.ReadAllText(plan, Encoding.ASCII)));
                Assert.Contains("Workspace=D:\\系统" + Environment.NewLine + "ImageFile=D:\\系统\\中文版.wim" + Environment.NewLine, text3);
            }

            byte[] body = Convert.FromBase64String(container.Substring(7));
            for (int i = 0; i < body.Length; i += 17)
            {
                byte[] bad = (byte[])body.Clone(); bad[i] ^= 1;
                Assert.Null(Open("KMENC1:" + Convert.ToBase64String(bad)));
            }
        }

        [Fact]
        public void SizeTextAndMd5Cache_Rules()
        {
            StandIn.Up();
            KmConfig cfg = ServerJobsTests.LoadConfig();   // for the staging and ISO cases below
            const long G = 1L << 30;
            Assert.Equal((long)(9.2 * G), Workspace.EstimateNeedBytes("约 5.2 GB"));
            Assert.Equal(8 * G, Workspace.EstimateNeedBytes("3G"));          // floor
            Assert.Equal(8 * G, Workspace.EstimateNeedBytes("文件大小:3.44KB"));
            Assert.Equal(8 * G, Workspace.EstimateNeedBytes(null));

            // reuse size of a WIM without MD5: exact platform bytes, else the .size record written after download
            string target = Path.Combine(TempDir(), "pe.wim");
            Func<string, object> size = s => Call(typeof(InstallEngine), "ResolveReuseSize", target, s);
            Assert.Equal(7070242069L, size("Size:7070242069"));
            Assert.Equal(1234567L, size(" 1,234,567 "));
            Assert.Equal(0L, size("25 GB"));
            File.WriteAllText(target + ".size", "4096");
            Assert.Equal(4096L, size("25 GB"));
            Assert.Equal(4096L, size(null));
            File.WriteAllText(target + ".size", "x");
            Assert.Equal(0L, size(""));

            // MD5 cache: written when the staged PE passes, valid only while length and time are unchanged
            string dir = TempDir(), src = Path.Combine(dir, "mine.wim");
            File.WriteAllText(src, "pe image");
            InstallEngine e = new InstallEngine();
            e.WorkspaceOverride = " " + dir + " ";
            e.SelectedIsoLocalPath = src;
            string st = e.SyncPeToStaging(null, null);
            string stg = InstallEngine.LmtPeStg(st);
            Assert.Equal(Path.Combine(dir, "lmt_stage"), st.TrimEnd('/', '\\'));
            Assert.Equal(st, e.StagingEfi);
            Assert.True(InstallEngine.TryMd5Cache(stg));
            File.SetLastWriteTimeUtc(stg, File.GetLastWriteTimeUtc(stg).AddSeconds(5));
            Assert.False(InstallEngine.TryMd5Cache(stg));
            e.SyncPeToStaging(null, null);
            Assert.True(InstallEngine.TryMd5Cache(stg));
            File.AppendAllText(stg, "!");
            Assert.False(InstallEngine.TryMd5Cache(stg));
            File.Delete(stg);
            Assert.False(InstallEngine.TryMd5Cache(stg));

            // a WIM is complete when its header's lookup-table resource (size at 0x30, offset at 0x38) lies
            // within the file; version and flags (0x0C, 0x10) are no range
            string wim = Path.Combine(dir, "cut.wim");
            byte[] hdr = new byte[208];
            Encoding.ASCII.GetBytes("MSWIM").CopyTo(hdr, 0);
            BitConverter.GetBytes(0x10D00).CopyTo(hdr, 0x0C); BitConverter.GetBytes(0x20082).CopyTo(hdr, 0x10);
            BitConverter.GetBytes(0x1000L).CopyTo(hdr, 0x30); BitConverter.GetBytes(200L << 20).CopyTo(hdr, 0x38);
            using (FileStream fs = File.Create(wim)) { fs.Write(hdr, 0, hdr.Length); fs.SetLength(150L << 20); }
            Func<bool> complete = () => (bool)Call(typeof(InstallEngine), "WimLooksComplete", wim);
            Assert.False(complete());                              // cut short before its lookup table
            using (FileStream fs = File.OpenWrite(wim)) fs.SetLength(201L << 20);
            Assert.True(complete());

            // a result registered by AddLocal is final: the fetcher does not download its spec again
            StagingFetcher sf = new StagingFetcher(cfg, TempDir(), null, null);
            StagedResult mine = new StagedResult { LocalPath = src };
            sf.AddLocal(new StagingSpec { Key = "km10pe", ConfigKey = "km10pe", FileName = "km10PE64.wim" }, mine);
            sf.Start(); sf.Wait();
            Assert.True(sf.Get("km10pe") == mine && mine.LocalPath == src && !mine.Downloaded);

            // a built PE ISO is reused only with a local wim of the configured version; an older one is replaced by
            // a download (whose ISO build then fails here, so the old ISO stays as the fallback)
            string lmt = TempDir(), stage = TempDir(), iso = Path.Combine(lmt, "ud", "ILMT", "KM10PE.iso"), wimLocal, err;
            Directory.CreateDirectory(Path.GetDirectoryName(iso));
            using (FileStream fs = File.Create(iso)) fs.SetLength(60L << 20);
            using (FileStream fs = File.Create(wim)) fs.SetLength(60L << 20);
            File.SetLastWriteTimeUtc(wim, File.GetLastWriteTimeUtc(iso).AddHours(-1));
            Assert.Equal(iso, LmtPrep.EnsurePeIso(lmt, stage, cfg, "km10pe", "10PE", "km10PE64.wim", "iso10", "winpe_x64.wim", "KM10PE.iso",
                wim, false, null, null, out wimLocal, out err).Replace('\\', '/'));
            Assert.Equal(Path.Combine(stage, "km10PE64.wim"), wimLocal);
            Assert.Equal(cfg.PeEntries["km10pe"].Links.Md5.ToUpperInvariant(), Md5Of(wimLocal));
        }

        [Fact]
        public void RunPeOnly_Md5FailCountStopsDownload_BadLocalCopyIsReplaced()
        {
            StandIn.Up();
            KmConfig cfg = ServerJobsTests.LoadConfig();
            string md5 = cfg.PeEntries["km10pe"].Links.Md5, dir = TempDir(), pe = Path.Combine(dir, "km10PE64.wim");
            InstallEngine e = new InstallEngine();
            e.Log = delegate(string s) { }; e.Progress = delegate(int p) { };
            e.WorkspaceOverride = dir;

            // three failed checks against this same MD5: stop without downloading
            File.WriteAllText(pe + ".md5fail", "3|" + md5.ToUpperInvariant());
            Assert.Equal(InstallEngine.Md5MismatchMessage, Assert.ThrowsAny<Exception>(() => e.RunPeOnly(cfg)).Message);
            Assert.False(File.Exists(pe));

            // failures counted against another MD5 do not count: download, verify, clear the count
            File.WriteAllText(pe + ".md5fail", "3|0123456789ABCDEF0123456789ABCDEF");
            e.RunPeOnly(cfg);
            Assert.Equal(md5.ToUpperInvariant(), Md5Of(pe));
            Assert.False(File.Exists(pe + ".md5fail"));

            // a local copy that no longer matches the platform MD5 is deleted and fetched again
            File.WriteAllBytes(pe, new byte[new FileInfo(pe).Length]);
            e.RunPeOnly(cfg);
            Assert.Equal(md5.ToUpperInvariant(), Md5Of(pe));
        }

        [Fact]
        public void DownloadFolder_ManualOverrideWinsOverRunWorkspace()
        {
            string a = TempDir(), b = TempDir();
            InstallEngine e = new InstallEngine();
            Assert.Null(e.WorkspaceRoot);                          // nothing chosen yet
            e.WorkspaceDir = b;
            Assert.Equal(Path.Combine(b, "lmt_stage", "x"), e.CreateStaging("x"));
            e.WorkspaceOverride = "  ";                            // blank override: the run's workspace
            Assert.Equal(b, e.PeDownloadDir);
            e.WorkspaceOverride = " " + a + " ";
            Assert.Equal(a, e.PeDownloadDir);
            Assert.Equal(Path.GetPathRoot(a), e.WorkspaceRoot);
            Assert.True(Directory.Exists(e.CreateStaging("x")));
            Assert.StartsWith(a, e.CreateStaging("x"));
            Directory.CreateDirectory(Path.Combine(a, "mount"));
            Assert.Equal(new[] { Path.Combine(a, "mount") }, e.PeMountDirs().ToArray());
        }
    }
}
