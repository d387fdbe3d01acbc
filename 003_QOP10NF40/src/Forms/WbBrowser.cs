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
            browser.Navigating += Browser_Navigating;
            browser.Navigate(idpUrl + (idpUrl.Contains("?") ? "&" : "?") + "return=" + Uri.EscapeDataString(returnUrl));
        }

        private void Browser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (!e.Url.AbsoluteUri.StartsWith(returnUrl, StringComparison.OrdinalIgnoreCase))
                return;
            e.Cancel = true;
            foreach (var pair in e.Url.Query.TrimStart('?').Split('&'))
                if (pair.StartsWith("token="))
                    Token = Uri.UnescapeDataString(pair.Substring(6));
            DialogResult = string.IsNullOrEmpty(Token) ? DialogResult.Cancel : DialogResult.OK;
        }
    }
}
