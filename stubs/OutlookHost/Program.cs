// Stand-in for Outlook itself, doing the host's part and no more: it creates the Application,
// creates and starts the add-in, shows its ribbon in the window in focus, lets a user write,
// send and close mails (a compose window, or an inline reply in the main window), and prints
// each sent mail on the console.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainWindow(new Outlook.Application()));
        }
    }

    /// <summary>
    /// To, Subject, body, Send and Close of one mail. To takes entries split by ';':
    /// "address", "Name &lt;address&gt;" or an Exchange entry "EX:Name &lt;address&gt;".
    /// </summary>
    class MailEditor : TableLayoutPanel
    {
        public readonly Outlook.MailItem Mail;
        readonly TextBox to = new TextBox { Name = "To", Dock = DockStyle.Fill };
        readonly TextBox subject = new TextBox { Name = "Subject", Dock = DockStyle.Fill };
        readonly TextBox body = new TextBox { Name = "Body", Dock = DockStyle.Fill, Multiline = true };

        public MailEditor(Outlook.MailItem mail, Action close)
        {
            Mail = mail;
            Dock = DockStyle.Fill;
            ColumnCount = 2;
            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(new Label { Text = "To:" }, 0, 0);
            Controls.Add(to, 1, 0);
            Controls.Add(new Label { Text = "Subject:" }, 0, 1);
            Controls.Add(subject, 1, 1);
            Controls.Add(body, 0, 2);
            SetColumnSpan(body, 2);
            RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Height = 34 };
            var send = new Button { Text = "Send" };
            var closeButton = new Button { Text = "Close" };
            send.Click += (sender, e) => Send();
            closeButton.Click += (sender, e) => close();
            buttons.Controls.Add(send);
            buttons.Controls.Add(closeButton);
            Controls.Add(buttons, 0, 3);
            SetColumnSpan(buttons, 2);
            RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        }

        void Send()
        {
            while (Mail.Recipients.Count > 0)
                Mail.Recipients.Remove(1);
            foreach (var entry in to.Text.Split(';').Where(e => e.Trim().Length > 0))
                Mail.Recipients.Add(entry);
            Mail.Subject = subject.Text;
            Mail.Body = body.Text;
            Mail.Send();
        }
    }

    class MainWindow : Form
    {
        readonly Outlook.Application app;
        readonly QOP10NF40.ThisAddIn addIn;
        readonly ToolStrip ribbon;
        readonly Panel ribbonSlot = new Panel { Dock = DockStyle.Top, Height = 28 };
        readonly Panel pane = new Panel { Dock = DockStyle.Fill };

        public MainWindow(Outlook.Application app)
        {
            this.app = app;
            Text = "Outlook (stand-in)";
            Size = new Size(1000, 500);
            var menu = new ToolStrip { Dock = DockStyle.Top };
            menu.Items.Add("New mail", null, (sender, e) => NewMail());
            menu.Items.Add("Reply inline", null, (sender, e) => ReplyInline());
            Controls.Add(pane);
            Controls.Add(ribbonSlot);
            Controls.Add(menu);
            addIn = new QOP10NF40.ThisAddIn(app);
            ribbon = addIn.CreateRibbonExtensibilityObject();
            ribbon.Dock = DockStyle.Fill;
            ribbonSlot.Controls.Add(ribbon);
            Activated += (sender, e) => Focus(app.ActiveExplorer(), ribbonSlot);
            app.Sent += Sent;
        }

        /// <summary>
        /// The window in focus holds the add-in's ribbon, as each Outlook window shows its own.
        /// </summary>
        void Focus(object window, Panel slot)
        {
            app.Focused = window;
            slot.Controls.Add(ribbon);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            addIn.Startup();
            Console.WriteLine("add-in started");
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            addIn.Shutdown();
            base.OnFormClosed(e);
        }

        void NewMail()
        {
            var mail = app.CreateMailItem();
            var inspector = app.Inspectors.Add(mail);
            var window = new Form { Text = "Untitled - Message", Size = new Size(1000, 420), Tag = mail };
            var slot = new Panel { Dock = DockStyle.Top, Height = 28 };
            window.Controls.Add(new MailEditor(mail, window.Close));
            window.Controls.Add(slot);
            window.Activated += (sender, e) => Focus(inspector, slot);
            window.FormClosed += (sender, e) =>
            {
                Focus(app.ActiveExplorer(), ribbonSlot);
                inspector.Close(Outlook.OlInspectorClose.olDiscard);
            };
            window.Show();
        }

        void ReplyInline()
        {
            if (app.ActiveExplorer().ActiveInlineResponse != null)
                return;
            var mail = app.CreateMailItem();
            pane.Controls.Add(new MailEditor(mail, CloseInline));
            app.ActiveExplorer().OpenInlineResponse(mail);
            Console.WriteLine("inline reply opened; saved: {0}", mail.Saved);
        }

        void CloseInline()
        {
            pane.Controls.Clear();
            app.ActiveExplorer().CloseInlineResponse();
        }

        void Sent(Outlook.MailItem mail)
        {
            var to = string.Join("; ", mail.Recipients.Cast<Outlook.Recipient>().Select(r => r.Name + " <" + r.AddressEntry.Address + ">"));
            Console.WriteLine("SENT to: {0}\nsubject: {1}\nbody: {2}\n.", to, mail.Subject, mail.Body);
            if (app.ActiveExplorer().ActiveInlineResponse == mail)
                CloseInline();
            else
                Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Tag == mail)?.Close();
        }
    }
}
