namespace QOP10NF40
{
    using Welrovan.Quatrix.Enumeration;
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// The add-in as Outlook loads it: Outlook hands in its Application, asks for the ribbon, then
    /// starts the add-in and shuts it down on exit.
    /// </summary>
    public partial class ThisAddIn
    {
        public const string ASM_NAME = "Quatrix for Outlook";

        internal Ribbon ribbon;

        public Outlook.Application Application { get; private set; }

        internal QuatrixMailManager Manager { get; private set; }

        public ThisAddIn(Outlook.Application application)
        {
            Application = application;
            Globals.ThisAddIn = this;
        }

        public System.Windows.Forms.ToolStrip CreateRibbonExtensibilityObject()
        {
            return ribbon ?? (ribbon = new Ribbon());
        }

        /// <summary>
        /// Creates the manager, which loads the saved session; a remembered one signs in
        /// silently.
        /// </summary>
        public void Startup()
        {
            CreateRibbonExtensibilityObject();
            Manager = new QuatrixMailManager();
            if (Manager.API != null && Manager.API.Remember == RememberOptions.RememberMe)
                Manager.Authorize(true);
            ribbon.UpdateSessionState();
        }

        public void Shutdown()
        {
            if (Manager.API != null)
                Manager.API.KeepAlive = false;
            Debug.Logger.Info("qx-outlook", "appstop");
        }
    }

    internal sealed partial class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
