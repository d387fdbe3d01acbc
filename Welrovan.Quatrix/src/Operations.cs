using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Welrovan.Quatrix.Entity;

namespace Welrovan.Quatrix.Operations
{
    public static class ContactActions
    {
        public static IEnumerable<Contact> GetContacts(QApi api)
        {
            return api.Call("GET", "/api/contacts", null).ToObject<List<Contact>>();
        }

        /// <summary>
        /// A malformed e-mail throws FormatException; one the account already has,
        /// QuatrixContactExistsException.
        /// </summary>
        public static Contact CreateContact(Profile profile, string email, string name)
        {
            new MailAddress(email);
            return profile.Api.Call("POST", "/api/contacts", new { email, name }).ToObject<Contact>();
        }
    }

    public static class ProfileActions
    {
        /// <summary>
        /// Starts forced two-factor enrolment; returns the QR code to scan as a base64 PNG.
        /// </summary>
        public static string Generate2FA(QApi api)
        {
            return (string)api.Call("POST", "/api/2fa", null)["qr"];
        }
    }

    public static class FileOperations
    {
        public static Metadata CreateFolder(Metadata parent, string name)
        {
            var folder = parent.Api.Call("POST", "/api/folder", new { parent = parent.id, name }).ToObject<Metadata>();
            folder.Api = parent.Api;
            return folder;
        }

        public static void Delete(Metadata metadata)
        {
            metadata.Api.Call("DELETE", "/api/file/" + metadata.id, null);
        }

        /// <summary>
        /// Shares the items with the contacts; returns the link that downloads them.
        /// </summary>
        public static string Share(IEnumerable<Metadata> items, IEnumerable<Contact> contacts)
        {
            var files = items.ToList();
            var answer = files[0].Api.Call("POST", "/api/share", new { ids = files.Select(f => f.id), contacts = contacts.Select(c => c.id) });
            return (string)answer["url"];
        }
    }
}
