/*
 * Windows Forms dialogs for administrator accounts. They cover signing in, resetting a forgotten
 * password by security question or by an online request, changing one's own password, setting a
 * security question, and adding, re-passwording and deleting admins. Checking and storage are left
 * to AdminAuth and Store. The static Reset, Change, Add and DeleteError methods hold the rules and
 * return an empty string for success or the message to show, so the button handlers only display
 * that text and close on success. Every dialog except LoginForm derives from AdminDialog, which
 * fixes the frame and lays out field rows and the OK/取消 pair.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace FenvaVo
{
    /// <summary>
    /// Sign-in window. The caller should read UserName only after ShowDialog returns OK; on cancel
    /// it stays empty.
    /// </summary>
    internal sealed class LoginForm : Form
    {
        public string UserName = "";
        TextBox userBox, pwdBox;
        Label status;

        public LoginForm()
        {
            Text = "管理员登录";
            Size = new Size(430, 300);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9.5f);

            Controls.Add(new Label { Text = "管理员登录", Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold), AutoSize = true, Location = new Point(20, 14) });
            Controls.Add(new Label { Text = "账号", AutoSize = true, Location = new Point(30, 66) });
            // The account box starts as admin, the same name DeleteError protects from deletion.
            userBox = new TextBox { Location = new Point(90, 62), Width = 290, Text = "admin" };
            Controls.Add(userBox);
            Controls.Add(new Label { Text = "密码", AutoSize = true, Location = new Point(30, 104) });
            pwdBox = new TextBox { Location = new Point(90, 100), Width = 290, UseSystemPasswordChar = true };
            Controls.Add(pwdBox);

            var login = new Button { Text = "登录", Location = new Point(90, 140), Width = 90, Height = 32 };
            login.Click += (s, e) => DoLogin();
            Controls.Add(login);
            var exit = new Button { Text = "退出", Location = new Point(290, 140), Width = 90, Height = 32 };
            // Sets Cancel itself because the click also closes the form directly, so the caller
            // sees Cancel whether Escape or the button was used.
            exit.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(exit);
            var local = new Button { Text = "本地密保重置", Location = new Point(90, 180), Width = 140, Height = 30 };
            local.Click += (s, e) => LocalReset();
            Controls.Add(local);
            var request = new Button { Text = "申请重置密码", Location = new Point(240, 180), Width = 140, Height = 30 };
            request.Click += (s, e) => RequestReset();
            Controls.Add(request);

            status = new Label { AutoSize = false, Location = new Point(30, 218), Size = new Size(360, 36), ForeColor = Color.Firebrick };
            Controls.Add(status);

            // Enter runs DoLogin and Escape acts as the exit button.
            AcceptButton = login;
            CancelButton = exit;
            // The account starts filled, so the cursor goes to the password.
            Shown += (s, e) => pwdBox.Focus();
        }

        /// <summary>
        /// The name is trimmed but the password is not, so leading or trailing spaces count as part
        /// of the password. An empty field stops here before AdminAuth is asked.
        /// </summary>
        void DoLogin()
        {
            string u = userBox.Text.Trim();
            if (u.Length == 0 || pwdBox.Text.Length == 0) { status.Text = "请输入账号和密码。"; return; }
            if (!AdminAuth.Verify(u, pwdBox.Text))
            {
                // On failure the form stays open and the password text is selected, so the next
                // keystrokes replace it.
                status.Text = "账号或密码错误。";
                pwdBox.SelectAll();
                pwdBox.Focus();
                return;
            }
            // The stored spelling of the name is handed on, not the typed one.
            UserName = Store.FindAdmin(u).Username;
            // OK is set only after UserName is assigned, so a caller that sees OK always gets the
            // stored name.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Checks run in order: a name is filled in, the account exists on this machine, and it has
        /// a security question. Only then does the reset dialog open. An account without a question
        /// is pointed to the online request instead.
        /// </summary>
        void LocalReset()
        {
            if (userBox.Text.Trim().Length == 0) { status.Text = "请先填写要重置的账号。"; return; }
            AdminUser a = Store.FindAdmin(userBox.Text);
            if (a == null) { status.Text = "本机没有这个管理员账号。"; return; }
            if (AdminAuth.GetQuestion(a.Username).Length == 0) { status.Text = "该账号没有设置密保问题，请用“申请重置密码”。"; return; }
            using (LocalResetForm f = new LocalResetForm(a.Username))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // After a successful reset the stored spelling replaces the typed name, and
                    // the password is cleared so the user types the new one.
                    userBox.Text = a.Username;
                    pwdBox.Text = "";
                    pwdBox.Focus();
                    status.Text = "密码已重置，请用新密码登录。";
                }
            }
        }

        /// <summary>
        /// Seeds the request dialog with the trimmed name. On OK it copies the AdminUser and
        /// NewPassword the dialog reports into the boxes, so only 登录 remains to press.
        /// </summary>
        void RequestReset()
        {
            using (AdminResetRequestForm f = new AdminResetRequestForm(userBox.Text.Trim()))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    userBox.Text = f.AdminUser;
                    pwdBox.Text = f.NewPassword;
                    status.Text = "新密码已填好，点“登录”进入。";
                }
            }
        }
    }

    // The fixed dialog frame that the account dialogs share; each opens over its parent.
    internal abstract class AdminDialog : Form
    {
        /// <summary>
        /// Each derived dialog opens centred over the owner given to ShowDialog, with a fixed size
        /// and no maximize or minimize.
        /// </summary>
        protected AdminDialog(string title, Size size)
        {
            Text = title;
            Size = size;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9.5f);
        }

        // A labelled text box row: the label at x 24, the box at x 110.
        protected TextBox AddField(string label, int y, int width, bool password)
        {
            // The label sits 4 pixels below the box's top so the two text lines align; for
            // example, y 54 puts the label at 58.
            Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(24, y + 4) });
            TextBox box = new TextBox { Location = new Point(110, y), Width = width, UseSystemPasswordChar = password };
            Controls.Add(box);
            return box;
        }

        // The OK button at x 110 with a 取消 button beside it.
        protected void AddButtons(string okText, int okWidth, int y, Action save)
        {
            // OK only calls save, and save decides whether to set a result and close, so a refused
            // entry keeps the dialog open.
            var ok = new Button { Text = okText, Location = new Point(110, y), Width = okWidth, Height = 32 };
            ok.Click += (s, e) => save();
            Controls.Add(ok);
            // 取消 starts 10 pixels past OK's right edge. With okWidth 100, OK spans 110 to 210 and
            // 取消 starts at 220. Its DialogResult closes the dialog without a handler.
            var cancel = new Button { Text = "取消", Location = new Point(120 + okWidth, y), Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            // Enter runs save and Escape cancels.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }

    // The login page's local reset: the account's security question, its answer and a new password.
    internal sealed class LocalResetForm : AdminDialog
    {
        /// <summary>
        /// The stored account name from LoginForm, used both for the question shown and for the
        /// reset.
        /// </summary>
        string user;
        TextBox answerBox, pwdBox, againBox;

        public LocalResetForm(string account) : base("本地密保重置", new Size(430, 290))
        {
            user = account;

            Controls.Add(new Label { Text = "账号：" + user, AutoSize = true, Location = new Point(24, 18) });
            // Fixed size, two lines tall, so a long question wraps instead of widening the form.
            Controls.Add(new Label { Text = "密保问题：" + AdminAuth.GetQuestion(user), AutoSize = false, Location = new Point(24, 46), Size = new Size(370, 36) });
            answerBox = AddField("答案", 88, 280, false);
            pwdBox = AddField("新密码", 124, 280, true);
            againBox = AddField("再输一次", 160, 280, true);
            AddButtons("重置密码", 100, 200, Save);
        }

        // "" when the password was reset, otherwise the message to show.
        internal static string Reset(string user, string answer, string password, string again)
        {
            // The answer is checked first, so a wrong answer is reported even when the two new
            // passwords also disagree. Nothing is written until every check has passed.
            if (!AdminAuth.CheckAnswer(user, answer)) return "密保答案不正确。";
            string err = AdminAuth.CheckNewPassword(password, again);
            if (err.Length > 0) return err;
            // False here means the account no longer exists locally; the password change is the
            // last step.
            if (!AdminAuth.ResetPassword(user, password)) return "本机没有这个管理员账号。";
            return "";
        }

        void Save()
        {
            // Only an empty message closes with OK, which is what LoginForm.LocalReset waits for.
            string err = Reset(user, answerBox.Text, pwdBox.Text, againBox.Text);
            if (err.Length > 0) { MessageBox.Show(err, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            MessageBox.Show("密码已重置。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// Changes the password of AdminAuth.CurrentUser after the old password is proved.
    /// </summary>
    internal sealed class PasswordForm : AdminDialog
    {
        TextBox oldBox, newBox, againBox;

        public PasswordForm() : base("修改管理员密码", new Size(420, 270))
        {

            Controls.Add(new Label { Text = "账号：" + AdminAuth.CurrentUser, AutoSize = true, Location = new Point(24, 18) });
            oldBox = AddField("原密码", 54, 270, true);
            newBox = AddField("新密码", 92, 270, true);
            againBox = AddField("再输一次", 130, 270, true);
            AddButtons("保存", 90, 176, Save);
        }

        // "" when the password was changed, otherwise the message to show.
        internal static string Change(string user, string oldPassword, string newPassword, string again)
        {
            // The old password goes through the same AdminAuth.Verify as login, so it must match
            // exactly.
            if (!AdminAuth.Verify(user, oldPassword)) return "原密码不正确。";
            string err = AdminAuth.CheckNewPassword(newPassword, again);
            if (err.Length > 0) return err;
            AdminAuth.ResetPassword(user, newPassword);
            return "";
        }

        void Save()
        {
            string err = Change(AdminAuth.CurrentUser, oldBox.Text, newBox.Text, againBox.Text);
            if (err.Length > 0) { MessageBox.Show(err, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            MessageBox.Show("密码已修改，下次登录请用新密码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// Sets the signed-in admin's question and answer. The question box starts with the current
    /// question; the answer box always starts empty.
    /// </summary>
    internal sealed class SecurityQuestionForm : AdminDialog
    {
        TextBox questionBox, answerBox;

        public SecurityQuestionForm() : base("设置我的密保问题", new Size(440, 240))
        {

            Controls.Add(new Label { Text = "账号：" + AdminAuth.CurrentUser, AutoSize = true, Location = new Point(24, 18) });
            questionBox = AddField("密保问题", 54, 290, false);
            questionBox.Text = AdminAuth.GetQuestion(AdminAuth.CurrentUser);
            answerBox = AddField("答案", 92, 290, false);
            Controls.Add(new Label { Text = "答案不区分大小写，用于登录页的“本地密保重置”。", AutoSize = true, ForeColor = Color.Gray, Location = new Point(24, 124) });
            AddButtons("保存", 90, 150, Save);
        }

        void Save()
        {
            // Blank or whitespace-only values are refused. Accepted ones are passed to SetQuestion
            // untrimmed.
            if (questionBox.Text.Trim().Length == 0 || answerBox.Text.Trim().Length == 0)
            {
                MessageBox.Show("请填写密保问题和答案。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            AdminAuth.SetQuestion(AdminAuth.CurrentUser, questionBox.Text, answerBox.Text);
            MessageBox.Show("密保问题已保存。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// Lists every admin, and adds, re-passwords or deletes them; the grid is rebuilt from Store
    /// after each add or delete.
    /// </summary>
    internal sealed class AdminManagerForm : AdminDialog
    {
        DataGridView grid;
        TextBox nameBox, pwdBox;

        public AdminManagerForm() : base("管理员管理", new Size(560, 460))
        {

            grid = new DataGridView
            {
                Location = new Point(16, 16),
                Size = new Size(510, 240),
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White
            };
            // Column 0 holds the id, which Selected reads back to find the AdminUser.
            grid.Columns.Add("id", "ID");
            grid.Columns.Add("name", "账号");
            grid.Columns.Add("created", "创建时间");
            Controls.Add(grid);

            Controls.Add(new Label { Text = "账号", AutoSize = true, Location = new Point(16, 274) });
            nameBox = new TextBox { Location = new Point(70, 270), Width = 160 };
            Controls.Add(nameBox);
            Controls.Add(new Label { Text = "密码", AutoSize = true, Location = new Point(246, 274) });
            pwdBox = new TextBox { Location = new Point(300, 270), Width = 160, UseSystemPasswordChar = true };
            Controls.Add(pwdBox);

            var add = new Button { Text = "添加管理员", Location = new Point(70, 310), Width = 110, Height = 32 };
            add.Click += (s, e) => AddClick();
            Controls.Add(add);
            var setPwd = new Button { Text = "设置选中的新密码", Location = new Point(190, 310), Width = 150, Height = 32 };
            setPwd.Click += (s, e) => SetPasswordClick();
            Controls.Add(setPwd);
            var del = new Button { Text = "删除选中", Location = new Point(350, 310), Width = 100, Height = 32 };
            del.Click += (s, e) => DeleteClick();
            Controls.Add(del);
            var close = new Button { Text = "关闭", Location = new Point(436, 380), Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
            Controls.Add(close);
            CancelButton = close;
            Controls.Add(new Label { Text = "设置新密码用上面的“密码”框。admin 主管理员和当前登录的账号不能删除。", AutoSize = true, ForeColor = Color.Gray, Location = new Point(16, 352) });

            // Filled once at construction; AddClick and DeleteClick refresh it afterwards.
            LoadGrid();
        }

        void LoadGrid()
        {
            // Clears and rebuilds all rows so the grid mirrors Store.Admins exactly.
            grid.Rows.Clear();
            foreach (AdminUser a in Store.Admins)
                grid.Rows.Add(a.Id, a.Username, a.CreatedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        }

        AdminUser Selected()
        {
            // Null when no row is current, and also when no admin with the row's id remains in
            // Store.Admins.
            if (grid.CurrentRow == null) return null;
            int id = Convert.ToInt32(grid.CurrentRow.Cells[0].Value);
            return Store.Admins.FirstOrDefault(a => a.Id == id);
        }

        // Adds the admin and returns "", or returns why it was refused.
        internal static string Add(string name, string password)
        {
            // The name is trimmed before every check and before it is stored.
            string u = name.Trim();
            if (u.Length < 2) return "账号至少 2 个字符。";
            // Uniqueness is checked before the password, so a duplicate name is reported first.
            if (Store.AdminNameExists(u, 0)) return "账号“" + u + "”已存在（不区分大小写）。";
            // The password is passed as its own confirmation, so only CheckNewPassword's rules on
            // the password itself can fail here.
            string err = AdminAuth.CheckNewPassword(password, password);
            if (err.Length > 0) return err;
            // Each admin gets a fresh salt, stored next to the hash of salt and password; a null
            // from AddAdmin becomes 添加失败.
            string salt = AdminAuth.NewSalt();
            if (Store.AddAdmin(u, salt, AdminAuth.HashPassword(salt, password)) == null) return "添加失败。";
            return "";
        }

        // "" when the admin may be deleted, otherwise why not.
        internal static string DeleteError(AdminUser a)
        {
            if (a == null) return "请先选中一个管理员。";
            // Both comparisons ignore case, so Admin or ADMIN is protected as well.
            if (a.Username.Equals("admin", StringComparison.OrdinalIgnoreCase)) return "admin 主管理员不能删除。";
            if (a.Username.Equals(AdminAuth.CurrentUser, StringComparison.OrdinalIgnoreCase)) return "不能删除当前登录的账号。";
            return "";
        }

        void AddClick()
        {
            string err = Add(nameBox.Text, pwdBox.Text);
            if (err.Length > 0) { MessageBox.Show(err, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The boxes are cleared only after success, so a refused entry can be corrected in
            // place.
            nameBox.Text = "";
            pwdBox.Text = "";
            LoadGrid();
            MessageBox.Show("管理员已添加。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void SetPasswordClick()
        {
            AdminUser a = Selected();
            if (a == null) { MessageBox.Show("请先选中一个管理员。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Uses the shared 密码 box, checked against itself as in Add; no old password is asked
            // for here.
            string err = AdminAuth.CheckNewPassword(pwdBox.Text, pwdBox.Text);
            if (err.Length > 0) { MessageBox.Show(err, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            AdminAuth.ResetPassword(a.Username, pwdBox.Text);
            pwdBox.Text = "";
            MessageBox.Show("已为 " + a.Username + " 设置新密码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void DeleteClick()
        {
            AdminUser a = Selected();
            string err = DeleteError(a);
            if (err.Length > 0) { MessageBox.Show(err, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Only an explicit Yes deletes; closing the box or answering No leaves the account.
            if (MessageBox.Show("确定删除管理员 " + a.Username + "？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Store.DeleteAdmin(a.Id);
            // The question is cleared by name after the row goes, so a later admin created with
            // the same name does not inherit it.
            AdminAuth.ClearQuestion(a.Username);
            LoadGrid();
        }
    }
}
