// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): only the types and
// members the add-in calls, plus the few the stand-in host uses to play Outlook's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);
    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);
    public delegate void InspectorEvents_10_CloseEventHandler();
    public delegate void ExplorerEvents_10_InlineResponseEventHandler(object Item);
    public delegate void ExplorerEvents_10_InlineResponseCloseEventHandler();

    public enum OlAddressEntryUserType { olExchangeUserAddressEntry = 0, olExchangeRemoteUserAddressEntry = 5, olSmtpAddressEntry = 30 }

    public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }

    public class Application
    {
        readonly Explorer explorer = new Explorer();

        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

        /// <summary>
        /// Host side: a mail went out.
        /// </summary>
        public event Action<MailItem> Sent;

        public string Version { get { return "16.0.0.0"; } }
        public Inspectors Inspectors { get; } = new Inspectors();

        /// <summary>
        /// Host side: the window in focus, an Inspector or the Explorer.
        /// </summary>
        public object Focused { get; set; }

        public Explorer ActiveExplorer() { return explorer; }

        public object ActiveWindow() { return Focused ?? explorer; }

        public MailItem CreateMailItem() { return new MailItem(this); }

        /// <summary>
        /// Raises ItemSend; true when a handler cancelled the send.
        /// </summary>
        internal void Send(MailItem mail)
        {
            bool cancel = false;
            ItemSend?.Invoke(mail, ref cancel);
            if (!cancel)
                Sent?.Invoke(mail);
        }
    }

    public class Inspectors
    {
        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        public Inspector Add(MailItem item)
        {
            var inspector = new Inspector(item);
            NewInspector?.Invoke(inspector);
            return inspector;
        }
    }

    public interface InspectorEvents_10_Event
    {
        event InspectorEvents_10_CloseEventHandler Close;
    }

    public class Inspector : InspectorEvents_10_Event
    {
        InspectorEvents_10_CloseEventHandler close;

        internal Inspector(MailItem item) { CurrentItem = item; }

        public dynamic CurrentItem { get; private set; }

        event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close { add { close += value; } remove { close -= value; } }

        public void Close(OlInspectorClose SaveMode)
        {
            close?.Invoke();
            ((MailItem)CurrentItem).Discard();
        }
    }

    public class Explorer
    {
        public event ExplorerEvents_10_InlineResponseEventHandler InlineResponse;
        public event ExplorerEvents_10_InlineResponseCloseEventHandler InlineResponseClose;

        public object ActiveInlineResponse { get; private set; }

        /// <summary>
        /// Host side: opens an inline reply in the reading pane.
        /// </summary>
        public void OpenInlineResponse(MailItem item)
        {
            ActiveInlineResponse = item;
            InlineResponse?.Invoke(item);
        }

        /// <summary>
        /// Host side: the inline reply is gone; during the event ActiveInlineResponse still holds it.
        /// </summary>
        public void CloseInlineResponse()
        {
            ((MailItem)ActiveInlineResponse)?.Discard();
            InlineResponseClose?.Invoke();
            ActiveInlineResponse = null;
        }
    }

    public class MailItem
    {
        readonly Application application;
        string subject;
        bool gone;

        internal MailItem(Application application) { this.application = application; }

        /// <summary>
        /// Throws once the item was closed, as Outlook does for an item that no longer exists.
        /// </summary>
        public string Subject
        {
            get
            {
                if (gone)
                    throw new InvalidOperationException("The item has been moved or deleted.");
                return subject;
            }
            set { subject = value; }
        }

        public string Body { get; set; }
        public Recipients Recipients { get; } = new Recipients();
        public bool Saved { get; private set; }

        public void Save() { Saved = true; }

        public void Send() { application.Send(this); }

        internal void Discard() { gone = true; }
    }

    /// <summary>
    /// Add resolves "address", "Name &lt;address&gt;" and, for an Exchange entry,
    /// "EX:Name &lt;address&gt;".
    /// </summary>
    public class Recipients : IEnumerable
    {
        readonly List<Recipient> items = new List<Recipient>();

        public int Count { get { return items.Count; } }

        public Recipient Add(string name)
        {
            var match = Regex.Match(name.Trim(), @"^(EX:)?\s*(?:(.*?)\s*<([^>]*)>|(.*))$");
            string address = match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value;
            string display = match.Groups[3].Success ? match.Groups[2].Value : address;
            var entry = new AddressEntry { Type = "SMTP", Address = address, AddressEntryUserType = OlAddressEntryUserType.olSmtpAddressEntry };
            if (match.Groups[1].Success)
            {
                entry = new AddressEntry
                {
                    Type = "EX",
                    Address = "/o=Example/ou=Exchange Administrative Group/cn=Recipients/cn=" + address.Split('@')[0],
                    AddressEntryUserType = OlAddressEntryUserType.olExchangeUserAddressEntry,
                    exchangeUser = new ExchangeUser { PrimarySmtpAddress = address }
                };
                entry.PropertyAccessor.properties["http://schemas.microsoft.com/mapi/proptag/0x39FE001E"] = address;
            }
            var recipient = new Recipient { Name = display, AddressEntry = entry };
            items.Add(recipient);
            return recipient;
        }

        public void Remove(int Index) { items.RemoveAt(Index - 1); }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class Recipient
    {
        public string Name { get; internal set; }
        public AddressEntry AddressEntry { get; internal set; }
    }

    public class AddressEntry
    {
        internal ExchangeUser exchangeUser;

        public string Type { get; internal set; }
        public string Address { get; internal set; }
        public OlAddressEntryUserType AddressEntryUserType { get; internal set; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();

        public ExchangeUser GetExchangeUser() { return exchangeUser; }
    }

    public class ExchangeUser
    {
        public string PrimarySmtpAddress { get; internal set; }
    }

    public class PropertyAccessor
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object GetProperty(string SchemaName)
        {
            object value;
            properties.TryGetValue(SchemaName, out value);
            return value;
        }
    }
}
