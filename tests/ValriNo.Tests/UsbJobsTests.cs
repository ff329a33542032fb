using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ValriNo.App;
using ValriNo.Core;
using Xunit;
using static ValriNo.Tests.Reflect;
using Timer = System.Windows.Forms.Timer;

namespace ValriNo.Tests
{
    /// <summary>Issue 5's USB jobs: J6 (USB list), J7 (make button, system pick), J8 (boot ISO), and their rules.</summary>
    public class UsbJobsTests
    {
        static void Click(MainForm f, int x, int y) { Call(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
        static void Wheel(MainForm f, int delta) { Call(f, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 400, 300, delta)); }
        static IList Devs(MainForm f) { return (IList)Get(f, "_usbDevs"); }
        static HashSet<char> Sel(MainForm f) { return (HashSet<char>)Get(f, "_usbSel"); }
        static string Str(IEnumerable e) { return string.Concat(e.Cast<object>().Select(d => d is char ? d : Get(d, "Letter"))); }
        // Mono keeps a control's own Visible flag in is_visible; Visible is false while the form is not shown.
        static bool OwnVisible(Control c) { return (bool)typeof(Control).GetField("is_visible", Any).GetValue(c); }
        static readonly Type DevType = typeof(MainForm).GetNestedType("UsbDev", BindingFlags.NonPublic);

        static object Dev(char letter, int disk, bool noLetter = false, bool blank = false)
        {
            object d = Activator.CreateInstance(DevType);
            Set(d, "Letter", letter); Set(d, "Letters", letter + ":"); Set(d, "DiskNo", disk); Set(d, "NoLetter", noLetter); Set(d, "BlankDisk", blank);
            return d;
        }
        static IList Rows(params object[] devs) { IList l = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(DevType)); foreach (object d in devs) l.Add(d); return l; }
        static void Pump(Func<bool> done)
        {
            for (DateTime end = DateTime.Now.AddSeconds(30); !done() && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
            Assert.True(done(), "timed out");
        }

        /// <summary>Waits until no USB scan (full, queued or no-letter) has run for a while.</summary>
        static void Quiet(MainForm f)
        {
            int calm = 0;
            Pump(() => (calm = !(bool)Get(f, "_usbScanWork") && !(bool)Get(f, "_usbScanPending") && (int)Get(f, "_usbNoLetterBusy") == 0 ? calm + 1 : 0) > 15);
        }
        /// <summary>A main window with a handle (InvokeUi marshals to this thread), its start-up scans done; usb: on page 4.</summary>
        static MainForm Open(bool usb = true)
        {
            StandIn.Up();
            MainForm f = new MainForm();
            IntPtr h = f.Handle;
            Quiet(f);
            if (usb) { Click(f, 850, 200); Quiet(f); }            // sidebar: U盘启动
            return f;
        }

        readonly List<string> seen = new List<string>();
        /// <summary>Answers the dialogs the program shows, noting "title: text" in seen: message boxes are closed, others get OK.</summary>
        Timer Answer()
        {
            Timer t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                foreach (Form o in Application.OpenForms.Cast<Form>().ToArray())
                {
                    string n = o.GetType().Name;
                    if (o is MainForm || n == "RoundWaitForm" || !o.Visible || o.DialogResult != DialogResult.None) continue;
                    bool mb = n == "MessageBoxForm";
                    seen.Add(o.Text + ": " + (mb ? (string)Get(o, "msgbox_text") : string.Join("|", o.Controls.OfType<Label>().Select(l => l.Text))));
                    if (mb) o.Close(); else o.DialogResult = DialogResult.OK;
                }
            };
            t.Start();
            return t;
        }

        // ---------------- jobs ----------------

