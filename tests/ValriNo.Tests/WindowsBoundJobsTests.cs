using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using ValriNo.App;
using ValriNo.Core;
using Xunit;
using static ValriNo.Tests.Reflect;

namespace ValriNo.Tests
{
    /// <summary>The jobs that end in Windows-only calls (J9, J10, J16, J18): each runs as far as it can here and ends in the program's own error handling.</summary>
    public class WindowsBoundJobsTests
    {
        // a left click at the centre of MainForm's static rectangle n (or NavRects[i]), through the form's MouseDown
        static void Click(MainForm f, string n, int i = 0)
        {
            object o = typeof(MainForm).GetField(n, Any).GetValue(null); Rectangle r = o is Rectangle[] ? ((Rectangle[])o)[i] : (Rectangle)o;
            Call(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0));
        }
        static string TempDir() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "km_t6_" + Guid.NewGuid().ToString("N"))).FullName; }

        // the main window with a handle (InvokeUi runs here), its config loaded from the stand-in, downloads going to a temp folder
        static MainForm Start()
        {
            StandIn.Up();
            MainForm f = new MainForm(); IntPtr h = f.Handle; Set(f, "_downloadDir", TempDir()); Call(f, "LoadConfig");
            return f;
        }

        // Runs the body in a temp folder root standing for LocalApplicationData (Mono: XDG_DATA_HOME) with root/Desktop as
        // the desktop and the program's diagnostics log on (KMRE_DIAG=1). Returns the log, root\ValriNo\ValriNo_dl.log.
        static string WithAppData(Action<string> body)
        {
            string root = TempDir(), log = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "ValriNo")).FullName, "ValriNo_dl.log");
            string[] vars = { "XDG_DATA_HOME", "XDG_DESKTOP_DIR", "KMRE_DIAG" }, old = vars.Select(Environment.GetEnvironmentVariable).ToArray();
            string[] now = { root, Directory.CreateDirectory(Path.Combine(root, "Desktop")).FullName, "1" };
            for (int i = 0; i < 3; i++) Environment.SetEnvironmentVariable(vars[i], now[i]);
            try { body(root); }
            finally { for (int i = 0; i < 3; i++) Environment.SetEnvironmentVariable(vars[i], old[i]); }
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        // Runs an action while a timer answers each dialog it opens (by answer, else OK; wait windows are left alone).
        // Returns "caption: text" of each.
        static List<string> Answering(Action run, Func<string, DialogResult> answer = null)
        {
            List<string> seen = new List<string>();
            using (Timer t = new Timer { Interval = 50 })
            {
                t.Tick += delegate
                {
                    foreach (Form o in Application.OpenForms.Cast<Form>().ToArray())
                        if (!(o is MainForm) && o.GetType().Name != "RoundWaitForm" && o.Visible && o.DialogResult == DialogResult.None)
                        {
                            FieldInfo mt = o.GetType().GetField("msgbox_text", Any);
                            seen.Add(o.Text + ": " + (mt != null ? mt.GetValue(o) : string.Join("|", o.Controls.OfType<Label>().Select(l => l.Text))));
                            o.DialogResult = answer != null ? answer(seen.Last()) : DialogResult.OK;
                        }
                };
                t.Start(); run();
            }
            return seen;
        }

        [Fact]
        public void J9_LocalPe_InstallDownloadsPeThenBootEntryFails_UninstallAndRefreshKeepTheRecord()
        {
            using (MainForm f = Start())
            {
                string dir = (string)Get(f, "_downloadDir"), state = null;
                List<string> seen = new List<string>();
                string log = WithAppData(delegate(string root)
                {
                    state = Path.Combine(root, "ValriNo", "pe_boot.txt");
                    // page 4's 安装本地PE button: no local PE, so it is downloaded and verified, then PeBoot fails (no partition device path)
                    seen.AddRange(Answering(() => Call(f, "UsbBigAction", "安装本地PE")));
                    Assert.True(File.Exists(Path.Combine(dir, "km10PE64.wim")));
                    Assert.False((bool)Get(f, "_peLocalInstalled") || File.Exists(state));
                    // with an install record the same button uninstalls: BCD fails here, flag and record stay for another try
                    File.WriteAllLines(state, new[] { "{pe}", "{sdi}" });
                    Set(f, "_peLocalInstalled", true);
                    seen.AddRange(Answering(() => Call(f, "UsbBigAction", "安装本地PE")));
                    Assert.True((bool)Get(f, "_peLocalInstalled") && File.Exists(state));
                    // bcdedit /enum fails: shown as not installed, the record is not cleared
                    Call(f, "RefreshLocalPeState");
                    Assert.True(!(bool)Get(f, "_peLocalInstalled") && File.Exists(state));
                });
                Assert.True(seen.Count == 2 && seen[1].StartsWith("卸载本地PE: 卸载失败: "), string.Join("\n", seen));
                Assert.StartsWith("安装本地PE: 本地PE安装失败: 无法取得分区设备路径", seen[0]);
                Assert.True(log.Contains("!! 本地PE安装失败") && log.Contains("!! 本地PE卸载失败"));
            }
        }

        [Fact]
        public void J10_SystemBackup_WritesAutoBackupIniThenPeStepFails_RestoreNeedsAnImage()
        {
            using (MainForm f = Start())
            {
                string dir = (string)Get(f, "_downloadDir"), img = Path.Combine(TempDir(), "bk", "KM.GHO"), wim = Path.ChangeExtension(img, ".WIM");
                Click(f, "NavRects", 2);                     // sidebar: page 6
                Set(f, "_bkBackupPath", img);                 // what the folder button's SaveFileDialog sets
                foreach (string n in new[] { "RcBkFmtWim", "RcBkChkDrv", "RcBkManual" }) Click(f, n);
                List<string> seen = Answering(() => Click(f, "RcBkBtnRestore"));
                seen.AddRange(Answering(() => Click(f, "RcBkBtnBackup"), s => s.StartsWith("一键备份系统: 即将") ? DialogResult.Yes : DialogResult.OK));
                Assert.True(seen.Count == 3 && seen[0] == "一键还原系统: 请先选择需要还原的镜像文件。", string.Join("\n", seen));   // restore: no image chosen
                Assert.Contains("备份镜像: " + wim + "\r\n方式: 手动备份\r\nPE: win10 PE\r\n\r\n", seen[1]);
                Assert.StartsWith("一键备份系统: 准备失败: 无法取得分区设备路径", seen[2]);
                Assert.True(Directory.Exists(Path.GetDirectoryName(wim)) && File.Exists(Path.Combine(dir, "km10PE64.wim")));
                byte[] ini = File.ReadAllBytes(Path.Combine(dir, "AutoBackup.ini"));
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, ini.Take(3).ToArray());
                Assert.Equal(new[] { "Mode=Backup", "Image=" + wim, "Format=WIM", "Driver=0", "Auto=0", "Pe=win10" },
                    Encoding.UTF8.GetString(ini, 3, ini.Length - 3).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
                Assert.True(6.Equals(Get(f, "_page")) && !Application.OpenForms.Cast<Form>().Any(w => w.Visible && w.GetType().Name == "RoundWaitForm"));
            }
        }

        [Fact]
        public void J16_BitLockerQueryFailsHere_NoNoticeNoPoll_AndTheRebootGatePasses()
        {
            using (MainForm f = new MainForm())
            {
                List<string> seen = null;
                string log = WithAppData(delegate { seen = Answering(() => Call(f, "StartBitLockerCheck")); });
                object rep = Get(f, "_blReport");
                Assert.True("无".Equals(Get(rep, "Source")) && !(bool)Get(rep, "NeedDecrypt"));
                Assert.StartsWith("无法检测: ", (string)Get(rep, "Summary"));
                Assert.Contains("BitLocker 检测(无): 无法检测: ", log);
                Assert.True((bool)Call(f, "BitLockerGatePassed", "安装"));   // not encrypted as far as known: no gate dialog
                Assert.True(Get(f, "_blTimer") == null && seen.Count == 0);   // no notice box, no poll timer
            }
        }

        // xunit runs tests in an AppDomain without an entry assembly, where the self copy stops at its first check.
        // A fresh domain gets one from ExecuteAssembly: the stand-in's exe, whose Main throws at once on a bad port.
        static void ProvisionInFreshDomain(string dir)
        {
            AppDomain d = AppDomain.CreateDomain("t6", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {   // the entry assembly is set before Main runs, even when Main throws
                try { d.ExecuteAssembly(typeof(KmServerStub.StubServer).Assembly.Location, new[] { "--port", "x" }); } catch (FormatException) { }
                d.SetData("dir", dir);
                d.DoCallBack(delegate
                {
                    using (MainForm f = new MainForm()) { Set(f, "_downloadDir", AppDomain.CurrentDomain.GetData("dir")); Call(f, "ProvisionSelfCopyAndShortcut", ""); }
                });
            }
            finally { AppDomain.Unload(d); }
        }

        [Fact]
        public void J18_SelfCopyOnceIntoDownloadFolder_ShortcutFailsWithoutCom_AutoRunSuppressionNestsAndRestores()
        {
            string dir = TempDir(), self = typeof(KmServerStub.StubServer).Assembly.Location, copy = Path.Combine(dir, Path.GetFileName(self)), first = null, desk = null;
            string log = WithAppData(delegate(string root)
            {
                ProvisionInFreshDomain(dir);
                Assert.Equal(File.ReadAllBytes(self), File.ReadAllBytes(copy));
                first = File.ReadAllText(Path.Combine(root, "ValriNo", "ValriNo_dl.log"));   // each domain's first line starts the log anew
                File.WriteAllText(copy, "older");                                             // an existing copy is never replaced
                ProvisionInFreshDomain(dir);
                Assert.Equal("older", File.ReadAllText(copy));
                desk = Path.Combine(root, "Desktop");
            });
            Assert.Empty(Directory.GetFiles(desk));   // no shortcut
            Assert.True(first.Contains("首次启动: 已复制本程序到下载目录 -> " + copy) && !log.Contains("已复制本程序"));
            Assert.Contains("首次启动: 创建桌面快捷方式失败(忽略): ", log);   // WScript.Shell (COM) is not here
            using (MainForm f = new MainForm())
            {
                // AutoRun: Mono keeps HKCU in a file, so the save / 0xFF / restore runs for real
                const string key = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", name = "NoDriveTypeAutoRun";
                Func<object> value = delegate { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : k.GetValue(name); };
                object before = value();
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue(name, 0x91, RegistryValueKind.DWord);
                    Call(f, "SuppressAutoRunForDiskOps", "a"); Call(f, "SuppressAutoRunForDiskOps", "b"); Assert.Equal(0xFF, value());
                    Call(f, "RestoreAutoRun"); Assert.Equal(0xFF, value());   // nested: only the outer restore writes back
                    Call(f, "RestoreAutoRun"); Assert.Equal(0x91, value());
                    // around diskpart (fails here): a value the user did not have is removed again
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.DeleteValue(name);
                    ProcResult r = (ProcResult)Call(f, "RunDiskpartLinesQuiet", new List<string> { "rescan" }, "t");
                    Assert.True(r.ExitCode != 0 && value() == null && 0.Equals(Get(f, "_autoRunSuppressDepth")));
                }
                finally { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) if (before != null) k.SetValue(name, before); else k.DeleteValue(name, false); }
            }
        }
    }
}
