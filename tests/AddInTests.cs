/*
 * Drives the Outlook add-in inside a host Application against the test service, with one
 * Application and one started add-in shared by every test in the class. The constructor writes the
 * attachment file each time but creates and starts the add-in only once. Tests act on `Manager`
 * and the ribbon label. They turn waits into failures with `Pump`, and answer message boxes from a
 * Windows Forms timer in `Answer`. Tests that build their own add-in, session file or update state
 * put back the shared add-in, the session or the state afterwards, so later tests start from the
 * same ground.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using QOP10NF40;
using Welrovan.Environment;
using Welrovan.Quatrix.Enumeration;
using Welrovan.Quatrix.Operations;
using Xunit;
using Error = QOP10NF40.Messages.Error;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Welrovan.Tests
{
    /// <summary>
    /// The add-in as the Outlook host joins it: one Application, the add-in started on it.
    /// </summary>
    [Collection("service")]
    public class AddInTests
    {
        /// <summary>
        /// Static because xUnit builds a new instance of the class for each test; the constructor
        /// fills these fields only on the first one.
        /// </summary>
        static Outlook.Application app;
        static ThisAddIn addIn;
        readonly ServiceFixture service;
        readonly string file;

        public AddInTests(ServiceFixture service)
        {
            this.service = service;
            // Rewritten for every test under the fixture's root, so each test attaches the same
            // content "attached bytes".
            file = Path.Combine(service.Root, "attached.txt");
            File.WriteAllText(file, "attached bytes");
            // Later test instances reuse the already started add-in; the config variable,
            // Application and `Startup` run once per process.
            if (addIn != null)
                return;
            // Set before `Startup` so the work log and session data land under the fixture's root,
            // which the first test checks against `service.Root`.
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(service.Root, "config"));
            app = new Outlook.Application();
            addIn = new ThisAddIn(app);
            // The ribbon object is created before `Startup`, and `State` later reads its labels.
            addIn.CreateRibbonExtensibilityObject();
            addIn.Startup();
        }

        static QuatrixMailManager Manager => addIn.Manager;

        static string State => addIn.ribbon.Items.OfType<ToolStripLabel>().Last().Text;

        /// <summary>
        /// Pumps this thread's message loop so Forms timers and posted callbacks run, stopping once
        /// `done` holds or after 30000 ms. The final assert turns a timeout into a failure instead
        /// of a hang.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 30000)
                Application.DoEvents();
            Assert.True(done());
        }

        /// <summary>
        /// Runs the action, answering each message box it shows with the given result; returns
        /// how many it showed on this, the add-in's, thread.
        /// </summary>
        static int Answer(Action action, DialogResult result = DialogResult.OK)
        {
            // This is a Windows Forms timer, so it ticks only while `action` pumps messages,
            // through a modal box, a dialog or `Pump`.
            int shown = 0;
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                {
                    // Boxes owned by another thread are still answered but not counted, so the
                    // count covers only boxes on this thread.
                    shown += box.InvokeRequired ? 0 : 1;
                    box.DialogResult = result;
                }
            };
            timer.Start();
            action();
            // Stops answering once the action returns, so later boxes are left to the next
            // `Answer`.
            timer.Dispose();
            return shown;
        }

        /// <summary>
        /// Opens the mail in a new inspector and makes that the focused window; recipients split on
        /// ';', so "a;b" adds two.
        /// </summary>
        Outlook.MailItem Compose(string to)
        {
            var mail = app.CreateMailItem();
            app.Focused = app.Inspectors.Add(mail);
            foreach (var entry in to.Split(';'))
                mail.Recipients.Add(entry);
            mail.Subject = "Report";
            mail.Body = "Please see the files.";
            return mail;
        }

        /// <summary>
        /// Takes a signed-in API from the fixture and refreshes the ribbon label to match it.
        /// </summary>
        void SignIn()
        {
            Manager.API = service.SignIn();
            addIn.ribbon.UpdateSessionState();
        }

        [Fact]
        public void StartWritesTheLogAndASavedRememberedSessionSignsInSilentlyAtTheNextStart()
        {
            var log = Path.Combine(Local.Quatrix.Outlook.FolderPath, "work_log.log");
            Assert.StartsWith(Path.Combine(service.Root, "config"), log);
            // Collapsing double spaces lets "appstart;  version" match the single-spaced text.
            Assert.Contains("qx-outlook: appstart; version: 1.0.0", File.ReadAllText(log).Replace("  ", " "));

            var saved = service.SignIn();
            saved.Remember = RememberOptions.RememberMe;
            Local.Quatrix.SaveSession(saved);
            // A second add-in on a fresh Application stands in for the next Outlook start and must
            // pick up the saved remembered session.
            var next = new ThisAddIn(new Outlook.Application());
            next.CreateRibbonExtensibilityObject();
            next.Startup();
            Assert.True(next.Manager.IsLoggedIn);
            Assert.Equal("Signed in as user@example.com", next.ribbon.Items.OfType<ToolStripLabel>().Last().Text);
            // Clears the session so other tests' starts do not sign in silently, and points
            // `Globals.ThisAddIn` back at the shared add-in.
            Local.Quatrix.ClearSession();
            Globals.ThisAddIn = addIn;
        }

        [Fact]
        public void ARememberedCodeAccountFinishesItsCodeStepAtTheNextStart()
        {
            // A remembered session for the account that needs a code step, so the next start must
            // show the code prompt.
            Local.Quatrix.SaveSession(new Welrovan.Quatrix.QApi(service.Host) { Email = "code@example.com", Password = "secret", Remember = RememberOptions.RememberMe });
            var next = new ThisAddIn(new Outlook.Application());
            bool hostShown = true;
            string caption = null;
            int ticks = 0;
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // On the first visible dialog, the first tick records the host label and the
                // button caption, enters the code, and clicks. About 50 ticks later (~5 s), a
                // dialog still open is closed so `Startup` can return.
                var auth = Application.OpenForms.OfType<QOP10NF40.Forms.Authorization>().FirstOrDefault(f => f.Visible);
                if (auth == null)
                    return;
                if (caption == null)
                {
                    hostShown = auth.Controls["lbHost"].Visible;
                    caption = auth.Controls["btnLogIn"].Text;
                    auth.Controls["txtMultiFactor"].Text = service.Output.Lines().Last(l => l.StartsWith("code for code@example.com")).Split(' ').Last();
                    ((Button)auth.Controls["btnLogIn"]).PerformClick();
                }
                else if (++ticks == 50)
                    auth.Close();
            };
            timer.Start();
            // The timer is already running, so it ticks while `Startup` shows the dialog.
            next.Startup();
            timer.Dispose();
            Local.Quatrix.ClearSession();
            Globals.ThisAddIn = addIn;
            Assert.False(hostShown);
            Assert.Equal("Login", caption);
            Assert.Equal("Signed in as code@example.com", next.ribbon.Items.OfType<ToolStripLabel>().Last().Text);
        }

        [Fact]
        public void SignInDialogWalksTheHostCredentialsAndCodeSteps()
        {
            // Clearing the API makes the dialog start from the host step.
            Manager.API = null;
            var auth = new QOP10NF40.Forms.Authorization();
            auth.Show();
            Func<string, Control> control = name => auth.Controls[name];
            // Fills email and password, clicks Login, and returns the info label's text.
            Func<string, string, string> click = (email, password) =>
            {
                control("txtEmail").Text = email;
                control("txtPassword").Text = password;
                ((Button)control("btnLogIn")).PerformClick();
                return control("lbInfo").Text;
            };
            ((Button)control("btnLogIn")).PerformClick();
            // Host step: empty host gives `host_data_empty`, a malformed one
            // `invalid_host_format`, and the service host moves the dialog to the credentials
            // step.
            Assert.Equal(Error.host_data_empty, control("lbInfo").Text);
            control("txtHost").Text = "http://bad host:x";
            ((Button)control("btnLogIn")).PerformClick();
            Assert.Equal(Error.invalid_host_format, control("lbInfo").Text);
            control("txtHost").Text = service.Host;
            ((Button)control("btnLogIn")).PerformClick();
            Assert.Equal("Login", control("btnLogIn").Text);
            Assert.True(control("btnSSO").Visible);

            Assert.Equal(Error.authorize_data_empty, click(string.Empty, "secret"));
            Assert.Equal(Error.authorize_data_not_correct, click("user@example.com", "wrong"));
            Assert.Equal(Error.api_login_not_allowed, click("denied@example.com", "secret"));
            Assert.Equal(Error.bad_email, click("not an address", "secret"));
            // This account needs a code, so the code box appears instead of a sign-in.
            click("code@example.com", "secret");
            Assert.True(control("txtMultiFactor").Visible);
            // A two-digit code is rejected as invalid before it reaches the service.
            control("txtMultiFactor").Text = "12";
            Assert.Equal(Error.authorizaion_code_invalid, click("code@example.com", "secret"));
            control("txtMultiFactor").Text = "000000";
            var code = service.Output.Lines().Last(l => l.StartsWith("code for code@example.com")).Split(' ').Last();
            // The wrong-code check is skipped only when the real code happens to be "000000".
            if (code != "000000")
                Assert.Equal(Error.authorizaion_code_wrong, click("code@example.com", "secret"));
            control("txtMultiFactor").Text = code;
            Assert.Equal(QOP10NF40.Messages.Info.authorize_status_logged, click("code@example.com", "secret"));
            Assert.True(Manager.IsLoggedIn);
            // Closing the dialog after success must keep the session.
            auth.Close();
            Assert.True(Manager.IsLoggedIn);
        }

        [Fact]
        public void SendUploadsTheAttachmentsSharesThemWithTheRecipientsAndSendsTheLink()
        {
            SignIn();
            var fresh = Guid.NewGuid().ToString("N") + "@example.com";
            var mail = Compose("known@example.com;EX:Fresh Person <" + fresh + ">");
            Manager.CreateAttach(new[] { file });
            Assert.Equal(1, Manager.Count);
            Outlook.MailItem sent = null;
            app.Sent += m => sent = m;
            mail.Send();
            // `Send` returns without sending; the mail is sent only after the upload, which `Pump`
            // waits for.
            Assert.Null(sent);
            Pump(() => sent != null);
            Assert.Equal(0, Manager.Count);
            // The share link is the body word that starts with the host's "/share/" path.
            var link = mail.Body.Split(' ', '\r', '\n').First(w => w.StartsWith(service.Host + "/share/"));
            var client = new WebClient();
            // The share page lists the file name, then its download URL, separated by a space.
            var listing = client.DownloadString(link).Trim().Split(' ');
            Assert.Equal("attached.txt", listing[0]);
            Assert.Equal("attached bytes", client.DownloadString(listing[1]));
            Assert.Contains(ContactActions.GetContacts(Manager.API), c => c.email == fresh);
        }

        [Fact]
        public void SendingAgainDuringTheUploadLeavesItToSendTheMailOnce()
        {
            SignIn();
            var big = Path.Combine(service.Root, "big.bin");
            // 40,000,000 random bytes keep the upload running long enough for the second `Send` to
            // land during it.
            var bytes = new byte[40000000];
            new Random().NextBytes(bytes);
            File.WriteAllBytes(big, bytes);
            var mail = Compose("known@example.com");
            Manager.CreateAttach(new[] { big });
            int sent = 0;
            app.Sent += m => sent += m == mail ? 1 : 0;
            mail.Send();
            mail.Send();
            // No box may appear on this thread while waiting, and the mail must be sent exactly
            // once with the full bytes.
            Assert.Equal(0, Answer(() => Pump(() => sent > 0)));
            var link = mail.Body.Split(' ', '\r', '\n').First(w => w.StartsWith(service.Host + "/share/"));
            var client = new WebClient();
            Assert.Equal(bytes, client.DownloadData(client.DownloadString(link).Trim().Split(' ')[1]));
            Assert.Equal(1, sent);
        }

        [Fact]
        public void AnInvalidRecipientCancelsTheSend()
        {
            SignIn();
            bool sent = false;
            app.Sent += m => sent = true;
            // A display address that names a different address, and an address with a doubled '@',
            // each show one box. They block the send and keep the attachment.
            foreach (var to in new[] { "other@example.com <someone@example.com>", "bad@@example" })
            {
                var mail = Compose(to);
                Manager.CreateAttach(new[] { file });
                Assert.Equal(1, Answer(mail.Send));
                Assert.False(sent);
                Assert.Equal(1, Manager.Count);
                ((Outlook.Inspector)app.Focused).Close(Outlook.OlInspectorClose.olDiscard);
            }
        }

        [Fact]
        public void ClosingAMailClosesItsIdleUploadWindowAndSignOutIsRefusedWhileOneIsOpen()
        {
            SignIn();
            var mail = Compose("known@example.com");
            Manager.CreateAttach(new[] { file });
            // With an upload window open, sign-out and removing credentials are each refused with
            // one box, and the session stays.
            Assert.Equal(1, Answer(() => Manager.Logout()));
            Assert.Equal(1, Answer(Manager.RemoveCredentials));
            Assert.True(Manager.IsLoggedIn);
            ((Outlook.Inspector)app.Focused).Close(Outlook.OlInspectorClose.olDiscard);
            Assert.Equal(0, Manager.Count);

            // An inline reply in the explorer counts as a mail window too; closing it must drop
            // its upload window.
            var reply = app.CreateMailItem();
            app.Focused = app.ActiveExplorer();
            app.ActiveExplorer().OpenInlineResponse(reply);
            Assert.True(reply.Saved);
            Manager.CreateAttach(new[] { file });
            Assert.Equal(1, Manager.Count);
            app.ActiveExplorer().CloseInlineResponse();
            Assert.Equal(0, Manager.Count);

            Manager.Logout();
            Assert.False(Manager.IsLoggedIn);
            Assert.Equal("Signed out", State);
        }

        [Fact]
        public void RemoveLocalDataSignsOutAndDeletesTheSessionFile()
        {
            SignIn();
            Local.Quatrix.SaveSession(Manager.API);
            // With no upload window open, removing local data shows two boxes and ends with no API
            // and no session file.
            Assert.Equal(2, Answer(Manager.RemoveCredentials));
            Assert.Null(Manager.API);
            Assert.False(File.Exists(Local.Quatrix.DataFullPath));
        }

        [Fact]
        public void AboutShowsTheProductAndThatItIsUpToDate()
        {
            SignIn();
            using (var about = QOP10NF40.Forms.About.Create())
            {
                about.Show();
                Assert.Equal("Quatrix Outlook add-in", about.Controls["lbProductName"].Text);
                Assert.Equal("Version: 1.0.0", about.Controls["lbVersion"].Text);
                // The update check runs in the background, so the button text is pumped for until
                // it reads up to date.
                Pump(() => about.Controls["btnUpdate"].Text == QOP10NF40.Messages.Info.label_update_updated);
                about.Close();
            }
        }

        [Fact]
        public void AnUpdateFoundBehindAnOpenAboutLeavesTheNextCheckToAskAndAnAcceptedOneInstalls()
        {
            SignIn();
            // A newer package in the service's update folder; the GUID content identifies it among
            // the installed files.
            var package = Path.Combine(service.Root, "updates", "QOP10NF40-1.2.3.msi");
            var installed = Path.Combine(service.Root, "installed");
            var content = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(package));
            File.WriteAllText(package, content);
            Func<Form, string> label = about => about.Controls["btnUpdate"].Text;
            var context = System.Threading.SynchronizationContext.Current;
            // A Forms context makes continuations post back to this thread, where `Pump` runs
            // them; the old context is restored in `finally`.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (var open = QOP10NF40.Forms.About.Create())
                {
                    open.Show();
                    Pump(() => label(open) == QOP10NF40.Messages.Info.label_update_available);
                    var watch = Stopwatch.StartNew();
                    // With an About open and the update already found, a check shows no box on
                    // this thread within one second of pumping.
                    Assert.Equal(0, Answer(() => { QOP10NF40.Forms.About.CheckAndUpdate(); Pump(() => watch.ElapsedMilliseconds > 1000); }));
                    using (var next = QOP10NF40.Forms.About.Create())
                    {
                        next.Show();
                        // Waits for either label so a download in progress fails the next assert
                        // instead of timing out.
                        Pump(() => label(next) == QOP10NF40.Messages.Info.label_update_available || label(next).StartsWith(QOP10NF40.Messages.Info.downloading));
                        Assert.Equal(QOP10NF40.Messages.Info.label_update_available, label(next));
                    }
                }
                // The prompt, then the success message, both on the add-in's thread.
                Assert.Equal(2, Answer(() =>
                {
                    QOP10NF40.Forms.About.CheckAndUpdate();
                    // Waits until the installed folder holds a file with the package content and
                    // no About window is open.
                    Pump(() => Directory.Exists(installed) && Directory.GetFiles(installed).Any(f => File.ReadAllText(f) == content) && !Application.OpenForms.OfType<QOP10NF40.Forms.About>().Any());
                }, DialogResult.Yes));
            }
            finally
            {
                System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                File.Delete(package);
                // As a restart of Outlook does, so that the other tests find no update installed.
                typeof(QOP10NF40.Forms.About).GetField("State", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Welrovan.Environment.Update.UpdateStates.Default);
            }
        }
    }
}
