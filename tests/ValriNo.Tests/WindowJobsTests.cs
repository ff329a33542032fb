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

namespace ValriNo.Tests
{
    /// <summary>Issue 4's window jobs (J1, J2/J3 window side, J5, J11-J15, J17) driven through the main window's own handlers.</summary>
    public class WindowJobsTests
    {
        /// <summary>
        /// Reads a static Rectangle field of MainForm by name with the Reflect helper's Any flags;
        /// GetValue(null) only works for a static field.
        /// </summary>
        static Rectangle Rc(string n) { return (Rectangle)typeof(MainForm).GetField(n, Any).GetValue(null); }
        /// <summary>
        /// Indexes the NavRects array of sidebar rectangles; J1 maps its indexes 0 to 3 onto pages
        /// 0, 4, 6 and 7.
        /// </summary>
        static Rectangle Nav(int i) { return ((Rectangle[])typeof(MainForm).GetField("NavRects", Any).GetValue(null))[i]; }
        /// <summary>
        /// The GUID suffix gives each call its own folder, so tests never share one; nothing here
        /// deletes it.
        /// </summary>
        static string TempDir() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "km_t4_" + Guid.NewGuid().ToString("N"))).FullName; }

        // the main window as Program.Main creates it, with a handle so its BeginInvoke calls run here
        static MainForm Start() { StandIn.Up(); MainForm f = new MainForm(); IntPtr h = f.Handle; return f; }
        // a left click at the rectangle's centre, through the form's MouseDown (OnFormMouseDown on the main window)
        static void Click(Control f, Rectangle r) { Call(f, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0)); }

        /// <summary>
        /// Calls OnPaint straight onto an off-screen 900x580 bitmap, the client size J1 checks, so
        /// no shown window is needed; the caller owns the bitmap.
        /// </summary>
        static Bitmap Paint(MainForm f)
        {
            Bitmap b = new Bitmap(900, 580);
            using (Graphics g = Graphics.FromImage(b)) Call(f, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, 900, 580)));
            return b;
        }

        static bool Has(Bitmap b, Rectangle r, Func<Color, bool> p)
        {
            // Scans row by row and stops at the first pixel the predicate accepts; an empty
            // rectangle yields false, and one reaching past the bitmap makes GetPixel throw.
            for (int y = r.Top; y < r.Bottom; y++) for (int x = r.Left; x < r.Right; x++) if (p(b.GetPixel(x, y))) return true;
            return false;
        }

        // Runs an action while a timer answers the dialogs it opens: by answer, else message boxes are closed and
        // KmConfirmBox boxes confirmed. Returns "type:caption:text/labels" of each dialog answered.
        static List<string> Answering(Action run, Func<Form, Action> answer = null)
        {
            // Entries appear in the order the dialogs were answered, which the tests index into.
            List<string> seen = new List<string>();
            // A dialog stays visible until its queued action runs, so without this set a later
            // tick would answer and record it again.
            HashSet<Form> done = new HashSet<Form>();
            // The timer ticks on the UI thread, and ShowDialog's modal loop keeps dispatching
            // those ticks, so a dialog opened synchronously inside run() is still answered while
            // run() waits on it.
            using (System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 })
            {
                t.Tick += delegate
                {
                    foreach (Form o in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        if (done.Contains(o) || !o.Visible || o is MainForm) continue;
                        Form x = o;
                        // The caller's answer wins; when it returns null the defaults below are
                        // tried.
                        Action a = answer != null ? answer(x) : null;
                        // Matched by type name because the message box form type is not reachable
                        // by its type here.
                        if (a == null && x.GetType().Name.Contains("MessageBox")) a = x.Close;
                        if (a == null && x is KmConfirmBox.Box) a = delegate { x.DialogResult = DialogResult.OK; };
                        // A form with no action is left open and looked at again on the next tick.
                        if (a == null) continue;
                        done.Add(x);
                        // Only message box forms carry msgbox_text; for other forms the text part
                        // is empty and only their labels are joined.
                        FieldInfo mt = x.GetType().GetField("msgbox_text", Any);
                        seen.Add(x.GetType().Name + ":" + x.Text + ":" + (mt != null ? mt.GetValue(x) : "")
                            + string.Join("|", x.Controls.OfType<Label>().Select(l => l.Text)));
                        // Queues the answer instead of running it inside the tick, so it runs
                        // after this handler returns, within whatever modal loop is active.
                        x.BeginInvoke(a);
                    }
                };
                t.Start();
                // Once run() returns, the using block disposes the timer, so dialogs opened
                // afterwards are not answered.
                run();
            }
            return seen;
        }

        // the stand-in serves an edited config.json during the body
        static void WithConfig(Func<string, string> edit, Action body)
        {
            // The original text is read before the edit and written back in the finally block even
            // when the body throws, so later tests see the unedited file.
            string path = Path.Combine(StandIn.DataDir, "config.json"), old = File.ReadAllText(path);
            File.WriteAllText(path, edit(old));
            try { body(); } finally { File.WriteAllText(path, old); }
        }
        /// <summary>
        /// Gives one string per category with its OsBuild values joined by commas;
        /// {"win10","win11","","win7","",""} means six buckets with the third, fifth and sixth
        /// empty.
        /// </summary>
        static string[] Cats(MainForm f) { return ((List<OsEntry>[])Get(f, "_cats")).Select(c => string.Join(",", c.Select(e => e.OsBuild))).ToArray(); }

        // ---------------- jobs ----------------

        [Fact]
        public void J1_StartsBorderless900x580OnHome_EachSidebarItemSwitchesPageAndPaints()
        {
            using (MainForm f = Start())
            {
                Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
                Assert.Equal(new Size(900, 580), f.ClientSize);
                Assert.Equal(0, Get(f, "_page"));
                Func<int> content = delegate
                {
                    // A hash seeded with 17 over every fourth pixel below y=120 and left of x=800;
                    // unchecked lets the multiply wrap instead of throwing.
                    Bitmap b = Paint(f); int h = 17;
                    for (int y = 120; y < 580; y += 4) for (int x = 0; x < 800; x += 4) h = unchecked(h * 31 + b.GetPixel(x, y).ToArgb());
                    return h;
                };
                List<int> shots = new List<int> { content() };
                // Page number per sidebar index: index 1 opens page 4, 2 opens 6, 3 opens 7.
                int[] pages = { 0, 4, 6, 7 };
                // Index 0 is clicked last to come back home; that fifth shot would match the
                // first, so only the first four are compared.
                foreach (int i in new[] { 1, 2, 3, 0 })
                {
                    Click(f, Nav(i));
                    Assert.Equal(pages[i], Get(f, "_page"));
                    shots.Add(content());
                }
                Assert.Equal(4, shots.Take(4).Distinct().Count());   // home, USB, system backup, data backup differ
            }
        }

        [Fact]
        public void J2J3_ReadinessGateAndConfig_Page1ListsTheStandInSystemsPerTab_ReloadRebuckets()
        {
            using (MainForm f = Start())
            {
                // A fresh download folder per run, so LoadSystemInfo and LoadConfig do not touch a
                // shared one.
                Set(f, "_downloadDir", TempDir());
                Call(f, "LoadSystemInfo");   // hardware rows (WMI fails here) and CheckNetwork against the stand-in
                Call(f, "LoadConfig");
                Assert.True((bool)Get(f, "_homeReady"));
                Assert.Equal(new[] { "win10", "win11", "", "win7", "", "" }, Cats(f));
                // Row 0 is preselected because the first bucket holds the win10 entry.
                Assert.Equal(0, Get(f, "_selRow"));

                // With the unedited config, which has no VIP password, the install button opens
                // page 1; J14 shows the same click refused once a password is set.
                Click(f, Rc("RcInstall"));
                Assert.Equal(1, Get(f, "_page"));
                List<OsEntry>[] cats = (List<OsEntry>[])Get(f, "_cats");
                for (int i = 0; i < 5; i++)
                {
                    // Tab i spans x from 15 + 80i, width 73; for i=2 the click lands at (211,
                    // 238).
                    Click(f, new Rectangle(15 + i * 80, 225, 73, 26));   // category tab
                    Assert.Equal(i, Get(f, "_cat"));
                    // With the buckets above, tabs 2 and 4 are empty and expect -1; the others
                    // expect row 0.
                    Assert.Equal(cats[i].Count > 0 ? 0 : -1, Get(f, "_selRow"));
                    // Pixel (5, 262) is read as the first row's left edge: its selection colour
                    // must appear exactly when the tab has entries.
                    Assert.Equal(cats[i].Count > 0, Paint(f).GetPixel(5, 262).ToArgb() == Color.FromArgb(151, 209, 237).ToArgb());   // first row drawn selected
                }
                // the advanced dialog's select-all ticks its own items, not the select page's hidden 清空其它硬盘 (5) and 6
                Answering(() => Click(f, Rc("RcOptMoreSet")), o => o.Text != "其他优化设置" ? null : (Action)delegate
                {
                    // Clicks 5 pixels inside the corner of the dialog's select-all rectangle
                    // through its ClickUp handler, then closes the dialog.
                    Rectangle all = (Rectangle)Get(o, "_rAll");
                    Call(o, "ClickUp", new Point(all.X + 5, all.Y + 5));
                    o.Close();
                });
                bool[] more = (bool[])Get(f, "_optMoreCheck");
                // After select-all exactly 13 flags of _optMoreCheck are set.
                Assert.Equal(13, more.Count(b => b));
                Assert.False(more[5] || ((bool[])Get(f, "_optMsdn"))[2]);
                Click(f, Rc("RcBack"));
                Assert.Equal(0, Get(f, "_page"));

                // a reload buckets by OsBuild ignoring case, unknown builds last; no WIN10 entry: no row selected
                WithConfig(s => s.Replace("\"osBuild\": \"win10\"", "\"osBuild\": \"Win8.1\"").Replace("\"osBuild\": \"win11\"", "\"osBuild\": \"WIN11_LTSC\"")
                    .Replace("\"osBuild\": \"win7\"", "\"osBuild\": \"winxp\""), () => Call(f, "LoadConfig"));
                // Traced from the replacements: no win10 build remains, so the first bucket is
                // empty, WIN11_LTSC fills the second, Win8.1 the third and winxp the fifth.
                Assert.Equal(new[] { "", "WIN11_LTSC", "Win8.1", "", "winxp", "" }, Cats(f));
                Assert.Equal(-1, Get(f, "_selRow"));
                Assert.True((bool)Get(f, "_cfgOk"));
            }
        }

        [Fact]
        public void J5_CustomButtonOpensDirSetForm_ItsSetButtonChangesDownloadFolder_FolderRowCreatesIt()
        {
            // The current folder is saved and put back in the finally block so the change cannot
            // reach later tests.
            string cwd = Environment.CurrentDirectory, root = TempDir();
            using (MainForm f = Start())
            {
                try
                {
                    Environment.CurrentDirectory = root;
                    List<string> seen = Answering(() => Click(f, (Rectangle)Get(f, "_rcManual")), o => o.GetType().Name != "DirSetForm" ? null : (Action)delegate
                    {
                        // Mono lists "/" as the only fixed drive: give it a letter, the current folder standing for its root
                        object it = ((IList)Get(o, "_items"))[(int)Get(o, "_sel")];
                        // GetField with no flags finds only a public instance field; setting 'T'
                        // makes the chosen folder "T:\KMOS".
                        it.GetType().GetField("Letter").SetValue(it, 'T');
                        Rectangle set = (Rectangle)Get(o, "_setBtn");
                        // The set button answers OnMouseUp, not OnMouseDown, so the release is
                        // sent at its centre.
                        Call(o, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, set.X + set.Width / 2, set.Y + set.Height / 2, 0));
                    });
                    // Nothing follows the caption, so the answered form had neither msgbox_text
                    // nor Label controls.
                    Assert.Equal("DirSetForm:下载目录设置:", seen.Single());
                    // Both the field and the ninth info text show the new folder.
                    Assert.Equal(new[] { "T:\\KMOS", "T:\\KMOS" }, new[] { Get(f, "_downloadDir"), ((string[])Get(f, "_infoTexts"))[8] });
                    // Off Windows, "T:\KMOS" contains no path separator, so it is one relative
                    // name created under the current folder root.
                    Assert.Equal(root + "/T:\\KMOS", Directory.GetDirectories(root).Single());   // one folder named "T:\KMOS" in the current folder
                }
                finally { Environment.CurrentDirectory = cwd; }

                // the folder row creates a missing folder before handing it to Explorer (which fails here)
                string dir = Path.Combine(root, "new"); Set(f, "_downloadDir", dir);
                // The folder is checked right after the click, showing it exists whether or not
                // Explorer starts.
                Click(f, Rc("RcDownloadDirValue"));
                Assert.True(Directory.Exists(dir));
            }
        }

        [Fact]
        public void J11_DataBackupReachesDataCopier_OverwriteFlagPerSide_RestoreNeedsTheFolder()
        {
            // The old XDG_DESKTOP_DIR value is kept so the finally block can restore it, null
            // included.
            string desk = TempDir(), target = TempDir(), bkFile = Path.Combine(target, "桌面", "a.txt"), old = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");
            File.WriteAllText(Path.Combine(desk, "a.txt"), "one");
            using (MainForm f = Start())
            {
                try
                {
                    // Mono takes the desktop folder from XDG_DESKTOP_DIR; the documents (home) and favourites rows are unticked
                    Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desk);
                    // Sidebar index 3 opens the data backup page, page 7, as the final assertion
                    // checks.
                    Click(f, Nav(3));
                    // Each click toggles one tick box, leaving only the desktop row ticked on both
                    // sides.
                    foreach (string n in new[] { "RcDbChkDocL", "RcDbChkFavL", "RcDbChkDocR", "RcDbChkFavR" }) Click(f, Rc(n));
                    Set(f, "_dbDir", target);   // what the folder button's FolderBrowserDialog sets
                    List<string> seen = Answering(() => Click(f, Rc("RcDbBtnBackup")));
                    // DataCopier makes target\桌面; the copy itself fails here in kernel32 GetFileAttributes (ClearReadonly) and is reported
                    Assert.True(Directory.Exists(Path.GetDirectoryName(bkFile)) && !File.Exists(bkFile));

                    // overwrite unticked (each side its own): an existing file is kept and counted, no copy is tried
                    File.WriteAllText(bkFile, "old");
                    // Turns off overwrite for the backup side only; bkFile now exists, so the next
                    // backup must skip it.
                    Click(f, Rc("RcDbChkOvrL"));
                    seen.AddRange(Answering(() => Click(f, Rc("RcDbBtnBackup"))));
                    Assert.Equal("old", File.ReadAllText(bkFile));
                    // The restore side has its own flag; desk\a.txt exists, so restore skips it
                    // and "one" survives.
                    Click(f, Rc("RcDbChkOvrR"));
                    seen.AddRange(Answering(() => Click(f, Rc("RcDbBtnRestore"))));
                    Assert.Equal("one", File.ReadAllText(Path.Combine(desk, "a.txt")));
                    // A folder that was never made, to reach the restore refusal.
                    Set(f, "_dbDir", Path.Combine(target, "missing"));
                    seen.AddRange(Answering(() => Click(f, Rc("RcDbBtnRestore"))));

                    // Three completion reports and one refusal, nothing else.
                    Assert.Equal(4, seen.Count);
                    // Zero files copied and one failure come from the first backup, whose copy
                    // failed after the folder was made.
                    Assert.True(seen[0].Contains("资料备份完成。") && seen[0].Contains("文件数：0") && seen[0].Contains("1 个文件复制失败"), seen[0]);
                    Assert.True(seen[1].Contains("资料备份完成。") && seen[1].Contains("已跳过 1 个同名文件") && !seen[1].Contains("复制失败"), seen[1]);
                    Assert.True(seen[2].Contains("资料还原完成。") && seen[2].Contains("已跳过 1 个同名文件"), seen[2]);
                    Assert.Contains("备份目录不存在, 无法还原", seen[3]);
                    // The refused restore does not create the missing folder.
                    Assert.False(Directory.Exists(Path.Combine(target, "missing")));
                    Assert.Equal(7, Get(f, "_page"));
                }
                finally { Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", old); }
            }
        }

        [Fact]
        public void J12_NewerVersionOnStandIn_ShowsHomeHint_WhoseClickOpensUpdateBox()
        {
            using (MainForm f = Start())
            {
                // The hint counts as shown when any pixel in RcUpdateHint has red above 190 and
                // blue below 150.
                Func<bool> hint = () => Has(Paint(f), Rc("RcUpdateHint"), c => c.R > 190 && c.B < 150);
                Assert.False(hint());
                Call(f, "ForceCheckTick");   // the startup fallback check: Resolve + ResolveUpdate on a pool thread
                // Pumps messages for up to 30 seconds until the background check marks
                // _softVerTried, so its posted results reach the form.
                for (DateTime end = DateTime.Now.AddSeconds(30); !(bool)Get(f, "_softVerTried") && DateTime.Now < end; ) { Application.DoEvents(); Thread.Sleep(20); }
                KmUpdateInfo u = (KmUpdateInfo)Get(f, "_softUpd");
                Assert.True(u.HasUpdate && u.LatestVersion == "1.0.1" && hint());

                // answered "以后再说": the installer is not fetched and the program stays open
                List<string> seen = Answering(() => Click(f, Rc("RcUpdateHint")), o => o.Text != "发现新版本" ? null
                    : (Action)delegate { o.Controls.OfType<Button>().Single(b => b.Text == "以后再说").PerformClick(); });
                Assert.StartsWith("Box:发现新版本:" + KmSoftVersion.PROG_NAME + "  1.0.1|当前版本: 未识别", seen.Single());
                Assert.False(f.IsDisposed);
            }
        }

        [Fact]
        public void J13_FeedbackButtonFollowsMeta_FormSubmitsTextAndScreenshotToStandIn()
        {
            // The GUID makes the content unique, so the stored record can be picked out from other
            // feedback files in the shared store.
            string png = Path.Combine(TempDir(), "shot.png"), content = "窗口反馈 " + Guid.NewGuid().ToString("N");
            // A 6x4 PNG with one red pixel, small enough to compare byte for byte once stored.
            using (Bitmap b = new Bitmap(6, 4)) { b.SetPixel(1, 1, Color.Red); b.Save(png, System.Drawing.Imaging.ImageFormat.Png); }
            using (MainForm f = Start())
            {
                Call(f, "LoadConfig");
                // the config's own switch is off: meta.feedbackEnabled decides
                WithConfig(s => s.Replace("\"showFeedback\": 1", "\"showFeedback\": 0"), () => Call(f, "LoadConfig"));
                // "1(meta)" records that the value came from meta rather than the config's own
                // switch.
                Assert.Equal("1(meta)", ((KmConfig)Get(f, "_config")).ShowFeedbackRaw);
                Assert.True(Has(Paint(f), Rc("RcFeedback"), c => c.ToArgb() == Color.FromArgb(246, 248, 250).ToArgb()));

                List<string> seen = Answering(() => Click(f, Rc("RcFeedback")), o => !(o is KmFeedbackForm) ? null : (Action)delegate
                {
                    // SetRealText fills the text boxes directly.
                    Call(Get(o, "_txtTitle"), "SetRealText", "标题");
                    Call(Get(o, "_txtDesc"), "SetRealText", content);
                    // A FileDrop data object holding the PNG path attaches the screenshot as a
                    // drag and drop would.
                    Call(o, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { png }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                    Call(Get(o, "_btn"), "OnClick", EventArgs.Empty);
                    if (!o.IsDisposed && o.Visible) o.Close();   // a failed submit leaves it open (its text kept as draft)
                });
                // seen[0] is the feedback form itself; the next answered dialog must be the submit
                // result box.
                Assert.StartsWith("Box:提交反馈:", seen[1]);
                // the success branch clears the fields before closing, so the saved draft is empty
                // (its "提交成功" box, shown after Close, is cut short by Mono's nested modal loop)
                Assert.Equal("", typeof(KmFeedbackForm).GetField("_draftDesc", Any).GetValue(null));

                // Single throws unless exactly one stored record carries this run's content.
                Dictionary<string, object> fb = Directory.GetFiles(Path.Combine(StandIn.StoreDir, "feedback"))
                    .Select(p => KmJson.Obj(KmJson.TryParse(File.ReadAllText(p)))).Single(d => KmJson.Str(d, "content") == content);
                Assert.Equal("标题", KmJson.Str(fb, "title"));
                // The record holds exactly one image URL; its last path segment names the stored
                // file.
                string url = (string)KmJson.Arr(fb["images"]).Single();
                Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(Path.Combine(StandIn.StoreDir, "images", url.Substring(url.LastIndexOf('/') + 1))));
            }
        }

        [Fact]
        public void J14J15_VipPasswordBlocksInstallUntilTyped_WrongPasswordAndAdminLoginAreRefused()
        {
            using (MainForm f = Start())
            {
                Set(f, "_downloadDir", TempDir());
                Call(f, "LoadSystemInfo");
                Call(f, "LoadConfig");   // uses up the startup reply; the reload asks for "config"
                // The password is set with spaces and a capital; typing "km2024" below unlocks it.
                WithConfig(s => s.Replace("\"vipPassword\": \"\"", "\"vipPassword\": \" Km2024 \""), () => Call(f, "LoadConfig"));
                Assert.True((bool)Get(f, "_homeReady"));
                Rectangle input = Rc("RcVipInput"), install = Rc("RcInstall"), badge = Rc("RcVipSysLabel");
                // White pixels inside the input box, 3 pixels in from its edge, mean the password
                // box is drawn.
                Func<bool> inputBox = () => Has(Paint(f), Rectangle.Inflate(input, -3, -3), c => c.ToArgb() == Color.White.ToArgb());
                // Focuses the box with a click, sends one key per character, then Enter; only
                // lowercase letters and digits map, so 'k' sends Keys.K and '2' sends Keys.D2.
                Action<string> type = delegate(string s)
                {
                    Click(f, input);
                    foreach (char c in s) Call(f, "OnKeyDown", new KeyEventArgs(char.IsDigit(c) ? Keys.D0 + (c - '0') : Keys.A + (c - 'a')));
                    Call(f, "OnKeyDown", new KeyEventArgs(Keys.Enter));
                };
                Assert.True(inputBox());
                Click(f, install);
                // The install click is refused: the page stays 0 and _vipBad is set.
                Assert.True(0.Equals(Get(f, "_page")) && (bool)Get(f, "_vipBad"));

                // A wrong password gives one box saying 密码错误 and empties the input.
                Assert.Contains("密码错误", Answering(() => type("km2025")).Single());
                Assert.True(!(bool)Get(f, "_vipUnlocked") && "".Equals(Get(f, "_vipInput")));

                // admin login (double-click on the badge) is refused by the stand-in: the gate stays shut
                string tip = null;
                // Two clicks in a row on the badge make the double click that opens the login
                // form.
                Answering(() => { Click(f, badge); Click(f, badge); }, o => !(o is VipLoginForm) ? null : (Action)delegate
                {
                    o.Controls.OfType<TextBox>().Single().Text = "admin";
                    o.Controls.OfType<Button>().Single(b => b.Text == "确定").PerformClick();
                    tip = string.Join("|", o.Controls.OfType<Label>().Select(l => l.Text));
                    // Cancel ends the login dialog's modal loop after the refusal text is read
                    // from its labels.
                    o.DialogResult = DialogResult.Cancel;
                });
                Assert.Contains("账号或密码错误", tip);
                Assert.False(KmVipSession.Active);
                Click(f, install);
                Assert.Equal(0, Get(f, "_page"));

                type("km2024");
                // Unlocked, the input box is no longer painted.
                Assert.True((bool)Get(f, "_vipUnlocked") && !inputBox());
                Click(f, install);
                Assert.Equal(1, Get(f, "_page"));
            }
        }

        [Fact]
        public void J17_InstallCentreOpensWithATabPerFamilyListingTheStandInEntries()
        {
            StandIn.Up();
            string[] tabs = null; string title = null; int[] tops = null;
            List<string> seen = Answering(delegate
            {
                using (InstallCenterForm c = new InstallCenterForm())
                {
                    // Showing the form and pumping once lets it lay out and load its entries
                    // before they are read.
                    c.Show(); Application.DoEvents();
                    // docked Fill controls leave their siblings room: tab strip under header (66) and toolbar (44), list
                    // under its count line, log under its heading
                    Func<Control, int> top = x => { int y = 0; for (; x != c; x = x.Parent) y += x.Top; return y; };
                    TabControl tc = (TabControl)Get(c, "_tabs");
                    // In order: the tab control within the form, the list within its tab page, and
                    // the log within its parent.
                    tops = new[] { top(tc), ((Control)tc.TabPages[0].Tag).Top, ((Control)Get(c, "_log")).Top };
                    tabs = ((TabControl)Get(c, "_tabs")).TabPages.Cast<TabPage>().Select(p => p.Text + ":"
                        + string.Join(",", ((ListView)p.Tag).Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[2].Text))).ToArray();
                    title = ((Label)Get(c, "_lblTitle")).Text;
                    c.Close();
                }
            });
            Assert.Empty(seen);   // no "无法加载配置" box
            Assert.Equal(new[] { "Windows 11:Windows 11 23H2 64位 专业版 WIM", "Windows 10:Windows 10 22H2 64位 专业版 WIM",
                "Windows 7:Windows 7 SP1 64位 旗舰版 ESD" }, tabs);
            Assert.Equal("Windows 11 23H2 64位 专业版", title);   // first entry selected and detailed
            // 110 is the 66 header plus the 44 toolbar.
            Assert.Equal(new[] { 110, 30, 60 }, tops);
        }

        [Fact]
        public void J17_InstallCentreDownloadCompletesWithoutAria2()
        {
            StandIn.Up();
            string dir = TempDir();
            using (InstallCenterForm c = new InstallCenterForm())
            {
                c.Show(); Application.DoEvents();
                // _current holds the selected entry, the first one listed.
                OsEntry e = (OsEntry)Get(c, "_current");
                // DownloadAll passes "" when EnsureAria2 fails (no aria2c.exe in this tree)
                Call(c, "DownloadOne", 0, "系统镜像", dir, e.Filename, e.Links, e.Links.Md5, true, "");
                byte[] want = File.ReadAllBytes(Path.Combine(StandIn.DataDir, "files", e.Filename));
                Assert.Equal(want, File.ReadAllBytes(Path.Combine(dir, e.Filename)));
                // an optional pack whose MD5 does not match is skipped (and removed), the install goes on
                Call(c, "DownloadOne", 2, "网卡驱动", dir, "netdrv.exe", e.Links, "0123456789ABCDEF0123456789ABCDEF", false, "");
                Assert.False(File.Exists(Path.Combine(dir, "netdrv.exe")));
                c.Close();
            }
        }

        // ---------------- rules ----------------

        [Fact]
        public void HandleVipKey_OnlyWhileGateFocused_MapsLettersDigits_BackDeleteEscape_CapsInput_TabSubmits()
        {
            using (MainForm f = new MainForm())
            {
                // True means the key was consumed by the password gate.
                Func<Keys, bool> key = k => (bool)Call(f, "HandleVipKey", new KeyEventArgs(k));
                Func<Keys, object> input = k => { key(k); return Get(f, "_vipInput"); };
                Assert.False(key(Keys.A));                 // no password: keys pass on
                // A non-empty _vipPwd switches the gate on.
                Set(f, "_vipPwd", "a7");
                Set(f, "_vipFocus", true);
                foreach (Keys k in new[] { Keys.Shift | Keys.A, Keys.Control | Keys.B, Keys.Alt | Keys.C, Keys.OemPeriod, Keys.F5, Keys.NumPad7 })
                    Assert.True(key(k));                   // all swallowed while focused
                // Of these keys only Shift+A and NumPad7 add characters, giving "a7"; the Control
                // and Alt combinations, the period and F5 add nothing.
                Assert.Equal("a7", Get(f, "_vipInput"));
                Assert.Equal("a", input(Keys.Back));       // Back drops one, Delete clears
                Assert.Equal("", input(Keys.Delete));
                // 69 presses plus the one below make 70, but the input stops at 64 characters.
                for (int i = 0; i < 69; i++) key(Keys.D1);
                Assert.Equal(new string('1', 64), input(Keys.D1));
                Assert.Equal("", input(Keys.Delete));
                // Escape is consumed and drops focus, so the next key passes on.
                Assert.True(key(Keys.Escape));
                Assert.False(key(Keys.A));                 // unfocused: keys pass on
                Set(f, "_vipFocus", true);
                // Typing "a7" matches _vipPwd, so the Tab that follows submits and unlocks.
                key(Keys.A); key(Keys.D7);
                Assert.True(key(Keys.Tab) && (bool)Get(f, "_vipUnlocked"));   // Tab submits like Enter
                // Once unlocked, keys pass on even though focus was set.
                Assert.False(key(Keys.B));
            }
        }
    }
}
