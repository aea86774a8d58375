/*
 * Builds the add-in's side pane as a column of five flat image buttons and routes each click to
 * the shared state in Globals.ThisAddIn: the current user, the app settings and the sign-in
 * dialog. The first button both signs in and signs out. RefreshSignButton runs after every path
 * that may change the login, so its caption and icon follow currentUser.IsValid(). Download forces
 * a sign-in first when the login is not valid. Upload checks the active sheet's link and data
 * before anything is sent, and About compares the local version with the server's.
 */
using RalraLio.core;
using RalraLio.core.resource;
using RalraLio.Properties;
using RalraLio.worksheet;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace RalraLio.components
{
    /// <summary>
    /// The add-in's task pane: sign in or out, download, upload the active sheet, help and about.
    /// </summary>
    public class CommandPane : UserControl
    {
        /// <summary>
        /// Each button is this tall plus a 10-pixel gap. The pane height is 6 * (60 + 10) = 420,
        /// while the five buttons end at 10 + 4 * 70 + 60 = 350.
        /// </summary>
        private static int ButtonHeight = 60;

        /// <summary>
        /// Kept so RefreshSignButton can swap its caption and image; the other buttons are not
        /// referenced after they are created.
        /// </summary>
        public Button mSignButton;

        public CommandPane()
        {
            this.Size = new Size(110, 6 * (ButtonHeight + 10));
            this.BackColor = Color.White;
            this.mSignButton = AddButton("登录", Resources.tab_signin, 0, new EventHandler(SignButton_Click));
            AddButton("下载", Resources.tab_download, 1, new EventHandler(DownloadButton_Click));
            AddButton("上传", Resources.tab_upload, 2, new EventHandler(UploadButton_Click));
            AddButton("帮助", Resources.tab_help, 3, (sender, e) => Utils.OpenURL(Globals.ThisAddIn.currentApp.GetHelperCenterURL()));
            AddButton("关于", Resources.tab_about, 4, new EventHandler(AboutButton_Click));
            // The pane is built in ThisAddIn_Startup after the user is loaded from the store, so a
            // restored login shows as "sign out" from the start.
            RefreshSignButton();
        }

        /// <summary>
        /// index places the button in the column at top = 10 + index * 70; for example, index 2
        /// sits at y = 150.
        /// </summary>
        private Button AddButton(string text, Image image, int index, EventHandler onClick)
        {
            Button button = new Button
            {
                Text = text,
                Image = image,
                TextImageRelation = TextImageRelation.ImageAboveText,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(90, ButtonHeight),
                Location = new Point(10, 10 + index * (ButtonHeight + 10)),
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += onClick;
            this.Controls.Add(button);
            return button;
        }

        public void RefreshSignButton()
        {
            bool signedIn = Globals.ThisAddIn.currentUser.IsValid();
            this.mSignButton.Text = signedIn ? "退出" : "登录";
            this.mSignButton.Image = signedIn ? Resources.tab_signout : Resources.tab_signin;
        }

        /// <summary>
        /// The dialog's result is not read; RefreshSignButton checks the user itself, whichever
        /// branch ran and however the dialog was closed.
        /// </summary>
        private async void SignButton_Click(object sender, EventArgs e)
        {
            if (Globals.ThisAddIn.currentUser.IsValid())
            {
                await Globals.ThisAddIn.currentUser.SignOut();
            }
            else
            {
                using (SignInForm signInForm = new SignInForm())
                {
                    signInForm.ShowDialog(this.ParentForm);
                }
            }
            RefreshSignButton();
        }

        private void DownloadButton_Click(object sender, EventArgs e)
        {
            // An invalid login goes through the token-expired path, which resets the user and
            // opens the sign-in dialog. The second check then decides whether a download window
            // opens, so closing the dialog without signing in skips it.
            if (!Globals.ThisAddIn.currentUser.IsValid())
            {
                Globals.ThisAddIn.handleTokenExpireEvent(this.ParentForm);
                RefreshSignButton();
            }
            if (Globals.ThisAddIn.currentUser.IsValid())
            {
                using (DownloadForm downloadForm = new DownloadForm())
                {
                    downloadForm.ShowDialog(this.ParentForm);
                }
            }
            // Refreshed again because the download window can itself run the token-expired sign-in
            // while it is open.
            RefreshSignButton();
        }

        /// <summary>
        /// Uploads the active sheet to the data set it was downloaded from, and returns the message
        /// for the user.
        /// </summary>
        public async Task<string> UploadActiveSheet()
        {
            Excel.Worksheet sheet = WorksheetExtension.currentWorkSheet();
            WorksheetDataset wsDataset = WorksheetExtension.GetWorksheetDataset(sheet);
            // Stops at the first problem: first a sheet with no data set link, then any validation
            // message. Only a null validation message lets the upload go ahead, and the upload's
            // own message is returned for both success and failure.
            if (wsDataset == null)
            {
                return "当前工作表不是从数据集下载的，无法上传";
            }
            WorkSheetManager manager = new WorkSheetManager();
            ValidateResult validateResult = manager.ValidateWorksheetData(sheet, wsDataset);
            if (validateResult.message != null)
            {
                return validateResult.message;
            }
            ValidateResult uploadResult = await manager.UploadWorksheetData(sheet, wsDataset);
            return uploadResult.message;
        }

        private async void UploadButton_Click(object sender, EventArgs e)
        {
            // The whole pane is disabled while the upload is awaited, so another click cannot
            // start a second upload.
            this.Enabled = false;
            string message = await UploadActiveSheet();
            this.Enabled = true;
            MessageBox.Show(message, "上传", MessageBoxButtons.OK);
        }

        private async void AboutButton_Click(object sender, EventArgs e)
        {
            App app = Globals.ThisAddIn.currentApp;
            string currentVersion = app.GetCurrentVersion();
            string serverVersion = await app.GetServerVersionAsync(Globals.ThisAddIn.currentUser.GetToken());
            // An empty server version is shown as a failed lookup, with app.ErrorDesc as the
            // reason. Any other value that differs from the local one offers the download site.
            if (serverVersion.Length == 0)
            {
                MessageBox.Show(string.Format("当前版本：{0}\n无法获取最新版本：{1}", currentVersion, app.ErrorDesc), "关于", MessageBoxButtons.OK);
            }
            else if (serverVersion == currentVersion)
            {
                MessageBox.Show(string.Format("当前版本：{0}\n已是最新版本", currentVersion), "关于", MessageBoxButtons.OK);
            }
            else if (MessageBox.Show(
                string.Format("当前版本：{0}\n最新版本：{1}\n是否前往下载？", currentVersion, serverVersion),
                "关于",
                MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Utils.OpenURL(app.GetDownloadSiteURL());
            }
        }
    }
}
