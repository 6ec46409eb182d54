/*
 * Two WinForms dialogs drive requests that a server must approve through LicenseOnline, and store
 * the results on this machine through Store, License and AdminAuth. AdminResetRequestForm checks a
 * local admin account and submits a password reset request. It then polls every 10 seconds until
 * an approval writes the new password through AdminAuth.ResetPassword, and hands NewPassword and
 * AdminUser to the caller. LicenseForm shows the machine code and trial state. It offers either an
 * online application, whose id is kept in the "licenseRequestId" setting and polled every 10
 * minutes, or a typed code saved by License.SaveCode. In LicenseForm, DialogResult.OK also comes
 * from the trial button, so OK there does not by itself mean the software was activated.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace FenvaVo
{
    internal sealed class AdminResetRequestForm : Form
    {
        /// <summary>
        /// The caller reads these after DialogResult.OK. They stay empty unless an approved
        /// password was written locally in Poll.
        /// </summary>
        public string NewPassword = "";
        public string AdminUser = "";
        TextBox userBox, reasonBox, contactBox;
        Label status;
        Button submit, query;
        /// <summary>
        /// The constructor creates this timer, but only a successful Submit starts it. An approval,
        /// a rejection or the form closing stops it.
        /// </summary>
        Timer pollTimer;
        /// <summary>
        /// Zero means no request has been accepted yet. Poll returns at once while this is zero or
        /// less, so neither the timer nor the query button does anything before a submit succeeds.
        /// </summary>
        int requestId = 0;
        /// <summary>
        /// Holds the account name captured at submit time, so later edits to userBox cannot change
        /// which account an approval resets.
        /// </summary>
        string requestUser = "";

        public AdminResetRequestForm(string initialUser)
        {
            Text = "申请重置管理员密码";
            Size = new Size(560, 430);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9.5f);

            var title = new Label { Text = "申请重置管理员密码", Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 16) };
            Controls.Add(title);
            var sub = new Label { Text = "提交后由授权管理员在后台审核，同意后会生成 8 位新密码。", AutoSize = true, ForeColor = Color.Gray, Location = new Point(22, 50) };
            Controls.Add(sub);

            Controls.Add(LabelAt("管理员账号", 24, 86));
            userBox = Box(120, 82, 380);
            userBox.Text = initialUser;
            Controls.Add(userBox);

            Controls.Add(LabelAt("申请原因", 24, 126));
            reasonBox = new TextBox { Location = new Point(120, 122), Size = new Size(380, 70), Multiline = true };
            Controls.Add(reasonBox);

            Controls.Add(LabelAt("联系方式", 24, 208));
            contactBox = Box(120, 204, 380);
            contactBox.Text = "";
            Controls.Add(contactBox);

            submit = new Button { Text = "提交申请", Location = new Point(120, 246), Width = 110, Height = 32 };
            submit.Click += (s, e) => Submit();
            Controls.Add(submit);
            // Stays disabled until Submit gets a request id, because Poll needs one.
            query = new Button { Text = "立即查询", Location = new Point(242, 246), Width = 100, Height = 32, Enabled = false };
            query.Click += (s, e) => Poll();
            Controls.Add(query);
            var cancel = new Button { Text = "关闭", Location = new Point(354, 246), Width = 90, Height = 32 };
            // Closing here while polling is handled by OnFormClosing, which stops the timer.
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(cancel);

            status = new Label { AutoSize = false, Location = new Point(24, 292), Size = new Size(490, 90), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Padding = new Padding(8), Text = "请填写要重置的账号、原因和联系方式。管理员同意后，新密码会自动写入本机。" };
            Controls.Add(status);

            pollTimer = new Timer();
            // 10000 ms is the 10 seconds promised in the status text.
            pollTimer.Interval = 10000;
            pollTimer.Tick += (s, e) => Poll();
        }

        /// <summary>
        /// Stops the timer so that Tick cannot run Poll against controls of a form that is going
        /// away.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (pollTimer != null) pollTimer.Stop();
            base.OnFormClosing(e);
        }

        static Label LabelAt(string text, int x, int y)
        {
            return new Label { Text = text, AutoSize = true, Location = new Point(x, y) };
        }
        static TextBox Box(int x, int y, int w)
        {
            return new TextBox { Location = new Point(x, y), Width = w };
        }

        /// <summary>
        /// The checks run in order and each stops at its first failure: non-empty account, account
        /// known to Store, a trimmed reason of at least 5 characters, contact of at least 3, then a
        /// readable machine code. For example, reason "abc" fails even when the contact is valid.
        /// After a success the submit button stays disabled, so each dialog sends at most one
        /// accepted request.
        /// </summary>
        void Submit()
        {
            string u = userBox.Text.Trim(), r = reasonBox.Text.Trim(), c = contactBox.Text.Trim();
            if (u.Length == 0) { status.Text = "请填写要重置的管理员账号。"; return; }
            if (Store.FindAdmin(u) == null) { status.Text = "本机没有这个管理员账号，请检查。"; return; }
            if (r.Length < 5) { status.Text = "申请原因至少 5 个字。"; return; }
            if (c.Length < 3) { status.Text = "请填写联系方式，方便管理员核实。"; return; }

            string machine = License.MachineCode();
            if (machine.Length == 0) { status.Text = "无法读取本机机器码，不能提交申请。"; return; }

            // Disabled before the network call so a double click cannot send two requests. Only
            // the failure paths below enable it again.
            submit.Enabled = false;
            status.Text = "正在提交…";
            try
            {
                // Sends the machine code, the stored unit name setting and the three trimmed
                // fields.
                var result = LicenseOnline.ResetApply(machine, Store.GetSetting("unitName"), u, r, c);
                if (!result.Ok)
                {
                    status.Text = "申请未提交：\r\n" + result.Message;
                    submit.Enabled = true;
                    return;
                }
                requestId = result.Id;
                requestUser = u;
                query.Enabled = true;
                status.Text = "申请已提交，编号 " + requestId + "。\r\n" + result.Message + "\r\n正在每 10 秒自动查询一次审核结果。";
                // Starts the timer and also polls at once, so the first result does not wait a
                // full 10 seconds.
                pollTimer.Start();
                Poll();
            }
            catch (Exception ex)
            {
                status.Text = "申请失败：" + ex.Message;
                submit.Enabled = true;
            }
        }

        /// <summary>
        /// Shared by the timer, the query button and Submit. It runs one status request and ends in
        /// approved (write the password and close), rejected (stop), or anything else (keep
        /// waiting).
        /// </summary>
        void Poll()
        {
            if (requestId <= 0) return;
            try
            {
                // The machine code is read again on each poll rather than cached from Submit.
                var result = LicenseOnline.ResetStatus(License.MachineCode(), requestId);
                if (!result.Ok)
                {
                    status.Text = "查询失败：\r\n" + result.Message;
                    return;
                }
                // Approval needs a non-empty password. An "approved" reply with no password falls
                // through to the waiting branch and keeps polling.
                if (result.Status == "approved" && result.NewPassword.Length > 0)
                {
                    if (pollTimer != null) pollTimer.Stop();
                    // A user name returned by the server wins. Otherwise the account that was
                    // submitted is reset, whatever the box holds now.
                    string targetUser = result.AdminUser.Length > 0 ? result.AdminUser : requestUser;
                    // The timer is already stopped when this write fails, so automatic polling
                    // ends. The query button stays enabled, though, and a manual query repeats the
                    // write attempt.
                    if (!AdminAuth.ResetPassword(targetUser, result.NewPassword))
                    {
                        status.Text = "后台已生成新密码，但本机账号不存在，无法自动写入。请联系管理员。";
                        return;
                    }
                    // Uses the Username stored for the account when Store finds it, and otherwise
                    // the target name as is.
                    AdminUser = Store.FindAdmin(targetUser) != null ? Store.FindAdmin(targetUser).Username : targetUser;
                    NewPassword = result.NewPassword;
                    status.Text = "密码已重置并写入本机：\r\n" + NewPassword + "\r\n点“关闭”后回到登录界面，密码已自动填好。";
                    submit.Enabled = false;
                    query.Enabled = false;
                    MessageBox.Show("密码已重置为：" + NewPassword + "\r\n已自动写入本机，请用新密码登录。", "密码已重置", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else if (result.Status == "rejected")
                {
                    if (pollTimer != null) pollTimer.Stop();
                    // Submit stays disabled after a rejection, so a new request needs a new
                    // dialog.
                    status.Text = "申请被拒绝：" + (result.AdminNote.Length > 0 ? result.AdminNote : "请联系管理员");
                    query.Enabled = false;
                }
                else
                {
                    // Any status other than approved-with-password or rejected lands here,
                    // including unknown values, and the timer keeps running.
                    status.Text = "申请编号 " + requestId + " 正在审核中，请稍候。\r\n每 10 秒自动查询一次。";
                }
            }
            catch (Exception ex)
            {
                // A network or parse exception only updates the text. The timer is left running,
                // so the next tick retries.
                status.Text = "查询失败：" + ex.Message;
            }
        }
    }

    internal sealed class LicenseForm : Form
    {
        /// <summary>
        /// The licence snapshot passed in. Its MachineCode is the value used for copying and for
        /// every online call.
        /// </summary>
        LicenseState state;
        Label status;
        Label machine;
        Label unitLabel;
        Label onlineStatus;
        Label requestLabel;
        TextBox reasonBox;
        TextBox codeBox;
        Button trial;
        Timer syncTimer;
        /// <summary>
        /// Counts automatic sync ticks since the last StartAutoSync. The "/10" in the messages
        /// refers to this counter.
        /// </summary>
        int syncCount = 0;

        public LicenseForm(LicenseState st)
        {
            state = st;
            Text = "星河会员出库 · 软件授权";
            Size = new Size(720, 560);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9.5f);

            var top = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.FromArgb(31, 78, 121) };
            Controls.Add(top);
            var title = new Label { Text = "软件授权", ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold), AutoSize = true, Location = new Point(22, 12) };
            top.Controls.Add(title);
            // Prefers the unit name carried in the state and falls back to the stored setting when
            // that is empty.
            var sub = new Label
            {
                Text = "使用单位：" + (st.UnitName.Length == 0 ? Store.GetSetting("unitName") : st.UnitName),
                ForeColor = Color.FromArgb(214, 232, 248),
                AutoSize = true,
                Location = new Point(24, 46)
            };
            top.Controls.Add(sub);

            status = new Label { AutoSize = true, Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold), Location = new Point(18, 84), Text = st.StatusText };
            Controls.Add(status);

            var label = new Label { Text = "机器码", AutoSize = true, Location = new Point(18, 120) };
            Controls.Add(label);
            // FormatMachine is used only for display. CopyMachine puts the raw code on the
            // clipboard.
            machine = new Label { AutoSize = true, Font = new Font("Consolas", 12f, FontStyle.Bold), Location = new Point(86, 117), Text = License.FormatMachine(st.MachineCode) };
            Controls.Add(machine);
            var copy = new Button { Text = "复制机器码", Location = new Point(236, 113), Width = 100, Height = 30 };
            copy.Click += (s, e) => CopyMachine();
            Controls.Add(copy);

            unitLabel = new Label { AutoSize = true, Location = new Point(18, 152), Text = "单位名称：" + Store.GetSetting("unitName") };
            Controls.Add(unitLabel);

            var tabs = new TabControl { Location = new Point(18, 182), Size = new Size(660, 300) };
            Controls.Add(tabs);

            var online = new TabPage("一键申请（网站审核）") { Padding = new Padding(10) };
            tabs.TabPages.Add(online);
            var reasonLabel = new Label { Text = "申请说明（至少 5 个字）", AutoSize = true, Location = new Point(10, 12) };
            online.Controls.Add(reasonLabel);
            reasonBox = new TextBox { Location = new Point(10, 38), Width = 600, Text = "会员出库软件授权申请" };
            online.Controls.Add(reasonBox);
            // Only the primary admin gets an enabled button. OnlineSubmit repeats the check
            // anyway.
            var submit = new Button { Text = "提交授权申请", Location = new Point(10, 76), Width = 120, Height = 32, Enabled = AdminAuth.CurrentIsPrimary };
            submit.Click += (s, e) => OnlineSubmit();
            online.Controls.Add(submit);
            var queryBtn = new Button { Text = "查询审核结果", Location = new Point(142, 76), Width = 120, Height = 32 };
            queryBtn.Click += (s, e) => OnlineQuery();
            online.Controls.Add(queryBtn);
            requestLabel = new Label { AutoSize = true, Location = new Point(280, 84), ForeColor = Color.Gray };
            online.Controls.Add(requestLabel);
            onlineStatus = new Label
            {
                AutoSize = false,
                Location = new Point(10, 122),
                Size = new Size(620, 110),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Padding = new Padding(8),
                Text = AdminAuth.CurrentIsPrimary
                    ? "点“提交授权申请”后，管理员在网站后台审核；审核通过后点“查询审核结果”自动完成授权。"
                    : "当前登录的是普通管理员，只有 admin 主管理员可以提交授权申请；可以查看已有申请结果或使用手工授权码。"
            };
            online.Controls.Add(onlineStatus);
            var note = new Label
            {
                AutoSize = false,
                Location = new Point(10, 240),
                Size = new Size(620, 32),
                ForeColor = Color.Gray,
                Text = "一键申请只上传单位名称、机器码和申请说明。"
            };
            online.Controls.Add(note);

            var manual = new TabPage("手工授权码") { Padding = new Padding(10) };
            tabs.TabPages.Add(manual);
            var codeLabel = new Label { Text = "管理员给的授权码", AutoSize = true, Location = new Point(10, 12) };
            manual.Controls.Add(codeLabel);
            codeBox = new TextBox { Location = new Point(10, 38), Width = 620, Height = 60, Multiline = true };
            manual.Controls.Add(codeBox);
            var save = new Button { Text = "保存授权", Location = new Point(10, 112), Width = 110, Height = 32 };
            save.Click += (s, e) => ManualSave();
            manual.Controls.Add(save);
            var hint = new Label
            {
                AutoSize = false,
                Location = new Point(10, 160),
                Size = new Size(620, 80),
                ForeColor = Color.Gray,
                Text = "长期码以 WL- 开头；限期码以 WL1- 开头，包含到期日期。授权码只对当前这台电脑有效。\r\n手工码只显示机器码。"
            };
            manual.Controls.Add(hint);

            // Trial continues only if it is active, not expired and not revoked. The button text
            // checks revoked before expired, so a state that is both revoked and expired shows the
            // revoked text.
            bool canTrial = st.TrialActive && !st.Expired && !st.Revoked;
            trial = new Button
            {
                Text = canTrial ? "继续试用（剩 " + st.TrialDaysLeft + " 天）" : (st.Revoked ? "授权已停用" : (st.Expired ? "授权已到期，请续期" : "试用已到期")),
                Location = new Point(18, 492),
                Width = 170,
                Height = 32,
                Enabled = canTrial
            };
            // Returns OK without any licence being saved. Callers that need activation must check
            // the licence state themselves.
            trial.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(trial);
            var exit = new Button { Text = "退出", Location = new Point(598, 492), Width = 80, Height = 32 };
            exit.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(exit);
            CancelButton = exit;
            // Only the label is restored from a previous session. Automatic sync starts only after
            // OnlineSubmit succeeds, while OnlineQuery can use the stored id right away.
            if (Store.GetSetting("licenseRequestId").Length > 0)
                requestLabel.Text = "上次申请编号：" + Store.GetSetting("licenseRequestId");

            syncTimer = new System.Windows.Forms.Timer();
            // 600000 ms is 10 minutes. With the pending cap of 10 ticks, a pending request is
            // cancelled after about 100 minutes.
            syncTimer.Interval = 600000;
            syncTimer.Tick += (s, e) => AutoSyncTick();
        }

        /// <summary>
        /// Stopping and then starting restarts the interval from now, and the counter resets so a
        /// new submission gets a fresh set of attempts.
        /// </summary>
        void StartAutoSync()
        {
            syncCount = 0;
            if (syncTimer != null) { syncTimer.Stop(); syncTimer.Start(); }
        }

        /// <summary>
        /// Reads the id from settings on every tick, so an id cleared elsewhere (for example by
        /// OnlineQuery after a rejection) stops the timer on the next tick. The counter rises on
        /// every tick, failures and exceptions included, but the cancel path runs only when a tick
        /// at count 10 or later still sees "pending". For example, ticks 1 to 9 that report pending
        /// show "n/10", and a pending reply on tick 10 triggers the cancel.
        /// </summary>
        void AutoSyncTick()
        {
            int id;
            if (!int.TryParse(Store.GetSetting("licenseRequestId"), out id) || id <= 0) { if (syncTimer != null) syncTimer.Stop(); return; }
            syncCount++;
            try
            {
                var r = LicenseOnline.Status(state.MachineCode, id);
                if (!r.Ok)
                {
                    onlineStatus.Text = "自动同步第 " + syncCount + "/10 次失败：" + r.Message;
                    return;
                }
                if (r.Status == "approved" && r.LicenseCode.Length > 0)
                {
                    string err = License.SaveCode(r.LicenseCode);
                    // On a save failure the timer stops but the id is kept, so OnlineQuery can
                    // fetch the code again.
                    if (err.Length > 0) { onlineStatus.Text = "授权码保存失败：" + err; if (syncTimer != null) syncTimer.Stop(); return; }
                    if (syncTimer != null) syncTimer.Stop();
                    MessageBox.Show("授权成功，软件已激活。", "授权成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                if (r.Status == "pending")
                {
                    if (syncCount >= 10)
                    {
                        // The cancel reply is checked for an approval, so a request approved just
                        // before the cancel still activates.
                        var cancel = LicenseOnline.Cancel(state.MachineCode, id);
                        if (cancel.Ok && cancel.Status == "approved" && cancel.LicenseCode.Length > 0)
                        {
                            string err2 = License.SaveCode(cancel.LicenseCode);
                            if (err2.Length == 0)
                            {
                                if (syncTimer != null) syncTimer.Stop();
                                MessageBox.Show("授权成功，软件已激活。", "授权成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                DialogResult = DialogResult.OK;
                                Close();
                                return;
                            }
                        }
                        // Reached when the cancel did not bring back a code that could be saved.
                        // The id is cleared so the next submit starts fresh.
                        Store.SetSetting("licenseRequestId", "");
                        if (syncTimer != null) syncTimer.Stop();
                        onlineStatus.Text = "自动同步 10 次仍未审核，申请已自动取消，可以重新提交申请。";
                    }
                    else
                    {
                        onlineStatus.Text = "自动同步第 " + syncCount + "/10 次：审核中，请继续等待。";
                    }
                }
                else
                {
                    // Any other status, such as rejected, cancelled or an unknown value, ends
                    // syncing and clears the stored id.
                    if (syncTimer != null) syncTimer.Stop();
                    Store.SetSetting("licenseRequestId", "");
                    onlineStatus.Text = "申请状态：" + r.Status + "\r\n" + (r.AdminNote.Length > 0 ? r.AdminNote : r.Message) + "\r\n可以重新提交申请。";
                }
            }
            catch (Exception ex)
            {
                // An exception leaves the timer running, so the next tick tries again.
                onlineStatus.Text = "自动同步第 " + syncCount + "/10 次异常：" + ex.Message;
            }
        }

        /// <summary>
        /// Refuses to copy an empty code and warns instead, because a licence cannot be requested
        /// without it.
        /// </summary>
        void CopyMachine()
        {
            if (state.MachineCode.Length == 0)
            {
                MessageBox.Show("没有检测到可用于授权的硬件信息，无法生成机器码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Clipboard.SetText(state.MachineCode);
            MessageBox.Show("机器码已复制：" + License.FormatMachine(state.MachineCode), "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Validates in order: primary admin, unit name from settings (not the state's UnitName),
        /// machine code, then a trimmed reason of at least 5 characters. The wait cursor is
        /// restored in finally on every path.
        /// </summary>
        void OnlineSubmit()
        {
            if (!AdminAuth.CurrentIsPrimary)
            {
                onlineStatus.Text = "只有 admin 主管理员可以提交授权申请。请用 admin 账号登录后再申请。";
                return;
            }
            string unit = Store.GetSetting("unitName");
            if (unit.Length == 0) { onlineStatus.Text = "请先在主界面设置单位名称。"; return; }
            if (state.MachineCode.Length == 0) { onlineStatus.Text = "没有检测到可用于授权的硬件信息。"; return; }
            string reason = reasonBox.Text.Trim();
            if (reason.Length < 5) { onlineStatus.Text = "申请说明至少 5 个字。"; return; }
            Cursor = Cursors.WaitCursor;
            try
            {
                var r = LicenseOnline.Apply(state.MachineCode, unit, reason);
                if (r.Ok)
                {
                    // Only a positive id is stored. Otherwise the setting keeps its old value, and
                    // the sync that starts below polls that value, or stops on its first tick if
                    // the value is empty.
                    if (r.Id > 0) Store.SetSetting("licenseRequestId", r.Id.ToString(CultureInfo.InvariantCulture));
                    requestLabel.Text = r.Id > 0 ? "申请编号：" + r.Id : "";
                    onlineStatus.Text = "申请已提交。\r\n" + r.Message + "\r\n已开启自动同步：每 10 分钟查询一次，最多 10 次；通过后自动完成授权。";
                    StartAutoSync();
                }
                else
                {
                    onlineStatus.Text = "申请未提交：\r\n" + r.Message;
                }
            }
            catch (Exception ex)
            {
                onlineStatus.Text = "申请失败：" + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Manual counterpart of AutoSyncTick, using the same stored id. Pending and unknown
        /// statuses keep the id and leave the timer alone. Rejected and cancelled clear the id and
        /// stop syncing.
        /// </summary>
        void OnlineQuery()
        {
            int id;
            if (!int.TryParse(Store.GetSetting("licenseRequestId"), out id) || id <= 0)
            {
                onlineStatus.Text = "还没有申请编号，请先点“提交授权申请”。";
                return;
            }
            Cursor = Cursors.WaitCursor;
            try
            {
                var r = LicenseOnline.Status(state.MachineCode, id);
                if (!r.Ok)
                {
                    onlineStatus.Text = "查询失败：\r\n" + r.Message;
                    return;
                }
                if (r.Status == "approved" && r.LicenseCode.Length > 0)
                {
                    string err = License.SaveCode(r.LicenseCode);
                    // Unlike the timer path, a save failure here leaves the timer running.
                    if (err.Length > 0) { onlineStatus.Text = "授权码保存失败：" + err; return; }
                    if (syncTimer != null) syncTimer.Stop();
                    MessageBox.Show("授权成功，软件已激活。", "授权成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                if (r.Status == "pending") onlineStatus.Text = "审核中，请稍后再查。";
                else if (r.Status == "rejected")
                {
                    if (syncTimer != null) syncTimer.Stop();
                    Store.SetSetting("licenseRequestId", "");
                    onlineStatus.Text = "申请被拒绝：" + (r.AdminNote.Length > 0 ? r.AdminNote : r.Message) + "\r\n可以重新申请。";
                }
                else if (r.Status == "cancelled")
                {
                    if (syncTimer != null) syncTimer.Stop();
                    Store.SetSetting("licenseRequestId", "");
                    onlineStatus.Text = "申请已取消：" + (r.AdminNote.Length > 0 ? r.AdminNote : r.Message) + "\r\n可以重新申请。";
                }
                else onlineStatus.Text = "当前状态：" + r.Status + "\r\n" + r.Message;
            }
            catch (Exception ex)
            {
                onlineStatus.Text = "查询失败：" + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Passes the box text untrimmed to License.SaveCode. An empty error string means the code
        /// was accepted and saved.
        /// </summary>
        void ManualSave()
        {
            string err = License.SaveCode(codeBox.Text);
            if (err.Length > 0)
            {
                MessageBox.Show(err, "授权失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            MessageBox.Show("授权成功。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
