/*
 * Builds the main window of a members' stock-out tool and routes every user action through the
 * shared Store, Reports, License and AdminAuth classes. The constructor lays out a header, seven
 * tabs and a status bar. It then starts a 60-second license timer and, once the window is shown,
 * checks for an online update on a pool thread and re-checks the license. Each tab reads and
 * writes Store directly, and after any change the handler re-runs the affected Refresh methods so
 * grids, combo boxes and the open report stay in step. Outbound slips are collected in memory in
 * outLines and are written only by SaveOutbound. A license that is revoked, expired, or neither
 * licensed nor in trial disables the window until LicenseForm restores it, or the window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FenvaVo
{
    class MainForm : Form
    {
        // 出库行（一次可以带多件商品）
        ComboBox outMember, outItem;
        DateTimePicker outDate;
        TextBox outNote, outPrice;
        NumericUpDown outQty;
        DataGridView outGrid;
        Label outTotal;
        /// <summary>
        /// Lines of the slip being built on the outbound tab. Nothing reaches Store until
        /// SaveOutbound passes this list, and ClearOutbound then empties it. Each row of outGrid
        /// holds the same OutLine object in its Tag, so DeleteSelectedLine removes a line by
        /// reference.
        /// </summary>
        List<OutLine> outLines = new List<OutLine>();
        // 入库行
        ComboBox inItem;
        NumericUpDown inQty;
        TextBox inPrice, inNote, inSupplier;
        DataGridView inGrid;
        DataGridView outRecordGrid, inRecordGrid;
        TabControl mainTabs;
        TabPage recordsTab;
        // 会员
        DataGridView memberGrid;
        TextBox memCode, memName, memDept, memPhone, memNote;
        /// <summary>
        /// Member copied into the edit fields by SelectMember. It is the object taken from
        /// Store.Members through the row Tag, so UpdateMember and ToggleMember change it in place
        /// before asking Store to persist it. It is null until a row is picked and again after a
        /// delete.
        /// </summary>
        Member selectedMember;
        // 商品
        DataGridView itemGrid;
        TextBox itName, itSpec, itUnit, itBarcode, itPrice, itStock, itNote;
        /// <summary>
        /// Item shown in the item edit fields. Like selectedMember, it is the object from
        /// Store.Items found through the row Tag, so UpdateItem assigns its fields directly before
        /// calling Store.UpdateItem.
        /// </summary>
        Item selectedItem;
        // 报表
        ComboBox reportMode;
        DateTimePicker reportPicker;
        Label reportSummary;
        TextBox reportSearch;
        TabControl reportTabs;
        DataGridView dailyGrid, dailyDetailGrid, personGrid, personItemGrid, detailGrid;
        /// <summary>
        /// Result of the most recent GenerateReport, reused by ExportReport for the file name and
        /// content. Saves and deletes regenerate it only when it is non-null.
        /// </summary>
        ReportData lastReport;
        string adminUser;
        // 授权
        Label licenseStatus, licenseMachine, headerUnit, headerAdmin, headerLicense;
        TextBox unitBox;
        StatusStrip status;
        Timer licenseTimer;
        /// <summary>
        /// Set while the lock dialog is open, so the timer tick and the Shown handler cannot stack
        /// a second lock dialog on top of the first.
        /// </summary>
        bool licenseLockShown = false;
        /// <summary>
        /// Day stamp in yyyyMMdd form from the last LicenseGuard.Start call. It stays empty until
        /// the first start in this session, and it limits the guard to one start per check day.
        /// </summary>
        string lastGuardCheck = "";

        /// <summary>
        /// The signed-in user is handed to AdminAuth before any tab is built, because
        /// BuildLicenseTab reads AdminAuth.CurrentIsPrimary to decide whether to show the admin
        /// button. BuildHeader must run before BuildLicenseTab, because RefreshLicenseLabels,
        /// called from inside it, writes headerUnit and headerLicense.
        /// </summary>
        public MainForm(string user)
        {
            adminUser = user;
            AdminAuth.CurrentUser = user;
            Text = "晨光会员出库管理 V1.0";
            Size = new Size(1280, 820);
            MinimumSize = new Size(1100, 700);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Regular);
            AutoScaleMode = AutoScaleMode.Dpi;
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 3;
            root.ColumnCount = 1;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            Controls.Add(root);
            root.Controls.Add(BuildHeader(), 0, 0);

            TabControl tabs = new TabControl();
            mainTabs = tabs;
            tabs.Dock = DockStyle.Fill;
            tabs.Font = new Font("Microsoft YaHei UI", 10f);
            tabs.Padding = new Point(18, 6);
            // Tab order matters during construction. BuildOutTab calls RefreshItemCombo while
            // inItem is still null, so only the outbound combo is filled at that point; BuildInTab
            // then calls RefreshItemCombo again to fill inItem.
            tabs.TabPages.Add(BuildOutTab());
            tabs.TabPages.Add(BuildInTab());
            recordsTab = BuildRecordsTab();
            tabs.TabPages.Add(recordsTab);
            tabs.TabPages.Add(BuildMemberTab());
            tabs.TabPages.Add(BuildItemTab());
            tabs.TabPages.Add(BuildReportTab());
            tabs.TabPages.Add(BuildLicenseTab());
            foreach (TabPage p in tabs.TabPages)
            {
                p.BackColor = Color.White;
                p.Padding = new Padding(6);
            }
            root.Controls.Add(tabs, 0, 1);

            status = new StatusStrip();
            ToolStripStatusLabel dataDirLabel = new ToolStripStatusLabel("数据目录：" + Store.DataDir + "（SQLite）");
            dataDirLabel.Spring = true; dataDirLabel.TextAlign = ContentAlignment.MiddleLeft;
            ToolStripStatusLabel licenseLabel = new ToolStripStatusLabel("");
            // The license label is given the name "lic" so RefreshLicenseLabels can look it up by
            // key in status.Items.
            licenseLabel.Name = "lic"; status.Items.Add(dataDirLabel); status.Items.Add(licenseLabel);
            root.Controls.Add(status, 0, 2);
            // Called again here because the earlier call from BuildLicenseTab ran before status
            // existed and so skipped the status-bar label.
            RefreshLicenseLabels();
            // 定时检查机器码授权状态（60秒/次），管理员一旦删除授权，本机自动失效
            licenseTimer = new Timer();
            licenseTimer.Interval = 60000;
            licenseTimer.Tick += delegate { LicenseTimerTick(); };
            licenseTimer.Start();
            // The update request runs on a pool thread, because FetchUpdate blocks for up to 12
            // seconds on each of its timeouts. A positive result is sent back to the UI thread
            // with BeginInvoke before any message box appears. Every failure, including having no
            // network, is swallowed.
            Shown += delegate {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                    try
                    {
                        Dictionary<string, object> up = FetchUpdate();
                        if (up != null && ToBool(up, "has_update"))
                        {
                            BeginInvoke((Action)delegate { ApplyUpdate(up, true); });
                        }
                    }
                    catch { /* 离线不影响使用 */ }
                });
                // The license check is queued with BeginInvoke rather than run inline, so the
                // window finishes appearing before a lock dialog can open. It uses the same three
                // lock conditions as LicenseTimerTick.
                BeginInvoke((Action)delegate {
                    LicenseState st = License.Refresh();
                    RefreshLicenseLabels();
                    if (st.Revoked || st.Expired || (!st.Licensed && !st.TrialActive)) LockForLicense(st);
                });
            };
        }

        // ---------- 在线更新 ----------
        private Dictionary<string, object> FetchUpdate()
        {
            // Blocking GET with 12-second connect and read timeouts. Exceptions from the request
            // or the JSON parse propagate to the caller. When the JSON root is not an object, the
            // as-cast returns null, which ApplyUpdate treats as no update.
            string url = "https://updates.example/update_api.php?software=fenvavo&version=1.0.0";
            System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 12000; req.ReadWriteTimeout = 12000;
            using (System.Net.WebResponse resp = req.GetResponse())
            using (System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                object o = ser.DeserializeObject(sr.ReadToEnd());
                return o as Dictionary<string, object>;
            }
        }

        // 把反序列化后的 Boolean（可能是 bool/true/"true"），规范成明确的 C# bool
        private static bool ToBool(Dictionary<string, object> d, string key)
        {
            object v;
            // A null map, a missing key or a null value all count as false. Any value that is not
            // a bool is compared as text, so "True" and "TRUE" give true, while the number 1
            // becomes "1" and gives false.
            if (d == null || !d.TryGetValue(key, out v) || v == null) return false;
            if (v is bool) return (bool)v;
            return string.Equals(Convert.ToString(v), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Entry point for the manual button, which passes silent = false so network and parse
        /// errors are shown. The startup path calls FetchUpdate itself and passes on only a
        /// positive result.
        /// </summary>
        private void CheckUpdate(bool silent)
        {
            try
            {
                Dictionary<string, object> d = FetchUpdate();
                ApplyUpdate(d, silent);
            }
            catch (Exception ex)
            {
                if (!silent) MessageBox.Show("在线更新检查失败：" + ex.Message, "在线更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ApplyUpdate(Dictionary<string, object> d, bool silent)
        {
            // A null response or a has_update value that is not true ends here, with a "latest
            // version" message unless the call is silent.
            if (d == null || !ToBool(d, "has_update"))
            {
                if (!silent) MessageBox.Show("当前已是最新版本 V1.0。", "在线更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A missing version, notes or url key falls back to an empty string, so the dialog
            // still shows and the link check below simply fails.
            string newVer = d.ContainsKey("version") ? Convert.ToString(d["version"]) : "";
            string notes = d.ContainsKey("notes") ? Convert.ToString(d["notes"]) : "";
            string url = d.ContainsKey("url") ? Convert.ToString(d["url"]) : "";
            if (DialogResult.Yes == MessageBox.Show("发现新版本 " + newVer + "。\r\n\r\n" + notes + "\r\n\r\n是否打开下载地址？", "发现新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Information))
            {
                if (url != "" && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) System.Diagnostics.Process.Start(url);
            }
        }

        // 定时检查——授权被删除/过期/试用结束 → 立即锁机
        private void LicenseTimerTick()
        {
            // Pending guard results are applied first so that the Refresh below sees them. The
            // labels are redrawn only when ApplyPending returns true.
            if (LicenseGuard.ApplyPending()) RefreshLicenseLabels();
            LicenseState st = License.Refresh();
            // Same lock rule as at startup. Revoked or expired always locks, and so does having
            // neither a license nor an active trial.
            if (st.Revoked || st.Expired || (!st.Licensed && !st.TrialActive))
            {
                LockForLicense(st);
            }
            else
            {
                DateTime now = DateTime.Now;
                string todayStr = now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                // On a check day the guard starts once. lastGuardCheck then holds today's stamp,
                // so the later 60-second ticks that day skip it, and the stamp for a new day lets
                // it run again.
                if (LicenseGuard.IsCheckDay(now) && lastGuardCheck != todayStr)
                {
                    lastGuardCheck = todayStr;
                    LicenseGuard.Start();
                }
            }
        }

        /// <summary>
        /// Stops the timer and disables the whole form while LicenseForm is modal. Only an OK
        /// result followed by a fresh License.Refresh that shows a license or an active trial
        /// re-enables the form, clears the lock flag and restarts the timer. Every other outcome
        /// closes the main window. Returning early when the form is disposed avoids showing a
        /// dialog on a closed form.
        /// </summary>
        private void LockForLicense(LicenseState st)
        {
            if (licenseLockShown || IsDisposed) return;
            licenseLockShown = true;
            if (licenseTimer != null) licenseTimer.Stop();
            Enabled = false;
            using (LicenseForm f = new LicenseForm(st))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    LicenseState st2 = License.Refresh();
                    if (st2.Licensed || st2.TrialActive)
                    {
                        Enabled = true;
                        if (mainTabs != null) mainTabs.Enabled = true;
                        licenseLockShown = false;
                        RefreshLicenseLabels();
                        if (licenseTimer != null) licenseTimer.Start();
                        return;
                    }
                }
            }
            // Mono ignores Close on a disabled form, so it is enabled first.
            Enabled = true;
            Close();
            return;
        }

        // 首次加载：按显示器分辨率自动调整窗口大小，最大只占当前屏幕
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Lowers the constructor's 1100×700 minimum so the window can shrink to fit smaller
            // screens.
            MinimumSize = new Size(900, 600);
            System.Drawing.Rectangle wa = Screen.FromControl(this).WorkingArea;
            // Clamps the window to its screen's working area and centres it. Example: 1280×820 on
            // a 1366×728 area gives 1280×728, with a left offset of (1366−1280)/2 = 43 and a top
            // offset of 0.
            int w = Math.Min(Width, wa.Width), h = Math.Min(Height, wa.Height);
            Size = new Size(w, h);
            Location = new Point(wa.Left + (wa.Width - w) / 2, wa.Top + (wa.Height - h) / 2);
        }

        // -------------------------- 表头 --------------------------
        Panel BuildHeader()
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Fill;
            p.BackColor = Color.FromArgb(0x1f, 0x4e, 0x79);
            Label t = new Label();
            t.Text = "晨光会员出库";
            t.ForeColor = Color.White;
            t.Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold);
            t.AutoSize = true; t.Location = new Point(18, 10);
            p.Controls.Add(t);
            // headerUnit is rewritten by RefreshLicenseLabels whenever the unit name or license
            // state is refreshed. headerAdmin is fixed for the whole session.
            headerUnit = new Label();
            headerUnit.Text = "单位：" + Store.GetSetting("unitName");
            headerUnit.ForeColor = Color.FromArgb(0xd6, 0xe8, 0xf8);
            headerUnit.AutoSize = true; headerUnit.Location = new Point(20, 40);
            p.Controls.Add(headerUnit);
            headerAdmin = new Label();
            headerAdmin.Text = "管理员：" + adminUser;
            headerAdmin.ForeColor = Color.FromArgb(0xd6, 0xe8, 0xf8);
            headerAdmin.AutoSize = true; headerAdmin.Location = new Point(360, 40);
            p.Controls.Add(headerAdmin);
            headerLicense = new Label();
            headerLicense.Text = "";
            headerLicense.ForeColor = Color.FromArgb(0xff, 0xd6, 0x99);
            // Fixed size with right alignment, so long license status text stays in a box along
            // the right edge of the header.
            headerLicense.AutoSize = false;
            headerLicense.TextAlign = ContentAlignment.MiddleRight;
            headerLicense.Location = new Point(700, 22);
            headerLicense.Size = new Size(540, 24);
            p.Controls.Add(headerLicense);
            return p;
        }

        /// <summary>
        /// Shared grid style: read-only, no blank add row, and single full-row selection. Because
        /// of this, every handler can treat SelectedRows[0] as the one chosen record. Columns share
        /// the width by fill weight.
        /// </summary>
        static DataGridView Grid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                ColumnHeadersDefaultCellStyle = { Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold) }
            };
        }
        /// <summary>
        /// FillWeight gives the column its share of the width relative to the other columns.
        /// Sorting is turned off, so rows stay in the order the Refresh methods add them.
        /// </summary>
        static void Col(DataGridView g, string header, int weight)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
            c.HeaderText = header; c.FillWeight = weight; c.SortMode = DataGridViewColumnSortMode.NotSortable;
            g.Columns.Add(c);
        }
        static Label L(string text, int x, int y, int w)
        {
            return new Label { Text = text, AutoSize = true, Location = new Point(x, y), Width = w };
        }
        static TextBox T(int x, int y, int w)
        {
            return new TextBox { Location = new Point(x, y), Width = w };
        }
        static Button B(string text, int x, int y, int w)
        {
            return new Button { Text = text, Location = new Point(x, y), Width = w, Height = 30 };
        }

        // -------------------------- 出库 --------------------------
        TabPage BuildOutTab()
        {
            TabPage p = new TabPage("出库");
            TableLayoutPanel lay = new TableLayoutPanel();
            lay.Dock = DockStyle.Fill; lay.RowCount = 3; lay.ColumnCount = 1;
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            p.Controls.Add(lay);

            Panel header = new Panel(); header.Dock = DockStyle.Fill; header.Padding = new Padding(8);
            header.Controls.Add(L("日期", 12, 18, 40));
            outDate = new DateTimePicker(); outDate.Format = DateTimePickerFormat.Custom;
            outDate.CustomFormat = "yyyy-MM-dd"; outDate.Location = new Point(56, 14); outDate.Width = 130;
            outDate.Value = DateTime.Now;
            header.Controls.Add(outDate);
            header.Controls.Add(L("领取人（号码/姓名/电话）", 206, 18, 180));
            outMember = new ComboBox(); outMember.DropDownStyle = ComboBoxStyle.DropDown;
            outMember.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            outMember.AutoCompleteSource = AutoCompleteSource.CustomSource;
            outMember.Location = new Point(370, 14); outMember.Width = 160;
            // Enter resolves the typed code, name or phone through Store.ResolveMember and
            // replaces the text with that member's Display. The key is suppressed only on a match,
            // so an unmatched entry keeps the default Enter handling.
            outMember.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Enter)
                {
                    Member hit = Store.ResolveMember(outMember.Text);
                    if (hit != null) { outMember.Text = hit.Display; e.SuppressKeyPress = true; }
                }
            };
            header.Controls.Add(outMember);
            header.Controls.Add(L("备注", 540, 18, 40));
            outNote = T(584, 14, 400);
            header.Controls.Add(outNote);

            header.Controls.Add(L("商品/条码（扫码后回车）", 12, 66, 190));
            outItem = new ComboBox(); outItem.DropDownStyle = ComboBoxStyle.DropDown;
            outItem.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            outItem.AutoCompleteSource = AutoCompleteSource.CustomSource;
            outItem.Location = new Point(178, 62); outItem.Width = 260;
            // As the label says, a scan followed by Enter adds the line straight away, without the
            // button.
            outItem.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; AddOutLine(); }
            };
            header.Controls.Add(outItem);
            header.Controls.Add(L("数量", 448, 66, 40));
            // Bounded from 1 to 999999, so the int cast in AddOutLine never sees zero or a
            // negative quantity.
            outQty = new NumericUpDown(); outQty.Minimum = 1; outQty.Maximum = 999999; outQty.Value = 1;
            outQty.Location = new Point(492, 62); outQty.Width = 70;
            header.Controls.Add(outQty);
            header.Controls.Add(L("单价", 576, 66, 40));
            outPrice = T(620, 62, 90);
            header.Controls.Add(outPrice);
            header.Controls.Add(L("可不填", 714, 66, 60));
            Button addBtn = B("添加到清单", 860, 60, 110);
            addBtn.Click += delegate { AddOutLine(); };
            header.Controls.Add(addBtn);
            lay.Controls.Add(header, 0, 0);

            outGrid = Grid();
            Col(outGrid, "商品", 32); Col(outGrid, "规格", 18); Col(outGrid, "单位", 10);
            Col(outGrid, "数量", 12); Col(outGrid, "单价", 14); Col(outGrid, "金额", 14);
            lay.Controls.Add(outGrid, 0, 1);

            Panel foot = new Panel(); foot.Dock = DockStyle.Fill;
            outTotal = new Label(); outTotal.Text = "合计：￥0.00（只统计填了单价的）";
            outTotal.AutoSize = true; outTotal.Location = new Point(10, 18);
            outTotal.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            foot.Controls.Add(outTotal);
            FlowLayoutPanel fp = new FlowLayoutPanel();
            fp.FlowDirection = FlowDirection.RightToLeft; fp.Dock = DockStyle.Right; fp.Width = 560; fp.Padding = new Padding(0, 8, 8, 0);
            Button saveBtn = B("保存出库", 0, 0, 110); saveBtn.Click += delegate { SaveOutbound(); };
            Button recBtn = B("查看出入库记录", 0, 0, 130); recBtn.Click += delegate { ShowRecords(); };
            Button delBtn = B("删除选中行", 0, 0, 110); delBtn.Click += delegate { DeleteSelectedLine(); };
            Button clearBtn = B("清空", 0, 0, 80); clearBtn.Click += delegate { ClearOutbound(); };
            fp.Controls.Add(saveBtn); fp.Controls.Add(recBtn); fp.Controls.Add(delBtn); fp.Controls.Add(clearBtn);
            foot.Controls.Add(fp);
            lay.Controls.Add(foot, 0, 2);

            // Fills both combo boxes at build time. outMember.Text is still empty here, so
            // RefreshMemberCombo preselects no member.
            RefreshMemberCombo();
            RefreshItemCombo();
            return p;
        }

        // -------------------------- 入库 --------------------------
        TabPage BuildInTab()
        {
            TabPage p = new TabPage("入库");
            TableLayoutPanel lay = new TableLayoutPanel();
            lay.Dock = DockStyle.Fill; lay.RowCount = 2; lay.ColumnCount = 1;
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 124));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            p.Controls.Add(lay);

            Panel header = new Panel(); header.Dock = DockStyle.Fill;
            header.Controls.Add(L("商品/条码（扫码后回车）", 12, 18, 180));
            inItem = new ComboBox(); inItem.DropDownStyle = ComboBoxStyle.DropDown;
            inItem.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            inItem.AutoCompleteSource = AutoCompleteSource.CustomSource;
            inItem.Location = new Point(178, 14); inItem.Width = 250;
            // Enter in the inbound combo saves the receipt at once, whereas Enter on the outbound
            // tab only adds a line to the slip.
            inItem.KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; SaveInbound(); }
            };
            header.Controls.Add(inItem);
            header.Controls.Add(L("数量", 438, 18, 40));
            inQty = new NumericUpDown(); inQty.Minimum = 1; inQty.Maximum = 999999; inQty.Value = 1;
            inQty.Location = new Point(482, 14); inQty.Width = 70;
            header.Controls.Add(inQty);
            header.Controls.Add(L("单价", 566, 18, 40));
            inPrice = T(610, 14, 90);
            header.Controls.Add(inPrice);
            header.Controls.Add(L("可不填", 704, 18, 60));
            header.Controls.Add(L("备注", 770, 18, 40));
            inNote = T(814, 14, 220);
            header.Controls.Add(inNote);
            Button saveBtn = B("入库", 12, 48, 100); saveBtn.Click += delegate { SaveInbound(); };
            header.Controls.Add(saveBtn);
            Button recBtn = B("查看出入库记录", 122, 48, 130); recBtn.Click += delegate { ShowRecords(); };
            header.Controls.Add(recBtn);
            header.Controls.Add(L("商家/供应商", 410, 54, 90));
            inSupplier = T(504, 48, 250);
            header.Controls.Add(inSupplier);
            header.Controls.Add(L("入库不是必须的；出库时库存不够也允许保存。", 266, 96, 420));
            lay.Controls.Add(header, 0, 0);

            inGrid = Grid();
            Col(inGrid, "时间", 18); Col(inGrid, "商品", 24); Col(inGrid, "商家", 18);
            Col(inGrid, "数量", 10); Col(inGrid, "单价", 12); Col(inGrid, "备注", 22);
            lay.Controls.Add(inGrid, 0, 1);

            RefreshInGrid();
            RefreshItemCombo();
            return p;
        }

        // -------------------------- 出入库记录页 --------------------------
        TabPage BuildRecordsTab()
        {
            TabPage p = new TabPage("出入库记录");
            TableLayoutPanel lay = new TableLayoutPanel();
            lay.Dock = DockStyle.Fill; lay.RowCount = 2; lay.ColumnCount = 1;
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            p.Controls.Add(lay);

            Panel header = new Panel(); header.Dock = DockStyle.Fill;
            Label tip = L("管理员可查看并删除选中的出入库记录；删除出库记录会退回库存，删除入库记录会扣回库存。", 12, 12, 900);
            tip.ForeColor = Color.FromArgb(90, 90, 90);
            header.Controls.Add(tip);
            lay.Controls.Add(header, 0, 0);

            TabControl sub = new TabControl();
            sub.Dock = DockStyle.Fill;

            TabPage outPage = new TabPage("出库记录");
            TableLayoutPanel outLay = new TableLayoutPanel();
            outLay.Dock = DockStyle.Fill; outLay.RowCount = 2;
            outLay.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            outLay.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            // RefreshRecordGrids stores each OutRecord in its row's Tag, and DeleteOutRecord reads
            // the record back from there.
            outRecordGrid = Grid();
            Col(outRecordGrid, "时间", 20); Col(outRecordGrid, "单号", 8); Col(outRecordGrid, "领取人", 18);
            Col(outRecordGrid, "商品明细", 30); Col(outRecordGrid, "数量", 8); Col(outRecordGrid, "金额", 10);
            Col(outRecordGrid, "备注", 20);
            outLay.Controls.Add(outRecordGrid, 0, 0);
            FlowLayoutPanel outFp = new FlowLayoutPanel();
            outFp.FlowDirection = FlowDirection.LeftToRight; outFp.Dock = DockStyle.Fill; outFp.Padding = new Padding(8, 6, 0, 0);
            Button delOutBtn = B("删除选中出库记录", 0, 0, 150); delOutBtn.Click += delegate { DeleteOutRecord(); };
            outFp.Controls.Add(delOutBtn);
            outLay.Controls.Add(outFp, 0, 1);
            outPage.Controls.Add(outLay);
            sub.TabPages.Add(outPage);

            TabPage inPage = new TabPage("入库记录");
            TableLayoutPanel inLay = new TableLayoutPanel();
            inLay.Dock = DockStyle.Fill; inLay.RowCount = 2;
            inLay.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            inLay.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            inRecordGrid = Grid();
            Col(inRecordGrid, "时间", 18); Col(inRecordGrid, "单号", 8); Col(inRecordGrid, "商品", 22);
            Col(inRecordGrid, "商家", 18); Col(inRecordGrid, "数量", 8); Col(inRecordGrid, "单价", 10);
            Col(inRecordGrid, "备注", 24);
            inLay.Controls.Add(inRecordGrid, 0, 0);
            FlowLayoutPanel inFp = new FlowLayoutPanel();
            inFp.Dock = DockStyle.Fill; inFp.Padding = new Padding(8, 6, 0, 0);
            Button delInBtn = B("删除选中入库记录", 0, 0, 150); delInBtn.Click += delegate { DeleteInRecord(); };
            inFp.Controls.Add(delInBtn);
            inLay.Controls.Add(inFp, 0, 1);
            inPage.Controls.Add(inLay);
            sub.TabPages.Add(inPage);

            lay.Controls.Add(sub, 0, 1);
            // First fill of both record grids. ShowRecords and every save or delete refill them
            // afterwards.
            RefreshRecordGrids();
            return p;
        }

        // -------------------------- 会员页 --------------------------
        TabPage BuildMemberTab()
        {
            TabPage p = new TabPage("会员");
            TableLayoutPanel lay = new TableLayoutPanel();
            lay.Dock = DockStyle.Fill; lay.RowCount = 2; lay.ColumnCount = 1;
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
            p.Controls.Add(lay);

            memberGrid = Grid();
            Col(memberGrid, "ID", 6); Col(memberGrid, "号码", 12); Col(memberGrid, "姓名", 16);
            Col(memberGrid, "部门/科室", 18); Col(memberGrid, "电话", 14); Col(memberGrid, "状态", 8);
            Col(memberGrid, "备注", 26);
            // Selection changes copy the row's member into the edit fields. RefreshMemberGrid
            // calls SelectMember once more after tagging the rows.
            memberGrid.SelectionChanged += delegate { SelectMember(); };
            lay.Controls.Add(memberGrid, 0, 0);

            Panel edit = new Panel(); edit.Dock = DockStyle.Fill; edit.Padding = new Padding(8); edit.BackColor = Color.White;
            edit.Controls.Add(L("号码", 12, 18, 40));
            memCode = T(56, 14, 100);
            edit.Controls.Add(memCode);
            edit.Controls.Add(L("姓名", 170, 18, 40));
            memName = T(214, 14, 140);
            edit.Controls.Add(memName);
            edit.Controls.Add(L("部门/科室", 368, 18, 80));
            memDept = T(452, 14, 180);
            edit.Controls.Add(memDept);
            edit.Controls.Add(L("电话", 646, 18, 40));
            memPhone = T(690, 14, 160);
            edit.Controls.Add(memPhone);
            edit.Controls.Add(L("可不填", 858, 18, 60));
            edit.Controls.Add(L("备注", 12, 58, 40));
            memNote = T(56, 54, 850);
            edit.Controls.Add(memNote);
            FlowLayoutPanel fp = new FlowLayoutPanel();
            fp.Location = new Point(12, 100); fp.Size = new Size(900, 40);
            Button addBtn = B("新增会员", 0, 0, 100); addBtn.Click += delegate { AddMember(); };
            Button saveBtn = B("保存修改", 0, 0, 100); saveBtn.Click += delegate { UpdateMember(); };
            Button toggleBtn = B("停用/启用", 0, 0, 100); toggleBtn.Click += delegate { ToggleMember(); };
            Button delBtn = B("删除", 0, 0, 80); delBtn.Click += delegate { DeleteMember(); };
            fp.Controls.Add(addBtn); fp.Controls.Add(saveBtn); fp.Controls.Add(toggleBtn); fp.Controls.Add(delBtn);
            edit.Controls.Add(fp);
            lay.Controls.Add(edit, 0, 1);

            RefreshMemberGrid();
            return p;
        }

        // -------------------------- 商品页 --------------------------
        TabPage BuildItemTab()
        {
            TabPage p = new TabPage("商品");
            TableLayoutPanel lay = new TableLayoutPanel();
            lay.Dock = DockStyle.Fill; lay.RowCount = 2; lay.ColumnCount = 1;
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
            p.Controls.Add(lay);

            itemGrid = Grid();
            Col(itemGrid, "编号", 6); Col(itemGrid, "名称", 22); Col(itemGrid, "条码", 16);
            Col(itemGrid, "规格", 16); Col(itemGrid, "单位", 8); Col(itemGrid, "单价", 10);
            Col(itemGrid, "库存", 8); Col(itemGrid, "备注", 24);
            itemGrid.SelectionChanged += delegate { SelectItem(); };
            lay.Controls.Add(itemGrid, 0, 0);

            Panel edit = new Panel(); edit.Dock = DockStyle.Fill; edit.Padding = new Padding(8);
            edit.Controls.Add(L("名称", 12, 18, 40));
            itName = T(56, 14, 180);
            edit.Controls.Add(itName);
            edit.Controls.Add(L("规格", 250, 18, 40));
            itSpec = T(294, 14, 150);
            edit.Controls.Add(itSpec);
            edit.Controls.Add(L("单位", 460, 18, 40));
            itUnit = T(504, 14, 80);
            edit.Controls.Add(itUnit);
            edit.Controls.Add(L("单价", 600, 18, 40));
            itPrice = T(644, 14, 90);
            edit.Controls.Add(itPrice);
            edit.Controls.Add(L("可不填", 740, 18, 60));
            edit.Controls.Add(L("库存", 810, 18, 40));
            itStock = T(854, 14, 80);
            edit.Controls.Add(itStock);
            edit.Controls.Add(L("条码", 12, 58, 40));
            itBarcode = T(56, 54, 200);
            edit.Controls.Add(itBarcode);
            edit.Controls.Add(L("备注", 270, 58, 40));
            itNote = T(314, 54, 600);
            edit.Controls.Add(itNote);
            FlowLayoutPanel fp = new FlowLayoutPanel();
            fp.Location = new Point(12, 100); fp.Size = new Size(900, 40);
            Button addBtn = B("新增商品", 0, 0, 100); addBtn.Click += delegate { AddItem(); };
            Button saveBtn = B("保存修改", 0, 0, 100); saveBtn.Click += delegate { UpdateItem(); };
            Button delBtn = B("删除", 0, 0, 80); delBtn.Click += delegate { DeleteItem(); };
            fp.Controls.Add(addBtn); fp.Controls.Add(saveBtn); fp.Controls.Add(delBtn);
            edit.Controls.Add(fp);
            lay.Controls.Add(edit, 0, 1);

            RefreshItemGrid();
            return p;
        }

        // -------------------------- 报表页 --------------------------
        TabPage BuildReportTab()
        {
            TabPage p = new TabPage("报表");
            TableLayoutPanel lay = new TableLayoutPanel();
            lay.Dock = DockStyle.Fill; lay.RowCount = 2; lay.ColumnCount = 1;
            lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
            lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            p.Controls.Add(lay);

            Panel header = new Panel(); header.Dock = DockStyle.Fill;
            header.Controls.Add(L("报表类型", 12, 18, 70));
            reportMode = new ComboBox(); reportMode.DropDownStyle = ComboBoxStyle.DropDownList;
            reportMode.Items.Add("日报"); reportMode.Items.Add("月报"); reportMode.Items.Add("年报");
            // Monthly is the default. The same index selects GenerateReport's mode: 0 daily, 2
            // yearly, anything else monthly.
            reportMode.SelectedIndex = 1;
            reportMode.Location = new Point(86, 14); reportMode.Width = 90;
            header.Controls.Add(reportMode);
            header.Controls.Add(L("日期", 190, 18, 40));
            reportPicker = new DateTimePicker(); reportPicker.Format = DateTimePickerFormat.Custom;
            reportPicker.CustomFormat = "yyyy年MM月"; reportPicker.ShowUpDown = true;
            reportPicker.Location = new Point(234, 14); reportPicker.Width = 150;
            reportPicker.Value = DateTime.Now;
            header.Controls.Add(reportPicker);
            // Only the picker's display format follows the mode. Its Value keeps the full date,
            // and Reports.Build receives it together with the mode string.
            reportMode.SelectedIndexChanged += delegate {
                if (reportMode.SelectedIndex == 0) reportPicker.CustomFormat = "yyyy年MM月dd日";
                else if (reportMode.SelectedIndex == 2) reportPicker.CustomFormat = "yyyy年";
                else reportPicker.CustomFormat = "yyyy年MM月";
            };
            Button genBtn = B("生成报表", 400, 12, 100); genBtn.Click += delegate { GenerateReport(); };
            header.Controls.Add(genBtn);
            Button expBtn = B("导出 Excel 报表", 510, 12, 140); expBtn.Click += delegate { ExportReport(); };
            header.Controls.Add(expBtn);
            Button dirBtn = B("打开数据文件夹", 660, 12, 130); dirBtn.Click += delegate { OpenDataFolder(); };
            header.Controls.Add(dirBtn);
            header.Controls.Add(L("快速定位", 800, 18, 70));
            reportSearch = T(872, 14, 124);
            // Each keystroke re-filters the rows already loaded, without rebuilding the report.
            reportSearch.TextChanged += delegate { ApplyReportFilter(); };
            header.Controls.Add(reportSearch);
            // L returns an auto-sized label; AutoSize is turned off so the fixed 850 px width
            // applies, with a height that fits the 10 pt font.
            reportSummary = L("", 12, 54, 760);
            reportSummary.AutoSize = false; reportSummary.Width = 850;
            reportSummary.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            reportSummary.Height = 26;
            header.Controls.Add(reportSummary);
            lay.Controls.Add(header, 0, 0);

            reportTabs = new TabControl();
            reportTabs.Dock = DockStyle.Fill;

            TabPage personPage = new TabPage("按人员统计");
            personGrid = Grid();
            Col(personGrid, "人员", 28); Col(personGrid, "部门/科室", 28); Col(personGrid, "数量", 18); Col(personGrid, "金额", 18);
            personPage.Controls.Add(personGrid);
            reportTabs.TabPages.Add(personPage);

            TabPage personItemPage = new TabPage("人员商品明细");
            personItemGrid = Grid();
            Col(personItemGrid, "人员", 16); Col(personItemGrid, "部门/科室", 18); Col(personItemGrid, "商品", 24);
            Col(personItemGrid, "规格", 14); Col(personItemGrid, "单位", 10); Col(personItemGrid, "数量", 10);
            Col(personItemGrid, "金额", 12);
            personItemPage.Controls.Add(personItemGrid);
            reportTabs.TabPages.Add(personItemPage);

            TabPage dailyPage = new TabPage("按日期统计");
            dailyGrid = Grid();
            Col(dailyGrid, "日期", 26); Col(dailyGrid, "数量", 24); Col(dailyGrid, "金额", 24);
            dailyPage.Controls.Add(dailyGrid);
            reportTabs.TabPages.Add(dailyPage);

            TabPage dailyDetailPage = new TabPage("按日期明细");
            dailyDetailGrid = Grid();
            Col(dailyDetailGrid, "日期", 14); Col(dailyDetailGrid, "人员", 14); Col(dailyDetailGrid, "商品", 22);
            Col(dailyDetailGrid, "规格", 12); Col(dailyDetailGrid, "单位", 8); Col(dailyDetailGrid, "数量", 8);
            Col(dailyDetailGrid, "金额", 10);
            dailyDetailPage.Controls.Add(dailyDetailGrid);
            reportTabs.TabPages.Add(dailyDetailPage);

            TabPage detailPage = new TabPage("出库明细");
            detailGrid = Grid();
            Col(detailGrid, "时间", 18); Col(detailGrid, "人员", 14); Col(detailGrid, "商品", 20);
            Col(detailGrid, "规格", 12); Col(detailGrid, "单位", 8); Col(detailGrid, "数量", 8);
            Col(detailGrid, "单价", 10); Col(detailGrid, "金额", 10);
            detailPage.Controls.Add(detailGrid);
            reportTabs.TabPages.Add(detailPage);

            lay.Controls.Add(reportTabs, 0, 1);
            // Fills all five report grids at startup, so the report tab opens with the current
            // month's figures.
            GenerateReport();
            return p;
        }

        // -------------------------- 授权页 --------------------------
        TabPage BuildLicenseTab()
        {
            TabPage p = new TabPage("授权");
            p.BackColor = Color.FromArgb(247, 249, 252);
            Panel box = new Panel();
            box.Dock = DockStyle.Fill; box.Padding = new Padding(20); box.BackColor = Color.White;
            p.Controls.Add(box);

            licenseStatus = new Label();
            licenseStatus.AutoSize = true;
            licenseStatus.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
            licenseStatus.Location = new Point(20, 18);
            box.Controls.Add(licenseStatus);
            box.Controls.Add(L("机器码", 20, 60, 60));
            licenseMachine = new Label();
            licenseMachine.AutoSize = true;
            licenseMachine.Font = new Font("Consolas", 12f, FontStyle.Bold);
            licenseMachine.Location = new Point(88, 57);
            box.Controls.Add(licenseMachine);
            box.Controls.Add(L("单位名称", 20, 100, 70));
            unitBox = T(96, 96, 300);
            unitBox.Text = Store.GetSetting("unitName");
            box.Controls.Add(unitBox);
            Button unitBtn = B("保存单位名称", 410, 94, 120); unitBtn.Click += delegate { SaveUnit(); };
            box.Controls.Add(unitBtn);
            Button licBtn = B("打开授权窗口（一键/手工）", 20, 144, 220); licBtn.Click += delegate { OpenLicenseWindow(); };
            box.Controls.Add(licBtn);
            Button copyBtn = B("复制机器码", 250, 144, 110); copyBtn.Click += delegate { CopyMachine(); };
            box.Controls.Add(copyBtn);
            Button pwdBtn = B("修改管理员密码", 370, 144, 140); pwdBtn.Click += delegate { ChangePassword(); };
            box.Controls.Add(pwdBtn);
            Button adminBtn = B("管理员管理", 520, 144, 110); adminBtn.Click += delegate { ManageAdmins(); };
            // The button exists for every admin but is shown and enabled only for the primary
            // admin. ManageAdmins checks the same flag again.
            adminBtn.Enabled = AdminAuth.CurrentIsPrimary;
            adminBtn.Visible = AdminAuth.CurrentIsPrimary;
            box.Controls.Add(adminBtn);
            Button refreshBtn = B("刷新状态", 640, 144, 100); refreshBtn.Click += delegate { RefreshLicenseLabels(); };
            box.Controls.Add(refreshBtn);
            Button questionBtn = B("设置我的密保问题", 750, 144, 140);
            questionBtn.Click += delegate {
                using (SecurityQuestionForm f = new SecurityQuestionForm()) f.ShowDialog(this);
            };
            box.Controls.Add(questionBtn);
            Button updBtn = B("检查在线更新", 20, 190, 110); updBtn.Click += delegate { CheckUpdate(false); };
            box.Controls.Add(updBtn);
            Label help = new Label();
            help.AutoSize = false;
            help.Location = new Point(20, 232);
            help.Size = new Size(900, 180);
            help.ForeColor = Color.Gray;
            help.Text = "授权方式：\r\n1. 一键申请：点“打开授权窗口”，在“一键申请”页提交；管理员在网站后台同意后，点“查询审核结果”自动授权。\r\n2. 手工授权：管理员在网站后台生成授权码，粘贴到“手工授权码”页保存。\r\n3. 长期码 WL- 开头；限期码 WL1- 开头，带到期日期。\r\n4. 软件只显示机器码。新电脑首次运行有 90 天试用。\r\n5. 忘记密码可在登录页用“本地密保重置”；后台同意重置后，本机联网会自动更新密码。";
            box.Controls.Add(help);

            // Runs before status exists. RefreshLicenseLabels skips the status-bar label in that
            // case, and the constructor calls it again once the bar is built.
            RefreshLicenseLabels();
            return p;
        }

        /// <summary>
        /// Rebuilds the list from active members only, sorted by code and then name. The
        /// autocomplete source holds each member's code, name, phone (empty ones skipped) and
        /// display string. The member currently typed is first resolved to an Id and shown again
        /// only if still active, so disabling a member clears the field.
        /// </summary>
        void RefreshMemberCombo()
        {
            Member cur = Store.ResolveMember(outMember.Text);
            int curId = cur == null ? 0 : cur.Id;
            outMember.Items.Clear();
            AutoCompleteStringCollection ac = new AutoCompleteStringCollection();
            foreach (Member m in Store.Members.Where(x => x.Active).OrderBy(x => x.Code).ThenBy(x => x.Name))
            {
                string d = m.Display;
                outMember.Items.Add(d);
                if (m.Code.Length > 0) ac.Add(m.Code);
                ac.Add(m.Name);
                if (m.Phone.Length > 0) ac.Add(m.Phone);
                ac.Add(d);
            }
            outMember.AutoCompleteCustomSource = ac;
            if (curId > 0)
            {
                Member x = Store.FindMember(curId);
                outMember.Text = (x != null && x.Active) ? x.Display : "";
            }
            else outMember.Text = "";
        }

        /// <summary>
        /// Rebuilds both item combo boxes from all items ordered by name, with barcode, name, spec
        /// and Id text for autocomplete. Empty barcodes and specs are left out. The previous
        /// selection is kept by Id, and the inbound combo is skipped while inItem is null, as it is
        /// during BuildOutTab.
        /// </summary>
        void RefreshItemCombo()
        {
            int curId = outItem.SelectedItem == null ? 0 : ((Item)outItem.SelectedItem).Id;
            outItem.Items.Clear();
            AutoCompleteStringCollection ac = new AutoCompleteStringCollection();
            foreach (Item it in Store.Items.OrderBy(x => x.Name))
            {
                outItem.Items.Add(it);
                if (it.Barcode.Length > 0) ac.Add(it.Barcode);
                ac.Add(it.Name);
                if (it.Spec.Length > 0) ac.Add(it.Spec);
                ac.Add(it.Id.ToString());
            }
            outItem.AutoCompleteCustomSource = ac;
            if (curId > 0)
            {
                for (int i = 0; i < outItem.Items.Count; i++) if (((Item)outItem.Items[i]).Id == curId) { outItem.SelectedIndex = i; break; }
            }
            // When the old Id is gone or nothing was selected, index 0 is chosen, so a combo with
            // any items always has a selection. AddOutLine and SaveInbound still check the typed
            // text against it.
            if (outItem.SelectedIndex < 0 && outItem.Items.Count > 0) outItem.SelectedIndex = 0;
            // 入库页面的商品下拉也同步刷新
            if (inItem != null)
            {
                int inCur = inItem.SelectedItem == null ? 0 : ((Item)inItem.SelectedItem).Id;
                inItem.Items.Clear();
                AutoCompleteStringCollection acIn = new AutoCompleteStringCollection();
                foreach (Item it in Store.Items.OrderBy(x => x.Name))
                {
                    inItem.Items.Add(it);
                    if (it.Barcode.Length > 0) acIn.Add(it.Barcode);
                    acIn.Add(it.Name);
                    if (it.Spec.Length > 0) acIn.Add(it.Spec);
                    acIn.Add(it.Id.ToString());
                }
                inItem.AutoCompleteCustomSource = acIn;
                if (inCur > 0)
                {
                    for (int i = 0; i < inItem.Items.Count; i++) if (((Item)inItem.Items[i]).Id == inCur) { inItem.SelectedIndex = i; break; }
                }
                if (inItem.SelectedIndex < 0 && inItem.Items.Count > 0) inItem.SelectedIndex = 0;
            }
        }

        void AddOutLine()
        {
            // The selected item is used only when the typed text is empty or matches it: the text
            // is contained in its ToString, or equals its barcode or name ignoring case. Otherwise
            // the text goes to Store.ResolveItem. Example: item "Pen" is selected and "6901",
            // another item's barcode, is typed, so ResolveItem decides.
            Item it = outItem.SelectedItem as Item;
            string txt = outItem.Text == null ? "" : outItem.Text.Trim();
            if (it == null || (txt.Length > 0 && !it.ToString().Contains(txt) && !it.Barcode.Equals(txt, StringComparison.OrdinalIgnoreCase) && !it.Name.Equals(txt, StringComparison.OrdinalIgnoreCase)))
            {
                it = Store.ResolveItem(txt);   // 避免同名商品选错，允许智能匹配
            }
            if (it == null)
            {
                MessageBox.Show("没有找到商品。请扫码，或输入完整的条码、名称、规格、编号；同名商品请输入条码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            int qty = (int)outQty.Value;
            decimal? price = null;
            // An empty price is allowed and stored as null. Non-empty text is parsed with
            // NumberStyles.Number in the current culture, which accepts sign, group separators and
            // a decimal point; anything else cancels the add.
            if (outPrice.Text.Trim().Length > 0)
            {
                decimal pv;
                if (!decimal.TryParse(outPrice.Text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out pv))
                {
                    MessageBox.Show("单价只能填数字，或留空不填。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                price = pv;
            }
            // Name, spec and unit are copied from the item now, so later edits on the item tab do
            // not change lines already on the slip.
            OutLine ln = new OutLine { ItemId = it.Id, ItemName = it.Name, Spec = it.Spec, Unit = it.Unit, Qty = qty, Price = price };
            outLines.Add(ln);
            RebuildOutGrid();
            // Resets the inputs and returns focus to the item box so the next scan can follow at
            // once.
            outItem.Text = ""; outQty.Value = 1; outPrice.Clear();
            outItem.Focus();
        }

        /// <summary>
        /// Redraws the slip from outLines and adds up only lines whose Amount has a value. Example:
        /// one line with amount 12.50 and one with no price give a total of 12.50. With no priced
        /// lines at all, the label reads 0.00.
        /// </summary>
        void RebuildOutGrid()
        {
            outGrid.Rows.Clear();
            decimal total = 0; bool any = false;
            foreach (OutLine ln in outLines)
            {
                string a = ln.Amount.HasValue ? ln.Amount.Value.ToString("0.00") : "";
                if (ln.Amount.HasValue) { total += ln.Amount.Value; any = true; }
                int idx = outGrid.Rows.Add(new object[] { ln.ItemName, ln.Spec, ln.Unit, ln.Qty, ln.Price.HasValue ? ln.Price.Value.ToString("0.00") : "", a });
                outGrid.Rows[idx].Tag = ln;
            }
            outTotal.Text = (any ? "合计：￥" + total.ToString("0.00") : "合计：￥0.00") + "（只统计填了单价的）";
        }

        void DeleteSelectedLine()
        {
            if (outGrid.SelectedRows.Count == 0) return;
            // The row's Tag is the OutLine itself, so Remove matches by reference even when two
            // lines have the same item and quantity.
            OutLine ln = outGrid.SelectedRows[0].Tag as OutLine;
            if (ln != null) outLines.Remove(ln);
            RebuildOutGrid();
        }

        /// <summary>
        /// Empties the slip, note, price and quantity, but leaves the chosen member and the date as
        /// they are.
        /// </summary>
        void ClearOutbound()
        {
            outLines.Clear(); outGrid.Rows.Clear(); outNote.Clear(); outPrice.Clear();
            outQty.Value = 1; outItem.Text = ""; outTotal.Text = "合计：￥0.00（只统计填了单价的）";
        }

        /// <summary>
        /// Requires a resolvable member and at least one line. Stock is not checked here, in line
        /// with the inbound tab's note that short stock still saves.
        /// </summary>
        void SaveOutbound()
        {
            Member m = Store.ResolveMember(outMember.Text);
            if (m == null)
            {
                MessageBox.Show("没有找到领取人。请输入完整的姓名、号码或电话；如果同名，请输入号码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (outLines.Count == 0)
            {
                MessageBox.Show("请先添加商品。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Keeps the picked day but takes the clock time of the save. Example: a back-dated day
            // saved at 14:05:30 gets that day at 14:05:30, which also orders same-day records.
            DateTime t = outDate.Value.Date.Add(DateTime.Now.TimeOfDay);
            OutRecord rec = Store.SaveOut(m, outLines, t, outNote.Text.Trim());
            // After Store.SaveOut, the item grid and combo boxes are refreshed to show the new
            // stock, then the record grids, then the report if one was built. Only then is the
            // slip cleared.
            RefreshItemGrid();
            RefreshItemCombo();
            RefreshRecordGrids();
            if (lastReport != null) GenerateReport();
            ClearOutbound();
            MessageBox.Show("出库成功，单号 #" + rec.Id + "，领取人：" + m.Display + "。\r\n库存已扣减，可到“出入库记录”查看。", "保存成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // -------------------------- 出入库记录 --------------------------
        void RefreshRecordGrids()
        {
            if (outRecordGrid != null)
            {
                outRecordGrid.Rows.Clear();
                // Newest first, with ties broken by the higher Id. Each row sums its line
                // quantities and joins the items. Example: lines A×2 and B×3 give "A ×2；B ×3" and
                // a quantity of 5.
                foreach (OutRecord r in Store.Outs.OrderByDescending(x => x.Time).ThenByDescending(x => x.Id))
                {
                    int qty = 0;
                    System.Text.StringBuilder names = new System.Text.StringBuilder();
                    foreach (OutLine ln in r.Lines)
                    {
                        qty += ln.Qty;
                        if (names.Length > 0) names.Append("；");
                        names.Append(ln.ItemName).Append(" ×").Append(ln.Qty);
                    }
                    int idx = outRecordGrid.Rows.Add(new object[] { r.Time.ToString("yyyy-MM-dd HH:mm"), "#" + r.Id, r.MemberName, names.ToString(), qty,
                        r.Total.HasValue ? r.Total.Value.ToString("0.00") : "", r.Note });
                    outRecordGrid.Rows[idx].Tag = r;
                }
            }
            if (inRecordGrid != null)
            {
                inRecordGrid.Rows.Clear();
                foreach (InRecord r in Store.Ins.OrderByDescending(x => x.Time).ThenByDescending(x => x.Id))
                {
                    int idx = inRecordGrid.Rows.Add(new object[] { r.Time.ToString("yyyy-MM-dd HH:mm"), "#" + r.Id, r.ItemName, r.Supplier, r.Qty,
                        r.Price.HasValue ? r.Price.Value.ToString("0.00") : "", r.Note });
                    inRecordGrid.Rows[idx].Tag = r;
                }
            }
        }

        void ShowRecords()
        {
            // Switches to the records tab before refreshing, so the grids are current when they
            // appear.
            if (mainTabs != null && recordsTab != null) mainTabs.SelectedTab = recordsTab;
            RefreshRecordGrids();
        }

        /// <summary>
        /// Needs a selected row. After a Yes confirmation, Store removes the record; according to
        /// the prompt, its stock is returned. The grids and combo boxes are then refreshed. Any
        /// exception from Store is shown as a message box instead of propagating.
        /// </summary>
        void DeleteOutRecord()
        {
            if (outRecordGrid == null || outRecordGrid.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先在出库记录中选择一条记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            OutRecord rec = outRecordGrid.SelectedRows[0].Tag as OutRecord;
            if (rec == null) return;
            if (MessageBox.Show("确定删除出库单 #" + rec.Id + "（" + rec.MemberName + "）吗？\r\n删除后商品库存会自动退回。", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                Store.DeleteOutRecord(rec);
                RefreshItemGrid();
                RefreshItemCombo();
                RefreshRecordGrids();
                if (lastReport != null) GenerateReport();
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same flow as DeleteOutRecord for receipts. According to the prompt, the received
        /// quantity is taken back out of stock, and the inbound tab's recent list is refreshed as
        /// well.
        /// </summary>
        void DeleteInRecord()
        {
            if (inRecordGrid == null || inRecordGrid.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先在入库记录中选择一条记录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            InRecord rec = inRecordGrid.SelectedRows[0].Tag as InRecord;
            if (rec == null) return;
            if (MessageBox.Show("确定删除入库单 #" + rec.Id + "（" + rec.ItemName + " ×" + rec.Qty + "）吗？\r\n删除后会扣回库存。", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                Store.DeleteInRecord(rec);
                RefreshItemGrid();
                RefreshItemCombo();
                RefreshInGrid();
                RefreshRecordGrids();
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void RefreshInGrid()
        {
            inGrid.Rows.Clear();
            // Only the 100 newest receipts are listed here. The full history is on the records
            // tab.
            foreach (InRecord r in Store.Ins.OrderByDescending(x => x.Time).Take(100))
                inGrid.Rows.Add(new object[] { r.Time.ToString("yyyy-MM-dd HH:mm"), r.ItemName, r.Supplier, r.Qty, r.Price.HasValue ? r.Price.Value.ToString("0.00") : "", r.Note });
        }

        void SaveInbound()
        {
            // Uses the same match-or-resolve rule as AddOutLine, but saves the receipt immediately
            // instead of collecting lines.
            Item it = inItem.SelectedItem as Item;
            string txt = inItem.Text == null ? "" : inItem.Text.Trim();
            if (it == null || (txt.Length > 0 && !it.ToString().Contains(txt) && !it.Barcode.Equals(txt, StringComparison.OrdinalIgnoreCase) && !it.Name.Equals(txt, StringComparison.OrdinalIgnoreCase)))
            {
                it = Store.ResolveItem(txt);
            }
            if (it == null)
            {
                MessageBox.Show("没有找到商品。请扫码，或输入完整的条码、名称、规格、编号；同名商品请输入条码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            int qty = (int)inQty.Value;
            decimal? price = null;
            if (inPrice.Text.Trim().Length > 0)
            {
                decimal pv;
                if (!decimal.TryParse(inPrice.Text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out pv))
                {
                    MessageBox.Show("单价只能填数字，或留空不填。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                price = pv;
            }
            Store.SaveIn(it, qty, price, inNote.Text.Trim(), inSupplier.Text.Trim());
            RefreshItemGrid();
            RefreshItemCombo();
            RefreshInGrid();
            RefreshRecordGrids();
            inQty.Value = 1; inPrice.Clear(); inNote.Clear(); inSupplier.Clear(); inItem.Text = "";
            inItem.Focus();
            // it.Stock is read after Store.SaveIn, so the message shows the stock held on that
            // item object once the save returns.
            MessageBox.Show("入库成功，当前库存：" + it.Stock + "。可到“出入库记录”查看。", "保存成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // -------------------------- 会员 --------------------------
        void RefreshMemberGrid()
        {
            // Lists every member, active or not, ordered by Id, with the status shown as text.
            memberGrid.Rows.Clear();
            foreach (Member m in Store.Members.OrderBy(x => x.Id))
                memberGrid.Rows.Add(new object[] { m.Id, m.Code, m.Name, m.Dept, m.Phone, m.Active ? "启用" : "停用", m.Note });
            // Tags are set after all rows are added. Adding rows raises SelectionChanged while Tag
            // is still null, which clears selectedMember, so the highlighted row is selected again
            // once the Tags are set.
            for (int i = 0; i < memberGrid.Rows.Count; i++)
                memberGrid.Rows[i].Tag = Store.Members.FirstOrDefault(x => x.Id == Convert.ToInt32(memberGrid.Rows[i].Cells[0].Value));
            SelectMember();
        }

        void SelectMember()
        {
            // Leaves the edit fields untouched when no row is selected or the selected row has no
            // Tag yet.
            if (memberGrid.SelectedRows.Count == 0) return;
            selectedMember = memberGrid.SelectedRows[0].Tag as Member;
            if (selectedMember == null) return;
            memCode.Text = selectedMember.Code; memName.Text = selectedMember.Name;
            memDept.Text = selectedMember.Dept; memPhone.Text = selectedMember.Phone; memNote.Text = selectedMember.Note;
        }

        void AddMember()
        {
            // Checks run in this order: name, code, phone. Passing Id 0 to CodeExists and
            // PhoneError excludes no member from the duplicate checks. Store normalises the phone
            // before it is saved.
            if (memName.Text.Trim().Length == 0) { MessageBox.Show("请填写姓名。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (Store.CodeExists(memCode.Text, 0)) { MessageBox.Show("号码已经存在，请换一个。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string perr = Store.PhoneError(memPhone.Text, 0);
            if (perr.Length > 0) { MessageBox.Show(perr, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string newPhone = Store.NormalizePhone(memPhone.Text);
            Member m = Store.AddMember(memCode.Text.Trim(), memName.Text.Trim(), memDept.Text.Trim(), newPhone, memNote.Text.Trim());
            RefreshMemberGrid(); RefreshMemberCombo();
            MessageBox.Show("已新增会员：" + m.Display, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void UpdateMember()
        {
            // Passes the member's own Id so its current code and phone do not count as duplicates.
            // All checks run before any field is assigned, so a rejected edit leaves the in-memory
            // member unchanged.
            if (selectedMember == null) { MessageBox.Show("请先在列表中选择会员。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (memName.Text.Trim().Length == 0) { MessageBox.Show("请填写姓名。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (Store.CodeExists(memCode.Text, selectedMember.Id)) { MessageBox.Show("号码已经存在，请换一个。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string perr = Store.PhoneError(memPhone.Text, selectedMember.Id);
            if (perr.Length > 0) { MessageBox.Show(perr, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string newPhone = Store.NormalizePhone(memPhone.Text);
            selectedMember.Code = memCode.Text.Trim();
            selectedMember.Name = memName.Text.Trim();
            selectedMember.Dept = memDept.Text.Trim();
            selectedMember.Phone = newPhone;
            selectedMember.Note = memNote.Text.Trim();
            Store.UpdateMember(selectedMember);
            RefreshMemberGrid(); RefreshMemberCombo();
            MessageBox.Show("已保存会员信息。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void ToggleMember()
        {
            if (selectedMember == null) { MessageBox.Show("请先在列表中选择会员。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Flips Active and saves. RefreshMemberCombo lists only active members, so a disabled
            // member drops out of the outbound picker.
            selectedMember.Active = !selectedMember.Active;
            Store.UpdateMember(selectedMember);
            RefreshMemberGrid(); RefreshMemberCombo();
        }

        void DeleteMember()
        {
            if (selectedMember == null) { MessageBox.Show("请先在列表中选择会员。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Members with outbound records cannot be deleted, which keeps the history linked.
            // Disabling is offered instead.
            if (Store.MemberUsed(selectedMember.Id))
            {
                MessageBox.Show("这个会员已有出库记录，不能删除。可以点“停用/启用”停用。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (MessageBox.Show("确定删除会员“" + selectedMember.Display + "”吗？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Store.DeleteMember(selectedMember);
            // Clears the selection and the fields before the refresh, so the deleted member's data
            // is not left in the edit area.
            selectedMember = null; memCode.Clear(); memName.Clear(); memDept.Clear(); memPhone.Clear(); memNote.Clear();
            RefreshMemberGrid(); RefreshMemberCombo();
        }

        // -------------------------- 商品 --------------------------
        void RefreshItemGrid()
        {
            // Lists every item ordered by Id. Prices without a value show as an empty cell.
            itemGrid.Rows.Clear();
            foreach (Item i in Store.Items.OrderBy(x => x.Id))
                itemGrid.Rows.Add(new object[] { i.Id, i.Name, i.Barcode, i.Spec, i.Unit, i.Price.HasValue ? i.Price.Value.ToString("0.00") : "", i.Stock, i.Note });
            // Same pattern as the member grid. Each row's Tag is looked up by the Id in column 0,
            // after the rows exist, and then the highlighted row is selected again.
            for (int r = 0; r < itemGrid.Rows.Count; r++)
                itemGrid.Rows[r].Tag = Store.Items.FirstOrDefault(x => x.Id == Convert.ToInt32(itemGrid.Rows[r].Cells[0].Value));
            SelectItem();
        }

        void SelectItem()
        {
            if (itemGrid.SelectedRows.Count == 0) return;
            selectedItem = itemGrid.SelectedRows[0].Tag as Item;
            if (selectedItem == null) return;
            itName.Text = selectedItem.Name;
            itBarcode.Text = selectedItem.Barcode;
            itSpec.Text = selectedItem.Spec; itUnit.Text = selectedItem.Unit;
            // "0.##" drops trailing zeros for editing. Example: 12.50 shows as "12.5" and 3.00
            // shows as "3".
            itPrice.Text = selectedItem.Price.HasValue ? selectedItem.Price.Value.ToString("0.##") : "";
            itStock.Text = selectedItem.Stock.ToString(); itNote.Text = selectedItem.Note;
        }

        void AddItem()
        {
            if (itName.Text.Trim().Length == 0) { MessageBox.Show("请填写商品名称。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (Store.BarcodeExists(itBarcode.Text, 0)) { MessageBox.Show("这个条码已经被其他商品使用，请先核对。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            decimal? price = null;
            if (itPrice.Text.Trim().Length > 0)
            {
                decimal pv;
                if (!decimal.TryParse(itPrice.Text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out pv))
                { MessageBox.Show("单价只能填数字，或留空不填。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                price = pv;
            }
            int stock;
            // Empty or non-numeric stock text becomes 0 for a new item.
            if (!int.TryParse(itStock.Text.Trim(), out stock)) stock = 0;
            Item it = Store.AddItem(itName.Text.Trim(), itSpec.Text.Trim(), itUnit.Text.Trim(), price, stock, itNote.Text.Trim(), itBarcode.Text.Trim());
            RefreshItemGrid(); RefreshItemCombo();
            MessageBox.Show("已新增商品：" + it.Name, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void UpdateItem()
        {
            if (selectedItem == null) { MessageBox.Show("请先在列表中选择商品。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (itName.Text.Trim().Length == 0) { MessageBox.Show("请填写商品名称。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (Store.BarcodeExists(itBarcode.Text, selectedItem.Id)) { MessageBox.Show("这个条码已经被其他商品使用，请先核对。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            decimal? price = null;
            if (itPrice.Text.Trim().Length > 0)
            {
                decimal pv;
                if (!decimal.TryParse(itPrice.Text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out pv))
                { MessageBox.Show("单价只能填数字，或留空不填。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                price = pv;
            }
            int stock;
            // Here, unparsable stock text keeps the item's current stock instead of resetting it
            // to 0.
            if (!int.TryParse(itStock.Text.Trim(), out stock)) stock = selectedItem.Stock;
            selectedItem.Name = itName.Text.Trim();
            selectedItem.Barcode = itBarcode.Text.Trim();
            selectedItem.Spec = itSpec.Text.Trim();
            selectedItem.Unit = itUnit.Text.Trim();
            selectedItem.Price = price;
            selectedItem.Stock = stock;
            selectedItem.Note = itNote.Text.Trim();
            Store.UpdateItem(selectedItem);
            RefreshItemGrid(); RefreshItemCombo();
            MessageBox.Show("已保存商品信息。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void DeleteItem()
        {
            if (selectedItem == null) { MessageBox.Show("请先在列表中选择商品。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Items with outbound records cannot be deleted. Setting the stock to 0 is suggested
            // instead.
            if (Store.ItemUsed(selectedItem.Id))
            {
                MessageBox.Show("这个商品已有出库记录，不能删除。可以把库存改为 0。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (MessageBox.Show("确定删除商品“" + selectedItem.Name + "”吗？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Store.DeleteItem(selectedItem);
            selectedItem = null; itName.Clear(); itSpec.Clear(); itUnit.Clear(); itPrice.Clear(); itStock.Clear(); itNote.Clear();
            RefreshItemGrid(); RefreshItemCombo();
        }

        // -------------------------- 报表 --------------------------
        void GenerateReport()
        {
            // Maps the combo index to the mode string, matching the picker formats set in
            // BuildReportTab.
            string mode = reportMode.SelectedIndex == 0 ? "daily" : (reportMode.SelectedIndex == 2 ? "yearly" : "monthly");
            lastReport = Reports.Build(reportPicker.Value, mode);
            dailyGrid.Rows.Clear();
            foreach (DailyStat d in lastReport.Daily)
                dailyGrid.Rows.Add(new object[] { d.Label.Length > 0 ? d.Label : d.Day + "日", d.Qty, d.Amount.ToString("0.00") });

            dailyDetailGrid.Rows.Clear();
            // The same Details list feeds two grids: this one with the date only, and detailGrid
            // with time, unit price and amount.
            foreach (DetailStat d in lastReport.Details)
                dailyDetailGrid.Rows.Add(new object[] { d.Time.ToString("yyyy-MM-dd"), d.MemberName, d.ItemName, d.Spec, d.Unit, d.Qty,
                    d.Amount.HasValue ? d.Amount.Value.ToString("0.00") : "" });

            personGrid.Rows.Clear();
            foreach (PersonStat p in lastReport.Persons)
                personGrid.Rows.Add(new object[] { p.Name, p.Dept, p.Qty, p.Amount.ToString("0.00") });

            personItemGrid.Rows.Clear();
            foreach (PersonItemStat p in lastReport.PersonItems)
                personItemGrid.Rows.Add(new object[] { p.Name, p.Dept, p.ItemName, p.Spec, p.Unit, p.Qty, p.Amount.ToString("0.00") });

            detailGrid.Rows.Clear();
            foreach (DetailStat d in lastReport.Details)
                detailGrid.Rows.Add(new object[] { d.Time.ToString("yyyy-MM-dd HH:mm"), d.MemberName, d.ItemName, d.Spec, d.Unit, d.Qty,
                    d.Price.HasValue ? d.Price.Value.ToString("0.00") : "", d.Amount.HasValue ? d.Amount.Value.ToString("0.00") : "" });

            string unit = Store.GetSetting("unitName");
            // A blank unit name falls back to the built-in default, both here and in ExportReport.
            if (unit.Trim().Length == 0) unit = "晨光";
            string typeName = Reports.ModeName(mode);
            reportSummary.Text = unit + typeName + "（" + lastReport.PeriodLabel + "）\u3000合计 " + lastReport.TotalQty + " 件，金额 ￥" + lastReport.TotalAmount.ToString("0.00");
            // Rebuilding the rows makes them all visible again, so the current search text is
            // re-applied.
            ApplyReportFilter();
        }

        // 快速定位：按输入内容实时过滤报表行（不区分大小写，在所有单元格里找）
        void ApplyReportFilter()
        {
            // Called from TextChanged. reportSearch is null while the report tab is still being
            // built and GenerateReport runs for the first time.
            if (reportSearch == null) return;
            string q = reportSearch.Text.Trim();
            ApplyGridFilter(personGrid, q);
            ApplyGridFilter(personItemGrid, q);
            ApplyGridFilter(dailyGrid, q);
            ApplyGridFilter(dailyDetailGrid, q);
            ApplyGridFilter(detailGrid, q);
        }

        /// <summary>
        /// A row stays visible when any cell's text contains the query, ignoring case; an empty
        /// query shows every row. Example: query "ab" matches a cell "Lab A" but not "A-B". Layout
        /// is suspended during the loop so the grid is laid out once.
        /// </summary>
        void ApplyGridFilter(DataGridView grid, string q)
        {
            if (grid == null) return;
            grid.SuspendLayout();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                bool show;
                if (q.Length == 0)
                {
                    show = true;
                }
                else
                {
                    show = false;
                    foreach (DataGridViewCell cell in row.Cells)
                    {
                        string v = cell.Value == null ? "" : Convert.ToString(cell.Value);
                        if (v.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) { show = true; break; }
                    }
                }
                row.Visible = show;
            }
            grid.ResumeLayout();
        }

        void ExportReport()
        {
            // Builds a report first if none exists, so lastReport is set before the file name is
            // made from the unit name, the report's FileLabel and its mode name.
            if (lastReport == null) GenerateReport();
            SaveFileDialog sd = new SaveFileDialog();
            sd.Filter = "Excel 文件 (*.xlsx)|*.xlsx|所有文件 (*.*)|*.*";
            string unit = Store.GetSetting("unitName"); if (unit.Trim().Length == 0) unit = "晨光";
            sd.FileName = unit + "_" + lastReport.FileLabel + "_" + Reports.ModeName(lastReport.Mode) + ".xlsx";
            if (sd.ShowDialog() != DialogResult.OK) return;
            try
            {
                // Writes lastReport, not what the grids show, so rows hidden by the quick search
                // are still exported.
                Reports.ExportXlsx(lastReport, sd.FileName);
                MessageBox.Show("报表已导出：\r\n" + sd.FileName + "\r\n\r\n共 5 个标签页：按人员统计、人员商品明细、按日期统计、按日期明细、出库明细。", "导出成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void OpenDataFolder()
        {
            try
            {
                // If starting Explorer throws, the data path is shown instead so it can be opened
                // by hand.
                System.Diagnostics.Process.Start("explorer.exe", Store.DataDir);
            }
            catch { MessageBox.Show("请手动打开：" + Store.DataDir, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        // -------------------------- 授权 --------------------------
        void RefreshLicenseLabels()
        {
            // Each call re-reads License.Refresh and puts the status text on the license tab, in
            // the header and on the status bar. unitBox is reloaded from the saved setting, which
            // discards any unsaved edit in it. status is null during BuildLicenseTab, hence the
            // check.
            LicenseState st = License.Refresh();
            licenseStatus.Text = st.StatusText;
            licenseMachine.Text = License.FormatMachine(st.MachineCode);
            headerUnit.Text = "单位：" + Store.GetSetting("unitName");
            headerLicense.Text = st.StatusText;
            if (unitBox != null) unitBox.Text = Store.GetSetting("unitName");
            if (status != null)
            {
                ToolStripStatusLabel lab = status.Items["lic"] as ToolStripStatusLabel;
                if (lab != null) lab.Text = st.StatusText;
            }
        }

        void SaveUnit()
        {
            string name = unitBox.Text.Trim();
            // An empty name is rejected, so the saved unit name is never blank from here, although
            // GenerateReport still handles a blank one.
            if (name.Length == 0) { MessageBox.Show("请填写单位名称。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            Store.SetSetting("unitName", name);
            RefreshLicenseLabels();
            MessageBox.Show("单位名称已保存。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Unlike LockForLicense, this dialog leaves the form enabled and does not touch the timer.
        /// An OK result only refreshes the labels.
        /// </summary>
        void OpenLicenseWindow()
        {
            using (LicenseForm f = new LicenseForm(License.Refresh()))
            {
                if (f.ShowDialog() == DialogResult.OK) RefreshLicenseLabels();
            }
        }

        void ChangePassword()
        {
            using (PasswordForm f = new PasswordForm()) f.ShowDialog(this);
        }

        void ManageAdmins()
        {
            // Checked again here even though the button is hidden for other admins.
            if (!AdminAuth.CurrentIsPrimary)
            {
                MessageBox.Show("只有 admin 主管理员可以管理其他管理员。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (AdminManagerForm f = new AdminManagerForm())
            {
                f.ShowDialog(this);
            }
        }

        void CopyMachine()
        {
            // An empty machine code means no hardware data was found, so nothing is copied.
            // Otherwise, the raw code goes to the clipboard and the message shows the formatted
            // form.
            string code = License.MachineCode();
            if (code.Length == 0)
            {
                MessageBox.Show("没有检测到可用于授权的硬件信息，无法生成机器码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Clipboard.SetText(code);
            MessageBox.Show("机器码已复制：" + License.FormatMachine(code), "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

    }
}
