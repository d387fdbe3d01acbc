/*
 * Routes Outlook compose and send events to the upload windows kept in the inherited collection,
 * which are looked up by mail item. CreateAttach signs the user in and queues files on the
 * uploader for the active mail. When such a mail is sent, Application_ItemSend turns each
 * recipient into a Quatrix contact, hands the list to the uploader, starts it and cancels
 * Outlook's own send. Closing a compose window or an inline reply closes its uploader unless an
 * upload is running.
 */
namespace QOP10NF40
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using Welrovan.Quatrix;
    using Welrovan.Quatrix.Diagnostics;
    using Welrovan.Quatrix.Operations;

    using Outlook = Microsoft.Office.Interop.Outlook;

    class QuatrixMailManager : QuatrixAddInManager
    {
        /// <summary>
        /// Matched case-insensitively against AddressEntry.Type; entries of any other type already
        /// carry an SMTP address.
        /// </summary>
        private const string EXCHANGE_USER = "EX";
        private const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        /// <summary>
        /// Kept as fields because the constructor subscribes to their events and
        /// Explorer_InlineResponseClose rereads the explorer's inline reply.
        /// </summary>
        protected readonly Outlook.Explorer explorer = null;
        protected readonly Outlook.Inspectors inspectors = null;

        /// <summary>
        /// Runs after the base constructor, so logging and the saved session are already set up.
        /// Only the explorer that is active at this moment is hooked for inline replies.
        /// </summary>
        public QuatrixMailManager()
        {
            explorer = Application.ActiveExplorer();
            inspectors = Application.Inspectors;
            Application.ItemSend += Application_ItemSend;
            inspectors.NewInspector += Inspectors_NewInspector;
            explorer.InlineResponse += Explorer_InlineResponse;
            explorer.InlineResponseClose += Explorer_InlineResponseClose;
        }

        /// <summary>
        /// A failure to start is logged and reported through ShareFailed instead of being thrown.
        /// The result is true either way, and Application_ItemSend stores it in Cancel, so
        /// Outlook's own send is cancelled even when the upload could not start.
        /// </summary>
        public bool UploadSend(Forms.Uploader uploader)
        {
            Logger l = Logger.GetInstance();
            try
            {
                uploader.Start();
            }
            catch(Exception e)
            {
                l.Error("qx-outlook", e);
                ShareFailed(e.Message);
            }
            return true;
        }

        /// <summary>
        /// Shows a wait cursor for the whole call; the finally block restores it on every exit,
        /// including the early return for null or empty input.
        /// </summary>
        public void CreateAttach(String[] urls)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                if (urls == null || 0 == urls.Length)
                {
                    return;
                }
                // Keeps asking until sign-in succeeds; choosing Cancel on the warning gives up
                // without attaching anything.
                while(!Authorize(true))
                {
                    if (DialogResult.OK != MessageBox.Show(Properties.Resources.attach_with_out_login_error, ThisAddIn.ASM_NAME, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning))
                    {
                        return;
                    }
                }

                // Add returns the uploader tied to the active mail. A newly shown window gets a
                // 300 ms pause on this thread before the files are added to it.
                Forms.Uploader uploader = Add(ActiveMail);
                if (!uploader.Visible)
                {
                    uploader.Show();
                    System.Threading.Thread.CurrentThread.Join(300);
                }
                uploader.Add(urls);
            }
            catch (QuatrixNotAllowedException naex)
            {
                Logout(true);
                Debug.Logger.Error("qx-outlook", naex);
                // Once logged out it calls itself again, so the user is asked to sign in anew. A
                // logout refused while an upload window is open ends here.
                if (!IsLoggedIn)
                    CreateAttach(urls);
            }
            catch (QuatrixAuthorizationException aex)
            {
                Logout(true);
                Debug.Logger.Error("qx-outlook", aex);
                if (!IsLoggedIn)
                    CreateAttach(urls);
            }
            catch (Exception e)
            {
                Logger l = Logger.GetInstance();
                l.Error("qx-outlook", e);
                ShowErrorBox(e.Message);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Ignores anything that is not a mail, and any mail with no uploader, so those send
        /// normally. If sign-in is refused, Cancel keeps the value Outlook passed in.
        /// </summary>
        private void Application_ItemSend(object Item, ref bool Cancel)
        {
            if (!(Item is Outlook.MailItem))
            {
                return;
            }
            
            Outlook.MailItem m = (Outlook.MailItem)Item;
            Logger l = Logger.GetInstance();
            Forms.Uploader uploader = this[m];
            if (uploader == null)
            {
                return;
            }
            if (!Authorize(true))
            {
                return;
            }

            Outlook.Recipients recipients = m.Recipients;
            List<Contact> contacts = new List<Contact>();
            l.Info("qx-outlook", "prepare recipients");
            String source = String.Empty;
            try
            {
                // Fetched once and then searched for each recipient, matching emails
                // case-insensitively.
                IEnumerable<Contact> existing = ContactActions.GetContacts(API);
                foreach (Outlook.Recipient recipient in recipients)
                {
                    // source holds the address being processed, so the error messages built in the
                    // catch blocks below name the recipient that failed.
                    source = GetRecipientSMTPAddress(recipient.AddressEntry);
                    if (String.IsNullOrEmpty(source))
                    {
                        throw new ArgumentException(Messages.Error.failed_get_smtp_address);
                    }
                    source = source.ToLower();
                    Contact contact = existing.FirstOrDefault(qc => String.Compare(qc.email, source, true) == 0);
                    if (contact == null)
                    {
                        if (source != recipient.Name.ToLower() && recipient.Name.Contains('@'))
                        {
                            throw new Exception(Messages.Error.invalid_contact_name);
                        }
                        contact = ContactActions.CreateContact(API.Profile, source, recipient.Name);
                    }
                    contacts.Add(contact);
                }
                uploader.Contacts = contacts;
                Cancel = UploadSend(uploader);
                return;
            }
            catch (QuatrixAuthorizationException aex)
            {
                Forms.Authorization.Logout();
                Debug.Logger.Error("qx-outlook", aex);
                Application_ItemSend(Item, ref Cancel);
                return;
            }
            catch (QuatrixNotAllowedException naex)
            {
                Forms.Authorization.Logout();
                Debug.Logger.Error("qx-outlook", naex);
                Application_ItemSend(Item, ref Cancel);
                return;
            }
            catch (QuatrixContactExistsException ceex)
            {
                // The profile's operations value is read as 32 bits. The server's message is shown
                // only when bits 8 and 11 are both set, as in 2304. Otherwise a fixed refusal
                // naming the address is shown.
                BitArray operations = new BitArray(new int[] { API.Profile.operations });
                if ((operations.Length <= 11 || operations[11]) && (operations.Length <= 8 || operations[8]))
                {
                    source = ceex.Message;
                }
                else
                {
                    source = String.Format("You are not allowed to share with user which are not contains on your account. Invalid email: {0}", source);
                }
            }
            catch (QuatrixParameterException)
            {
                source = String.Format(Messages.Error.invalid_email_address, source);
            }
            catch (FormatException)
            {
                source = String.Format(Messages.Error.invalid_email_address, source);
            }
            catch (Exception ex)
            {
                source = ex.Message;
            }
            // Every caught error that reaches this point cancels the send and shows the message
            // gathered in source.
            Cancel = true;
            ShowErrorBox(source);
        }

        /// <summary>
        /// Non-Exchange entries return their address as is. Exchange users, local or remote, give
        /// their primary SMTP address when GetExchangeUser returns one. Every other Exchange entry
        /// falls back to reading the MAPI property named by PR_SMTP_ADDRESS, which may yield null;
        /// the caller treats a null or empty result as an error.
        /// </summary>
        private string GetRecipientSMTPAddress(Outlook.AddressEntry entry)
        {
            if(0 != String.Compare(entry.Type, EXCHANGE_USER, true))
            {
                return entry.Address;
            }

            if (Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry.Equals(entry.AddressEntryUserType)
                || Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry.Equals(entry.AddressEntryUserType))
            {
                Outlook.ExchangeUser exchangeUser = entry.GetExchangeUser();
                if (exchangeUser != null)
                {
                    return exchangeUser.PrimarySmtpAddress;
                }
            }
            return entry.PropertyAccessor.GetProperty(PR_SMTP_ADDRESS) as string;
        }

        /// <summary>
        /// Each new inspector is wrapped so that its closing can be observed; the wrapper itself is
        /// not stored here.
        /// </summary>
        private void Inspectors_NewInspector(Outlook.Inspector Inspector)
        {
            InspectorWrapper wrapper = new InspectorWrapper(Inspector);
            wrapper.Closed += new InspectorWrapperClosedEventHandler(InspectorWrapper_Closed);
        }

        /// <summary>
        /// Items that are not mail give null, and CloseUpload skips a null uploader.
        /// </summary>
        private void InspectorWrapper_Closed(InspectorWrapper sender)
        {
            Outlook.MailItem mi = sender.Inspector.CurrentItem as Outlook.MailItem;
            Forms.Uploader uploader = this[mi];
            CloseUpload(uploader);
        }

        private void Explorer_InlineResponse(object Item)
        {
            Outlook.MailItem mi = Item as Outlook.MailItem;
            mi.Save();
        }

        /// <summary>
        /// Reading Subject serves as a probe. If it throws, the inline reply's item is treated as
        /// no longer usable and its uploader is closed; if it reads, the uploader stays.
        /// </summary>
        private void Explorer_InlineResponseClose()
        {
            Outlook.MailItem mi = explorer.ActiveInlineResponse as Outlook.MailItem;
            Forms.Uploader uploader = this[mi];
            if (uploader == null)
                return;
            bool removeIt = false;

            try
            {
                String subj = mi.Subject;
                removeIt = false;
            }
            catch
            {
                removeIt = true;
            }
            finally
            {
                if (removeIt && uploader != null)
                {
                    CloseUpload(uploader);
                }
            }
        }

        /// <summary>
        /// Closes only a visible uploader with no upload in progress, so a running transfer keeps
        /// its window.
        /// </summary>
        void CloseUpload(Forms.Uploader uploader)
        {
            if (uploader != null)
            {
                if (uploader.Visible && !uploader.InProcess)
                {
                    uploader.Close();
                }
            }
        }

        internal protected override void ShowErrorBox(String message)
        {
            MessageBox.Show(message, AddInsInfo.AssemblyTitle, MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }
    }
}