        [Fact]
        public void J6_UsbPage_OpensFromSidebar_ScansEmpty_RefreshAndToggleRescan()
        {
            using (MainForm f = Open())
            using (Answer())
            {
                Assert.Equal(4, Get(f, "_page")); Assert.Empty(Devs(f)); Assert.Empty(Sel(f)); Assert.Equal("", Get(f, "_usbDrives"));
                using (Bitmap b = new Bitmap(900, 580))
                {
                    f.DrawToBitmap(b, new Rectangle(0, 0, 900, 580));  // "没有检测到U盘" in its red, inside the list box
                    int red = 0;
                    for (int x = 130; x < 670; x++) for (int y = 288; y < 314; y++) { Color c = b.GetPixel(x, y); if (c.R > 140 && c.G < 90 && c.B < 90) red++; }
                    Assert.True(red > 100, "no empty-list message: " + red);
                }
                int applied = (int)Get(f, "_usbApplyCount");
                Click(f, 724, 336);                                    // 刷新列表
                Assert.Equal(1, Get(f, "_usbPaintPending"));
                Quiet(f);
                Assert.True((int)Get(f, "_usbApplyCount") > applied);
                applied = (int)Get(f, "_usbApplyCount");
                Click(f, 600, 177);                                    // 显示移动硬盘: warning, then rescan with it on
                Assert.Equal(new[] { "显示移动硬盘: 制作启动盘建议使用U盘，移动盘制作成功率低，不建议制作！" }, seen.ToArray());
                Quiet(f);
                Assert.True((bool)Get(f, "_usbShowRemovable") && (bool)Get(f, "_usbShowAtScan") && (int)Get(f, "_usbApplyCount") > applied);
                Assert.Empty(Devs(f));                                 // no USB hard disk here either
                Click(f, 600, 177);                                    // off again: no warning
                Quiet(f);
                Assert.False((bool)Get(f, "_usbShowAtScan")); Assert.Single(seen);
                // the toggle clicked while a scan runs queues a pass: it collects under the new state and is applied
                Set(f, "_usbShowRemovable", true); Set(f, "_usbScanWork", true); Set(f, "_usbScanPending", true);
                applied = (int)Get(f, "_usbApplyCount");
                Call(f, "UsbScanWorker", new object[] { null });
                Assert.True((bool)Get(f, "_usbShowAtScan") && (int)Get(f, "_usbApplyCount") > applied);
                Quiet(f);
            }
        }

