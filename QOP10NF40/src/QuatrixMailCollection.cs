/*
 * Keeps one upload window per Outlook mail item, along with the session those windows use. Add
 * reuses a mail's window or makes one and hooks its FormClosed to drop the entry, so a closed
 * window is made afresh on the next Add. Share failures are shown through ShowErrorBox, which is
 * virtual.
 */
namespace QOP10NF40
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using Welrovan.Quatrix;
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// The open upload windows, one per mail; a window leaves when it closes.
    /// </summary>
    abstract class QuatrixMailCollection
    {
        /// <summary>
        /// Keyed by the MailItem object, so lookups depend on how that object compares for
        /// equality.
        /// </summary>
        private readonly Dictionary<Outlook.MailItem, Forms.Uploader> uploaders = new Dictionary<Outlook.MailItem, Forms.Uploader>();

        public abstract QApi API { get; protected internal set; }

        public int Count => uploaders.Count;

        public Forms.Uploader this[Outlook.MailItem mail]
        {
            get
            {
                Forms.Uploader uploader = null;
                // A null mail yields null instead of reaching the dictionary, which would throw on
                // a null key.
                if (mail != null)
                    uploaders.TryGetValue(mail, out uploader);
                return uploader;
            }
        }

        /// <summary>
        /// Returns the mail's upload window, made on first use.
        /// </summary>
        public Forms.Uploader Add(Outlook.MailItem mail)
        {
            var uploader = this[mail];
            if (uploader == null)
            {
                uploader = new Forms.Uploader(mail, this);
                uploaders.Add(mail, uploader);
                // Closing the window drops its entry. Removing a key already removed, as after
                // OnFinished, does nothing.
                uploader.FormClosed += (sender, e) => Remove(mail);
            }
            return uploader;
        }

        public void Remove(Outlook.MailItem mail)
        {
            uploaders.Remove(mail);
        }

        public void ShareFailed(String message)
        {
            ShowErrorBox(String.Format(Messages.Error.qop_share_failed_message_in_outbox, message));
        }

        internal protected virtual void ShowErrorBox(String message)
        {
            MessageBox.Show(message, ThisAddIn.ASM_NAME, MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }
    }
}
