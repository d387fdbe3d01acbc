using System;
using System.Windows.Forms;

namespace QOP10NF40.Forms
{
    /// <summary>
    /// Single sign-on window: opens the identity provider with the address to return to, and
    /// closes with OK and Token once the provider sends the browser back there with a token.
    /// </summary>
    internal class WbBrowser : System.Windows.Forms.Form
    {
        private const string RETURN_PATH = "/sso/return";
        private readonly string returnUrl;
        private readonly WebBrowser browser = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };

        public string Token { get; private set; }

        public WbBrowser(string host, string idpUrl)
        {
            returnUrl = host.TrimEnd('/') + RETURN_PATH;
            Text = ThisAddIn.ASM_NAME;
            Width = 800;
            Height = 600;
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(browser);
            browser.Navigating += (sender, e) => e.Cancel = TakeToken(e.Url);
            browser.Navigated += (sender, e) => TakeToken(e.Url);
            browser.Navigate(idpUrl + (idpUrl.Contains("?") ? "&" : "?") + "return=" + Uri.EscapeDataString(returnUrl));
        }

        /// <summary>
        /// True when the browser reached the return address: the window then closes, with OK
        /// if the address held a token.
        /// </summary>
        private bool TakeToken(Uri url)
        {
            if (!url.AbsoluteUri.StartsWith(returnUrl, StringComparison.OrdinalIgnoreCase))
                return false;
            foreach (var pair in url.Query.TrimStart('?').Split('&'))
                if (pair.StartsWith("token="))
                    Token = Uri.UnescapeDataString(pair.Substring(6));
            DialogResult = string.IsNullOrEmpty(Token) ? DialogResult.Cancel : DialogResult.OK;
            return true;
        }
    }
}
