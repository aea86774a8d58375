/*
 * Builds the sign-in dialog, prefilled from the shared app settings and the user's stored info,
 * and signs in through the shared User. The server address typed is written to the app settings
 * before the request. Only after a successful sign-in are the remember choice and the login
 * persisted and the dialog closed with OK. A failure leaves the dialog open, showing the user's
 * ErrorDesc. The callers in the task pane read the user's state afterwards, not the dialog result.
 */
using RalraLio.core;
using RalraLio.core.resource;
using RalraLio.core.user;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RalraLio.components
{
    /// <summary>
    /// The sign-in dialog: server address, email, domain, password and "remember". It closes with
    /// DialogResult.OK once the server has given a token; an empty field or a refusal is shown in
    /// the dialog, which stays open.
    /// </summary>
    public class SignInForm : Form
    {
        public TextBox mServerInput;
        public TextBox mEmailInput;
        public TextBox mDomainInput;
        public TextBox mPasswordInput;
        public CheckBox mRememberBox;
        public Label mErrorLabel;
        public Button mSignInButton;

        public SignInForm()
        {
            App app = Globals.ThisAddIn.currentApp;
            User user = Globals.ThisAddIn.currentUser;
            UserInfo userInfo = user.GetUserInfo();

            this.Text = "登录";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(400, 330);
            this.BackColor = Color.White;

            this.mServerInput = AddField("服务器地址", app.GetServerAddress(), 20);
            this.mEmailInput = AddField("邮箱", userInfo.email, 60);
            this.mDomainInput = AddField("域名", userInfo.domain, 100);
            // A stored password is prefilled into the field, and the next line masks it.
            this.mPasswordInput = AddField("密码", userInfo.password, 140);
            this.mPasswordInput.UseSystemPasswordChar = true;

            this.mRememberBox = new CheckBox { Text = "记住登录", Checked = user.RememberLogin, Location = new Point(110, 180), AutoSize = true };
            this.Controls.Add(this.mRememberBox);

            LinkLabel reclaimLink = new LinkLabel { Text = "忘记密码？", Location = new Point(280, 182), AutoSize = true };
            reclaimLink.LinkClicked += (sender, e) => Utils.OpenURL(Globals.ThisAddIn.currentApp.GetURLForPasswordReclaim());
            this.Controls.Add(reclaimLink);

            this.mErrorLabel = new Label { ForeColor = Color.FromArgb(220, 53, 69), Location = new Point(20, 215), Size = new Size(360, 40), AutoEllipsis = true };
            this.Controls.Add(this.mErrorLabel);

            this.mSignInButton = new Button
            {
                Text = "登录",
                Location = new Point(110, 265),
                Size = new Size(250, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(66, 133, 244),
                ForeColor = Color.White,
            };
            this.mSignInButton.Click += new EventHandler(SignInButton_Click);
            this.Controls.Add(this.mSignInButton);
            // Enter in any field presses the sign-in button and runs the same checks.
            this.AcceptButton = this.mSignInButton;
        }

        private TextBox AddField(string caption, string text, int y)
        {
            this.Controls.Add(TelsavanUIFactory.Label(caption, new Size(85, 20), new Point(20, y + 3)));
            // A null stored value shows as an empty field.
            TextBox input = new TextBox { Text = text ?? "", Location = new Point(110, y), Size = new Size(250, 24) };
            this.Controls.Add(input);
            return input;
        }

        private async void SignInButton_Click(object sender, EventArgs e)
        {
            // Server, email and domain are trimmed, so a field of spaces counts as empty. The
            // password is checked and sent as typed, with its spaces kept.
            if (this.mServerInput.Text.Trim().Length == 0 || this.mEmailInput.Text.Trim().Length == 0
                || this.mDomainInput.Text.Trim().Length == 0 || this.mPasswordInput.Text.Length == 0)
            {
                this.mErrorLabel.Text = "请填写服务器地址、邮箱、域名和密码";
                return;
            }
            this.mErrorLabel.Text = "";
            // Disabled while the request is awaited, so Enter or a second click cannot send
            // another. It is enabled again for both success and refusal.
            this.mSignInButton.Enabled = false;
            Globals.ThisAddIn.currentApp.SetServerAddress(this.mServerInput.Text.Trim());
            User user = Globals.ThisAddIn.currentUser;
            bool signedIn = await user.SignIn(new UserInfo(this.mEmailInput.Text.Trim(), this.mDomainInput.Text.Trim(), this.mPasswordInput.Text));
            this.mSignInButton.Enabled = true;
            if (!signedIn)
            {
                this.mErrorLabel.Text = user.ErrorDesc;
                return;
            }
            // Set before Persist, so the call sees the choice made in this dialog.
            user.RememberLogin = this.mRememberBox.Checked;
            user.Persist();
            // Setting DialogResult is what makes ShowDialog return OK to the caller.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
