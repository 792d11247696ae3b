/*
 * Implements the login window and the password-change dialog on top of the Store account list.
 * LoginForm passes the typed name and password to Store.Verify. On success it records the current
 * user and role in Store and logs the login. If the account is flagged MustChange, it opens
 * PasswordDialog in self-change mode before closing with DialogResult.OK. PasswordDialog finds its
 * target account by name, gives it a new salt and hash, and writes the whole account list back
 * through Store.SaveAccounts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GqDesk
{
    // 登录
    public class LoginForm : Form
    {
        TextBox nameBox, pwBox;
        /// <summary>
        /// Status line shared by the constructor's first-login hint and DoLogin's failure message;
        /// DoLogin also recolours it.
        /// </summary>
        Label msg;
        public LoginForm()
        {
            Text = "高企工作台 · 登录";
            ClientSize = new Size(430, 330);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.FromArgb(248, 250, 252);
            Font = Ui.F(9.5f);

            Label brand = Ui.Lbl("高企工作台", 20, true); brand.ForeColor = Color.FromArgb(18, 48, 76); brand.Location = new Point(34, 26);
            Label sub = Ui.Hint("高新技术企业认定 · 桌面版"); sub.Location = new Point(36, 66);
            Label l1 = Ui.Hint("账号"); l1.Location = new Point(36, 100);
            nameBox = Ui.Txt("admin", 350); nameBox.Location = new Point(36, 118);
            Label l2 = Ui.Hint("密码"); l2.Location = new Point(36, 152);
            pwBox = Ui.Txt("", 350); pwBox.Location = new Point(36, 170); pwBox.UseSystemPasswordChar = true;
            // Pressing Enter in the password box submits exactly as the button does.
            pwBox.KeyDown += delegate(object o, KeyEventArgs k) { if (k.KeyCode == Keys.Return) DoLogin(); };
            msg = new Label(); msg.Font = Ui.F(8.5f); msg.ForeColor = Ui.Muted; msg.Location = new Point(36, 200); msg.Size = new Size(360, 34);
            // The hint shows only while the admin account still has MustChange set, so it
            // disappears once a self-change clears that flag.
            foreach (Account a in Store.Accounts())
            { if (a.Name == "admin" && a.MustChange) msg.Text = "首次登录：admin / Gq@2026，登录后请立即改口令"; }

            Button go = Ui.Btn("登 录", false); go.Location = new Point(36, 240); go.Width = 350; go.Height = 38;
            go.Click += delegate { DoLogin(); };

            Controls.Add(brand); Controls.Add(sub);
            Controls.Add(l1); Controls.Add(nameBox);
            Controls.Add(l2); Controls.Add(pwBox);
            Controls.Add(msg); Controls.Add(go);
            // Runs after every control is added and ClientSize is set, because FitDialog measures
            // the finished form and may make it sizable and scrollable on a small screen.
            Ui.FitDialog(this);
        }

        void DoLogin()
        {
            // The name is trimmed but the password is not, so leading or trailing spaces in the
            // password count. A null result is treated as failure and the form stays open.
            Account a = Store.Verify(nameBox.Text.Trim(), pwBox.Text);
            if (a == null) { msg.Text = "✗ 账号或口令不对，或账号已停用"; msg.ForeColor = Ui.Bad; return; }
            // The user is set before the forced change, so PasswordDialog.Save logs the change
            // under this name.
            Store.CurrentUser = a.Name; Store.CurrentRole = a.Role;
            Store.Log(a.Name, "登录", a.Role);
            if (a.MustChange)
            {
                // Cancelling the forced change closes the form without setting DialogResult.OK,
                // even though Store.CurrentUser was already assigned above.
                using (PasswordDialog pd = new PasswordDialog(a.Name, true))
                if (pd.ShowDialog() != DialogResult.OK) { Close(); return; }
            }
            DialogResult = DialogResult.OK; Close();
        }
    }

    // 重置口令（管理员重置别人 / 进入时强制改自己的）
    public class PasswordDialog : Form
    {
        TextBox pw1, pw2;
        /// <summary>
        /// Stays null when no account has the given name; Save then closes with Cancel instead of
        /// writing.
        /// </summary>
        Account target;
        /// <summary>
        /// Decides the MustChange value written by Save.
        /// </summary>
        bool self;
        public PasswordDialog(string userName, bool selfChange)
        {
            self = selfChange;
            // If several accounts share the name, the last one in the list becomes the target.
            foreach (Account a in Store.Accounts()) { if (a.Name == userName) target = a; }
            Text = selfChange ? "首次登录请改口令" : "重置 " + userName + " 的口令";
            ClientSize = new Size(420, 230);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.FromArgb(248, 250, 252);

            Label tip = Ui.Hint(selfChange ? "初始口令必须更换后才能进入工作台；口令至少 8 位。" : "重置后对方下次登录须自己改。");
            tip.Location = new Point(24, 18); tip.AutoSize = false; tip.Size = new Size(370, 34);
            Label l1 = Ui.Hint("新口令"); l1.Location = new Point(24, 56);
            pw1 = Ui.Txt("", 340); pw1.Location = new Point(24, 74); pw1.UseSystemPasswordChar = true;
            Label l2 = Ui.Hint("再输一次"); l2.Location = new Point(24, 108);
            pw2 = Ui.Txt("", 340); pw2.Location = new Point(24, 126); pw2.UseSystemPasswordChar = true;
            Button ok = Ui.Btn("确定", false); ok.Location = new Point(24, 168); ok.Width = 160;
            ok.Click += delegate { Save(); };
            Button cancel = Ui.Btn("取消", true); cancel.Location = new Point(196, 168); cancel.Width = 168;
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(tip); Controls.Add(l1); Controls.Add(pw1); Controls.Add(l2); Controls.Add(pw2); Controls.Add(ok); Controls.Add(cancel);
            Ui.FitDialog(this);
        }

        /// <summary>
        /// Checks run in order: length first, then equality, then the target. For example, a
        /// 7-character entry is rejected before the two boxes are compared.
        /// </summary>
        void Save()
        {
            if (pw1.Text.Length < 8) { MessageBox.Show(this, "口令至少 8 位——数据全在这台机器上，短口令等于没锁。", "口令太短", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (pw1.Text != pw2.Text) { MessageBox.Show(this, "两次输入不一致", "核对", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (target == null) { DialogResult = DialogResult.Cancel; Close(); return; }
            // A fresh salt on every save means the same password gives a different stored hash
            // each time.
            target.Salt = Store.NewSalt();
            target.Hash = Store.HashPw(pw1.Text, target.Salt);
            // A self-change clears the flag; an administrator reset sets it, so the other user
            // must change the password at next login.
            target.MustChange = !self;
            // Reloads the list and replaces entries by name, so every entry with the target's name
            // receives the updated object before saving.
            List<Account> all = Store.Accounts();
            for (int i = 0; i < all.Count; i++) { if (all[i].Name == target.Name) all[i] = target; }
            Store.SaveAccounts(all);
            // Logs who acted (the current user) and whose password changed.
            Store.Log(Store.CurrentUser, "改口令", target.Name);
            DialogResult = DialogResult.OK; Close();
        }
    }
}
