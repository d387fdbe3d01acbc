using System.Collections.Generic;
using Newtonsoft.Json;

namespace Welrovan.Quatrix.Entity
{
    /// <summary>
    /// An identity provider the account offers for single sign-on.
    /// </summary>
    public class Idps
    {
        public string name;
        public string url;
    }

    public class AccountInfo
    {
        [JsonProperty("idps")]
        public List<Idps> Idps = new List<Idps>();
    }

    /// <summary>
    /// The signed-in user's profile; home is the root folder of the user's space.
    /// </summary>
    public class Profile
    {
        public string email;
        public int operations;
        public bool force_plugin_update;
        public Metadata home;

        [JsonIgnore]
        internal QApi Api { get; set; }
    }
}

namespace Welrovan.Quatrix
{
    /// <summary>
    /// A file or folder as the service returns it.
    /// </summary>
    public class Metadata
    {
        public string id;
        public string name;
        public long size;

        [JsonIgnore]
        internal QApi Api { get; set; }
    }

    public class Contact
    {
        public string id;
        public string email;
        public string name;
    }
}
