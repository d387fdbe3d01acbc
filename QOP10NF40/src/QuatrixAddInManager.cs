/*
 * Sets up logging and restores a saved Quatrix session when the add-in starts, then handles
 * sign-in, sign-out and removal of local credentials for Outlook. The constructor has to run
 * first. It creates the data folder, points the shared logger at it and loads the session into
 * API, which IsLoggedIn, Authorize, Logout and RemoveCredentials all read. Logout and
 * RemoveCredentials refuse to act while the inherited collection still holds uploads. Authorize,
 * Logout and RemoveCredentials refresh the ribbon's session state once they get past their early
 * exits.
 */
namespace QOP10NF40
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Windows.Forms;
    using Local = Welrovan.Environment.Local;

    using Welrovan.Quatrix;
    using Welrovan.Quatrix.Diagnostics;
    using Welrovan.Quatrix.Enumeration;
    using Welrovan.Quatrix.Transfer;

    using Operations = Welrovan.Quatrix.Operations;
    using Welrovan.Environment;
    using Outlook = Microsoft.Office.Interop.Outlook;

    class QuatrixAddInManager : QuatrixMailCollection
    {
        /// <summary>
        /// Filled in order with the add-in version, a second value shown in parentheses and the
        /// Outlook version; for example 2.4.1, x64 and 16.0 give QuatrixForOutlook/2.4.1(x64)
        /// Outlook/16.0.
        /// </summary>
        internal const string USER_AGENT_HEADER_FORMAT = "QuatrixForOutlook/{0}({1}) Outlook/{2}";
        public const string UPDATE_URI = "/api/app/update/outlookplugin";
        public ProductInfo AddInsInfo { get; private set; } = null;
        public Outlook.Application Application => Globals.ThisAddIn.Application;
        public override QApi API { get; protected internal set; } = null;
        /// <summary>
        /// Counts as signed in only when a session object exists and reports loggedIn; a loaded
        /// but expired session reads as false.
        /// </summary>
        public bool IsLoggedIn => (API != null) && API.Status.Equals(SessionStatus.loggedIn);
        /// <summary>
        /// Returns the mail being composed in the foreground: a separate compose window gives its
        /// current item, and the main window gives its inline reply. Any other window, or an item
        /// that is not a mail, yields null.
        /// </summary>
        public Outlook.MailItem ActiveMail
        {
            get
            {
                Outlook.MailItem mail = null;
                Logger l = Logger.GetInstance();
                l.Debug("qx-outlook", "get active window");
                object window = Globals.ThisAddIn.Application.ActiveWindow();
                if (window is Outlook.Inspector)
                {
                    mail = (window as Outlook.Inspector).CurrentItem as Outlook.MailItem;
                    l.Debug("qx-outlook", "active window is inspector");
                }
                else if (window is Outlook.Explorer)
                {
                    mail = (window as Outlook.Explorer).ActiveInlineResponse as Outlook.MailItem;
                    l.Debug("qx-outlook", "active window is explorer");
                }
                return mail;
            }
        }

        public QuatrixAddInManager() : base()
        {
            // The folder must exist before the logger is pointed at a file inside it.
            String path = Local.Quatrix.Outlook.FolderPath;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            Logger l = Logger.GetInstance();
            l.LogFullName = Path.Combine(path, "work_log.log");
            l.UseThreadId = false;
            l.AutoFlush = true;
            l.WriteOnLevel = LogLevel.Info;
            AddInsInfo = new ProductInfo(System.Reflection.Assembly.GetExecutingAssembly());
            API = Local.Quatrix.LoadSession();
            l.Info("qx-outlook", "appstart; version: ", AddInsInfo.Version.ToString(3));

            // A stored session without a host is treated as unusable, so it is dropped both in
            // memory and on disk, leaving the user signed out.
            if (API != null && string.IsNullOrEmpty(API.Host))
            {
                API = null;
                Local.Quatrix.ClearSession();
            }
        }

        public bool Authorize(bool tryLogin)
        {
            return Authorize(tryLogin, String.Empty);
        }

        /// <summary>
        /// Returns at once when already signed in. With tryLogin and a loaded session it first
        /// tries a silent login, and any failure there is logged before the sign-in dialog follows.
        /// OK in the dialog saves the dialog's session and runs the update check, which also runs
        /// after a silent success.
        /// </summary>
        public bool Authorize(bool tryLogin, String message)
        {
            if (IsLoggedIn)
            {
                return true;
            }
            Forms.Authorization auth = new Forms.Authorization();
            auth.API = API;
            if (tryLogin && API != null)
            {
                try
                {
                    auth.Login();
                }
                catch (Exception e)
                {
                    Logger l = Logger.GetInstance();
                    message = e.Message;
                    l.Error("qx-outlook", e);
                }
            }
            if (!IsLoggedIn)
            {
                auth.ShowDialog();
                if (auth.DialogResult == DialogResult.OK)
                {
                    Logger l = Logger.GetInstance();
                    l.Debug("qx-outlook", "save user creds to file");
                    Local.Quatrix.SaveSession(auth.API);
                    Forms.About.CheckAndUpdate();
                }
                auth.Dispose();
            }
            else
            {
                auth.Dispose();
                Forms.About.CheckAndUpdate();
            }
            // Reached on both branches, so the ribbon reflects the outcome even when the dialog
            // was cancelled.
            Globals.ThisAddIn.ribbon.UpdateSessionState();

            return IsLoggedIn;
        }

        /// <summary>
        /// Refused while any upload is held in the collection, and showMessage only controls the
        /// warning. With no session it does nothing. A failing server logout is logged rather than
        /// thrown, and the ribbon is refreshed in either case. API and the stored session are left
        /// in place.
        /// </summary>
        public void Logout(bool showMessage = true)
        {
            if (this.Count > 0)
            {
                if (showMessage)
                {
                    ShowErrorBox(Messages.Error.quatrix_logout_in_upload);
                }
                return;
            }

            if (API == null)
            {
                return;
            }

            try
            {
                API.Logout();
            }
            catch (Exception e)
            {
                Logger l = Logger.GetInstance();
                l.Error("qx-outlook", e);
            }
            finally
            {
                Globals.ThisAddIn.ribbon.UpdateSessionState();
            }
        }

        /// <summary>
        /// Asks for confirmation first and does nothing on Cancel. The ribbon is refreshed after
        /// API is cleared and before the stored session is deleted.
        /// </summary>
        public void RemoveCredentials()
        {
            if (this.Count > 0)
            {
                ShowErrorBox(Messages.Error.quatrix_cleardata_in_upload);
                return;
            }
            if (MessageBox.Show(Messages.Info.quatrix_remove_local_data, AddInsInfo.AssemblyTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                if (API != null)
                {
                    API.Logout();
                }

                API = null;
                Globals.ThisAddIn.ribbon.UpdateSessionState();

                Local.Quatrix.ClearSession();

                MessageBox.Show(Messages.Info.quatrix_local_data_removed, AddInsInfo.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
