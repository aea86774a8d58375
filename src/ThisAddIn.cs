using RalraLio.components;
using RalraLio.core;
using RalraLio.core.resource;
using RalraLio.core.user;
using Microsoft.Office.Tools;
using System;
using System.Windows.Forms;

namespace RalraLio
{
    /// <summary>
    /// The add-in Excel loads. On Startup the stored machine id, server address and login are
    /// restored, and the command pane is docked as a task pane.
    /// </summary>
    public class ThisAddIn : AddInBase
    {
        public User currentUser = new User();
        public App currentApp = new App();

        public ThisAddIn()
        {
            Globals.ThisAddIn = this;
            this.Startup += new EventHandler(ThisAddIn_Startup);
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            Storage.PersistMachineId();
            currentApp.LoadFromStore();
            currentUser.LoadFromStore();
            CustomTaskPane pane = this.CustomTaskPanes.Add(new CommandPane(), "RalraLio");
            pane.Visible = true;
        }

        /// <summary>
        /// The login has expired: the token is dropped and the sign-in dialog opens over host.
        /// </summary>
        public void handleTokenExpireEvent(Form host)
        {
            currentUser.Reset();
            using (SignInForm signInForm = new SignInForm())
            {
                signInForm.ShowDialog(host);
            }
        }
    }

    internal static class Globals
    {
        public static ThisAddIn ThisAddIn { get; internal set; }
    }
}
