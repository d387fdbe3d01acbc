/*
 * Collects a mail's attached paths into a QuatrixUploader queue, shows one list row per path, and
 * on Start uploads them into a new time-stamped folder under the user's home. Per-item progress
 * events come from transfer threads. They are summed under a lock and marshalled with BeginInvoke
 * to the progress bar and status label. When the uploader raises Finished, OnFinished runs on the
 * UI thread. It closes the window after a cancel, asks whether to go on if items failed, then
 * shares the results with Contacts, prepends the link to the body, drops the mail from its owner
 * and sends it. Closing during an upload becomes a cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Welrovan.Quatrix;
using Welrovan.Quatrix.Operations;
using Welrovan.Quatrix.Transfer;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace QOP10NF40.Forms
{
    /// <summary>
    /// Upload window of one mail: lists the attached files and folders; on send it uploads them
    /// into a new folder of the user's space, shares them with the recipients, puts the link in
    /// the mail and sends it.
    /// </summary>
    internal class Uploader : System.Windows.Forms.Form
    {
        private readonly Outlook.MailItem mail;
        private readonly QuatrixMailCollection owner;
        private readonly QuatrixUploader uploader = new QuatrixUploader();
        /// <summary>
        /// Latest byte count per item, keyed by the item that raised the event. It is written from
        /// transfer threads, so every access locks the dictionary itself.
        /// </summary>
        private readonly Dictionary<IQuatrixUpload, long> positions = new Dictionary<IQuatrixUpload, long>();
        private readonly ListView list = new ListView { View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true };
        private readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Bottom };
        private readonly Label lbStatus = new Label { Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Button btnPause = new Button { Text = "Pause", Enabled = false };
        private readonly Button btnCancel = new Button { Text = "Cancel", Enabled = false };
        /// <summary>
        /// True while OnFinished shares and edits the mail. Together with uploader.InProcess it
        /// forms InProcess, so a second Start during sharing returns at once.
        /// </summary>
        private bool sharing;
        /// <summary>
        /// Set by Cancel, so OnFinished closes the window instead of sharing, and OnFormClosing
        /// does not cancel twice.
        /// </summary>
        private bool canceled;
        /// <summary>
        /// Bytes to send, captured at Start; the denominator of the progress percentage.
        /// </summary>
        private long total;

        public IEnumerable<Contact> Contacts { get; set; }

        public bool InProcess => sharing || uploader.InProcess;

        public Uploader(Outlook.MailItem mail, QuatrixMailCollection owner)
        {
            this.mail = mail;
            this.owner = owner;
            Text = ThisAddIn.ASM_NAME + ": files to send";
            Size = new Size(520, 340);
            list.Columns.Add("Name", 260);
            list.Columns.Add("Size", 100);
            list.Columns.Add("Status", 120);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnPause);
            Controls.Add(list);
            Controls.Add(lbStatus);
            Controls.Add(progress);
            Controls.Add(buttons);
            btnPause.Click += btnPause_Click;
            btnCancel.Click += (sender, e) => Cancel();
            // Finished can come from a worker thread, so OnFinished is queued to the UI thread;
            // BeginInvoke needs the window's handle to exist.
            uploader.Finished += (sender, e) => BeginInvoke(new MethodInvoker(OnFinished));
            lbStatus.Text = "The files are uploaded and shared when the mail is sent.";
        }

        public void Add(string[] paths)
        {
            foreach (var path in paths)
            {
                var upload = uploader.Add(path);
                // A trailing separator is trimmed so a folder path such as C:\Docs\ shows Docs
                // rather than an empty name.
                var row = new ListViewItem(new[] { Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)), Formatting.FormatByteSizeString(upload.Length), "Waiting" });
                list.Items.Add(row);
                // Each lambda captures its own row, so a status change updates only that item's
                // Status column, on the UI thread.
                upload.UploadStatusChanged += (sender, status) => BeginInvoke(new MethodInvoker(() => row.SubItems[2].Text = status.ToString()));
                upload.ProgressChanged += Upload_ProgressChanged;
            }
        }

        /// <summary>
        /// Uploads the queue into a new folder of the user's space; OnFinished shares and sends.
        /// A send while uploading or sharing leaves the running upload to send the mail.
        /// </summary>
        public void Start()
        {
            if (InProcess)
                return;
            // Profile is only set after a successful sign-in, so this needs a signed-in session.
            var home = owner.API.Profile.home;
            // One new folder per send, named from the local time to the second; the returned
            // folder carries the session the uploads use.
            uploader.DestinationFolder = FileOperations.CreateFolder(home, "Outlook " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
            total = uploader.ByteToSendLenght;
            btnPause.Enabled = btnCancel.Enabled = true;
            lbStatus.Text = "Uploading " + Formatting.FormatByteSizeString(total);
            uploader.Start();
        }

        private void Upload_ProgressChanged(object sender, TransferEventArgs e)
        {
            long sent;
            lock (positions)
            {
                // Only the latest count per item is kept, so repeated events replace rather than
                // add, and each count is clamped to the item's size. Example: items of 100 and 300
                // bytes reporting 50 and 300 give sent = 350.
                positions[(IQuatrixUpload)sender] = Math.Min(e.BytesSent, e.TotalBytesToSend);
                sent = positions.Values.Sum();
            }
            BeginInvoke(new MethodInvoker(() =>
            {
                // Integer percent capped at 100; with nothing to send it shows 100 instead of
                // dividing by zero. Example: 350 of 400 gives 35000 / 400 = 87.
                progress.Value = total == 0 ? 100 : (int)Math.Min(100, sent * 100 / total);
                lbStatus.Text = string.Format("{0} of {1} uploaded, {2}/s", Formatting.FormatByteSizeString(sent), Formatting.FormatByteSizeString(total), Formatting.FormatByteSizeString(e.UploadSpeed));
            }));
        }

        private void btnPause_Click(object sender, EventArgs e)
        {
            if (uploader.State == UploadStatus.Suspended)
            {
                uploader.Resume();
                btnPause.Text = "Pause";
            }
            else
            {
                uploader.Suspend();
                btnPause.Text = "Resume";
            }
        }

        private void Cancel()
        {
            // Set before Stop so the Finished raised by stopping is treated as a cancel.
            canceled = true;
            btnPause.Enabled = btnCancel.Enabled = false;
            lbStatus.Text = "Canceling";
            uploader.Stop();
        }

        /// <summary>
        /// All items ended: reports the failed ones, then shares what was uploaded and sends the
        /// mail, which leaves the collection first so that Outlook sends it.
        /// </summary>
        private void OnFinished()
        {
            btnPause.Enabled = btnCancel.Enabled = false;
            if (canceled)
            {
                Close();
                return;
            }
            var errors = uploader.ErrorLog.ToList();
            if (errors.Count > 0)
            {
                var text = Messages.Error.uploader_with_errors_header_mbox + Environment.NewLine
                    + string.Join(Environment.NewLine, errors.Select(error => string.Format(Messages.Error.upload_file_error_mbox_format, error.Item1.FullName, error.Item2.Message)))
                    + Environment.NewLine + Messages.Error.uploader_with_errors_footer_mbox;
                // Answering No, or Yes when nothing was uploaded, ends here. The mail stays unsent
                // and the window stays open, showing the error header.
                if (MessageBox.Show(text, ThisAddIn.ASM_NAME, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes || !uploader.Result.Any())
                {
                    lbStatus.Text = Messages.Error.uploader_with_errors_header_mbox;
                    return;
                }
            }
            sharing = true;
            try
            {
                lbStatus.Text = "Sharing";
                var link = FileOperations.Share(uploader.Result, Contacts);
                mail.Body = "Files shared with you: " + link + Environment.NewLine + Environment.NewLine + mail.Body;
                owner.Remove(mail);
                // Cleared before Send so InProcess is already false while the mail goes out.
                sharing = false;
                mail.Send();
                if (!IsDisposed)
                    Close();
            }
            catch (Exception e)
            {
                // Any failure in sharing, editing or sending is logged and reported through the
                // owner; the window stays open.
                sharing = false;
                Debug.Logger.Error("qx-outlook", e);
                owner.ShareFailed(e.Message);
            }
        }

        /// <summary>
        /// Closing during an upload cancels it; the window closes when the items have stopped.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (uploader.InProcess)
            {
                // The close is refused while items run. Cancel stops them, and OnFinished closes
                // the window when Finished arrives.
                e.Cancel = true;
                if (!canceled)
                    Cancel();
            }
            base.OnFormClosing(e);
        }
    }
}