        [Fact]
        public void J7_MakeButton_NeedsADisk_ThenSystemPickListsStandInSystems()
        {
            using (MainForm f = Open())
            using (Answer())
            {
                Pump(() => (bool)Get(f, "_cfgOk"));                    // config pulled on entering page 4
                Quiet(f);
                Click(f, 400, 441);                                    // 一键制作 is inactive with nothing ticked
                Call(f, "UsbBigAction", "一键制作");                   // its action with no USB disk
                Assert.Equal(new[] { "U盘制作: 未检测到U盘, 请先插入U盘后重试!" }, seen.ToArray());
                Assert.Equal(4, Get(f, "_page"));
                Devs(f).Add(Dev('Q', -1));                             // a listed stick whose disk cannot be resolved here
                Click(f, 300, 207);
                Assert.Equal("Q:", Get(f, "_usbDrives"));
                Click(f, 400, 441);                                    // UqdShowOs → page 5
                Assert.Equal(5, Get(f, "_page"));
                Func<string[]> titles = () => ((List<OsEntry>)Get(f, "_usbSysList")).Select(e => e.Title).ToArray();
                Assert.Equal(new[] { "Windows 10 22H2 64位 专业版" }, titles());
                Click(f, 148 + 104 + 40, 190);                         // WIN11 tab
                Assert.Equal(new[] { "Windows 11 23H2 64位 专业版" }, titles());
                Click(f, 148 + 3 * 104 + 40, 190);                     // WIN7 tab: its entry is not for USB
                Assert.Empty(titles());
                Click(f, 190, 190);
                Click(f, 285, 525);                                    // 制作U盘带系统 without a row
                Click(f, 400, 256);
                Assert.Equal("Windows 10 22H2 64位 专业版", ((OsEntry)Get(f, "_usbSysEntry")).Title);
                Click(f, 515, 525);                                    // 仅制作启动U盘: the ticked letter maps to no disk
                Assert.Equal(new[] { "一键制作U盘: 请选择需要下载的系统。", "一键制作U盘: 请先在列表中勾选一个U盘/移动硬盘。" }, seen.Skip(1).ToArray());
                Assert.False((bool)Get(f, "_usbMaking"));

                // 无损升级 with a PE in the download folder; clicked again while it runs (its wait form up): ignored
                string dl = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "km_t5_" + Guid.NewGuid().ToString("N"))).FullName;
                using (FileStream pe = File.Create(Path.Combine(dl, "km10PE64.wim"))) pe.SetLength(100L << 20);
                Set(f, "_downloadDir", dl);
                Devs(f).Clear(); Devs(f).Add(Dev('Q', 9)); Sel(f).Clear(); Sel(f).Add('Q');
                seen.Clear();
                using (Timer again = new Timer { Interval = 50 })
                {
                    again.Tick += delegate { if (Application.OpenForms.Cast<Form>().Any(o => o.GetType().Name == "RoundWaitForm")) { again.Stop(); Call(f, "LosslessUpgradeUsb"); } };
                    again.Start();
                    Call(f, "LosslessUpgradeUsb");
                }
                Assert.Equal(2, seen.Count);                           // one confirm, one result (no boot partition found here)
                Assert.StartsWith("无损升级: 无损升级失败:", seen[1]);
                Quiet(f);
                Assert.False((bool)Get(f, "_usbMaking"));
            }
        }

        /// <summary>J8 through the ISO bar, then the ISO-mode make button's path rules (build when missing, burn when present).</summary>
        [Fact]
        public void J8_IsoBar_GenIsoFailsIntoErrorBox_IsoModeMakeChecksThePath()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "km_t5_" + Guid.NewGuid().ToString("N"))).FullName;
            string iso = Path.Combine(dir, "out.iso"), have = Path.Combine(dir, "have.iso");
            File.WriteAllBytes(have, new byte[1]);
            using (MainForm f = Open())
            using (Answer())
            using (Timer guard = new Timer { Interval = 30000 })
            {
                bool hung = false;                                     // a wait form that nothing closes is ended here
                guard.Tick += delegate { foreach (Form o in Application.OpenForms.Cast<Form>().ToArray()) if (o.GetType().Name == "RoundWaitForm") { hung = true; o.Close(); } };
                guard.Start();
                Panel bar = (Panel)Get(f, "_isoBarPanel");
                TextBox path = (TextBox)Get(f, "_isoPath");
                Button gen = bar.Controls.OfType<Button>().Single();
                Assert.True(bar.Parent == f && path.Parent == bar && gen.Text == "生成ISO" && !OwnVisible(bar));   // shown in ISO mode only
                Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "快马PE.iso"), path.Text);
                Devs(f).Add(Dev('Q', 9));
                Click(f, 300, 207);
                Click(f, 405, 518);                                    // ISO格式 → confirm → ISO mode
                Assert.StartsWith("ISO模式: 此模式新手不建议使用", seen.Single());
                Assert.True(OwnVisible(bar));
                path.Text = "   ";
                Call(gen, "OnClick", EventArgs.Empty);
                path.Text = iso;
                Call(gen, "OnClick", EventArgs.Empty);                 // returns once the build has failed
                Assert.Equal(new[] { "生成ISO: 请先填写 ISO 保存路径。", "生成ISO: 生成ISO失败：\n未找到PE镜像(请先下载PE)" }, seen.Skip(1).ToArray());
                Assert.False(File.Exists(iso));
                path.Text = " " + iso + " ";
                Click(f, 400, 441);                                    // 一键制作 in ISO mode, no image: build (fails here, and says so), no burn
                Assert.True(!hung && !File.Exists(iso) && seen.Count == 4, string.Join(" / ", seen));
                Assert.StartsWith("ISO格式: 生成ISO失败：\n", seen[3]);
                path.Text = have;
                Click(f, 400, 441);                                    // an image: burn confirm (closed = no)
                Assert.StartsWith("ISO格式: ISO格式将【清空整盘】并重建分区", seen[4]); Assert.Contains("镜像: have.iso", seen[4]);
                Call(f, "IsoBurnUsb", iso);
                Sel(f).Clear();
                Call(f, "IsoBurnUsb", have);
                Assert.Equal(new[] { "ISO格式: 未选择有效的 ISO 镜像文件。", "ISO格式: 请先在列表中勾选一个U盘/移动硬盘。" }, seen.Skip(5).ToArray());
                Click(f, 300, 207);
                Click(f, 405, 518);                                    // ISO mode off: no dialog, bar hidden
                Assert.True(!OwnVisible(bar) && seen.Count == 7);
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), o => o.GetType().Name == "RoundWaitForm");
            }
        }

        // ---------------- rules ----------------

        [Fact]
        public void ScanApplyMergeAndNoLetterRows_SelectionRules_SelectedTarget()
        {
            object cache = Get(typeof(MainForm), "_usbDiskMapCache");
            using (MainForm f = Open())
            using (Answer())
            {
                HashSet<char> sel = Sel(f);
                Action<IList> apply = r => Call(f, "ApplyUsbScan", r);
                apply(Rows(Dev('E', 2)));
                Assert.Equal("E/E:", Str(sel) + "/" + Get(f, "_usbDrives"));   // one stick: ticked by default
                apply(Rows(Dev('E', 2), Dev('G', 3)));
                Assert.Empty(sel);                                     // two: the user chooses
                Click(f, 300, 241);                                    // tick G
                apply(Rows(Dev('E', 2), Dev('G', 3), Dev('H', 4)));
                Assert.Equal("G", Str(sel));                           // a fresh pick survives a changed set
                apply(Rows(Dev('E', 2), Dev('H', 4)));
                Assert.Empty(sel);                                     // a vanished letter is dropped
                Set(f, "_usbShowRemovable", true);
                apply(Rows());                                         // scanned with the other toggle state: ignored
                Assert.Equal("EH", Str(Devs(f)));
                Set(f, "_usbShowRemovable", false);
                apply(Rows(Dev('E', 2)));
                Call(f, "MergeUsbScan", new object[] { null });
                Call(f, "MergeUsbScan", Rows(Dev('E', -1), Dev('3', 2, true), Dev('4', 4, true, true), Dev('F', -1)));
                Assert.Equal("4EF/E/E:", Str(Devs(f)) + "/" + Str(sel) + "/" + Get(f, "_usbDrives"));   // same letter or disk: not added
                Call(f, "MergeUsbScan", Rows(Dev((char)Call(typeof(MainForm), "NoLetterKey", 21), 21, true)));
                Assert.Equal(4, Devs(f).Count);                        // disk 21's placeholder key is no drive letter ('0' + 21 was 'E')

                object[] a = { '\0', 0 };
                Func<string> target = () => Call(f, "SelectedTarget", a) + "/" + (char)a[0] + "/" + a[1];
                Assert.Equal("True/E/2", target());
                try
                {
                    Set(typeof(MainForm), "_usbDiskMapCache", new Dictionary<char, int> { { 'F', 5 } });
                    sel.Clear(); sel.Add('F');
                    Assert.Equal("True/F/5", target());                // disk from the letter map
                    Set(typeof(MainForm), "_usbDiskMapCache", new Dictionary<char, int> { { 'E', 5 } });
                    Assert.Equal("False/F/-1", target());              // unknown letter: not disk 0
                    sel.Clear();
                    Assert.Equal("False/\0/-1", target());
                }
                finally { Set(typeof(MainForm), "_usbDiskMapCache", cache); }

                // no-letter rows: a letter is needed first (none can be given here), a blank disk skips that step
                Devs(f).Clear(); Devs(f).Add(Dev('3', 3, true)); Devs(f).Add(Dev('4', 4, true, true));
                Click(f, 300, 207);
                Click(f, 400, 441);                                    // 一键制作
                Assert.StartsWith("U盘制作: 这块U盘当前没有盘符, 自动分配盘符失败:\r\n磁盘 3 上没有可挂载盘符的卷\r\n", seen.Single());
                Assert.Equal("3/4", Str(sel) + "/" + Get(f, "_page"));   // the placeholder row stays ticked
                Click(f, 300, 241);
                Click(f, 246, 448);                                    // 无损升级 on a disk with no partitions
                Assert.Equal("无损升级: 这块U盘当前没有任何分区, 无法无损升级。\r\n请先点「初始化U盘」把它重建为可用分区。", seen[1]);
                Assert.Equal("4", Str(sel));
            }
        }

        [Fact]
        public void DiskpartScripts_DiskSizeLettersFormatAndMbr()
        {
            Func<string, object[], string> s = (n, a) => string.Join("|", (List<string>)Call(typeof(MainForm), n, a));
            const string head = "rescan|select disk 3|attributes disk clear readonly|clean|";
            const string parts = "create partition primary size=304|format fs=fat32 quick label=KMPE|active|create partition primary|";
            const string tail = "select partition 1|assign letter=K|select partition 2|assign letter=L|exit";
            Assert.Equal(head + "convert mbr|" + parts + "format fs=exfat quick label=KMData|" + tail,
                s("MakeDualDiskpartScript", new object[] { 3, 304, 'K', 'L', true, false }));     // GPT/unknown: convert
            Assert.Equal(head + parts + "format fs=ntfs quick label=KMData|" + tail,
                s("MakeDualDiskpartScript", new object[] { 3, 304, 'K', 'L', false, true }));     // already MBR
            Assert.Equal(head + "convert mbr|exit", s("MakeUsbCleanScript", new object[] { 3, false }));
            Assert.Equal(head + "exit", s("MakeUsbCleanScript", new object[] { 3, true }));
            Assert.Equal("rescan|select disk 3|" + parts + "format fs=ntfs quick label=KMData|" + tail,
                s("MakeUsbRebuildScript", new object[] { 3, 304, 'K', 'L', false }));          // after a clean: no clean
            Assert.Equal(head + "convert mbr|create partition primary|select partition 1|format fs=ntfs quick label=KMPE|active|assign|exit",
                s("DiskpartScript", new object[] { 3, "" }));
            Assert.EndsWith("|active|assign letter=K|exit", s("DiskpartScript", new object[] { 3, "K" }));

            // a script that cannot be written is not run: diskpart would read an earlier run's file
            string path = Path.Combine(Path.GetTempPath(), "km_diskpart.txt");
            File.Delete(path); Directory.CreateDirectory(path);
            try { Assert.StartsWith("写入 diskpart 脚本失败: ", ((ProcResult)Call(typeof(MainForm), "RunDiskpartLines", new List<string> { "exit" })).OutputText); }
            finally { Directory.Delete(path); }
        }

        [Fact]
        public void SystemPickWheel_MovesSelectionAndEntryTogether()
        {
            using (MainForm f = Open(false))
            {
                List<OsEntry> list = (List<OsEntry>)Get(f, "_usbSysList");
                for (int i = 0; i < 6; i++) list.Add(new OsEntry { Title = "os" + i });
                Set(f, "_page", 5);
                Click(f, 400, 256);                                    // first row
                Func<string> state = () => Get(f, "_usbSysScroll") + "/" + Get(f, "_usbSysSel") + "/" + (Get(f, "_usbSysEntry") is OsEntry e ? e.Title : "-");
                Assert.Equal("0/0/os0", state());
                Wheel(f, -120); Assert.Equal("1/1/os1", state());      // selection pushed down with the view
                for (int i = 0; i < 5; i++) Wheel(f, -120);
                Assert.Equal("2/2/os2", state());                      // 6 rows, 4 shown
                Wheel(f, 120); Assert.Equal("1/2/os2", state());       // still visible: kept
                Click(f, 400, 256 + 64 * 2); Assert.Equal("1/3/os3", state());
                Set(f, "_usbSysSel", -1); Set(f, "_usbSysEntry", null);
                Wheel(f, 120); Wheel(f, -120);
                Assert.Equal("1/-1/-", state());                       // none picked stays none
            }
        }
    }
}
