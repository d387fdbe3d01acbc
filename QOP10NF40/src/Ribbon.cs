/*
 * A tool strip standing in for the add-in's ribbon group. Each button forwards to the
 * QuatrixMailManager reached through Globals.ThisAddIn. UpdateSessionState must be called after
 * the session changes: it enables exactly one of Sign in and Sign out and shows the signed-in
 * address.
 */
namespace QOP10NF40
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// The add-in's ribbon group as a tool strip: attach files, attach a folder, sign in, sign
    /// out, remove local data, about, and the session state.
    /// </summary>
    public class Ribbon : ToolStrip
    {
        /// <summary>
        /// Kept as fields because UpdateSessionState toggles them; the other buttons are not
        /// referenced after creation.
        /// </summary>
        private readonly ToolStripButton btnSignIn;
        private readonly ToolStripButton btnSignOut;
        private readonly ToolStripLabel lbState = new ToolStripLabel();

        private static QuatrixMailManager Manager => Globals.ThisAddIn.Manager;

        public Ribbon()
        {
            Items.Add(new ToolStripLabel(Messages.Info.label_group_quatrix + ":"));
            AddButton("Attach files", btnAttachFiles_Click);
            AddButton("Attach a folder", btnAttachFolder_Click);
            btnSignIn = AddButton("Sign in", (sender, e) => Manager.Authorize(false));
            btnSignOut = AddButton("Sign out", (sender, e) => Manager.Logout());
            AddButton("Remove local data", (sender, e) => Manager.RemoveCredentials());
            AddButton("About", btnAbout_Click);
            Items.Add(lbState);
        }

        /// <summary>
        /// Items appear in call order, so the strip follows the constructor's order. Returns the
        /// button for callers that keep it.
        /// </summary>
        private ToolStripButton AddButton(string text, EventHandler click)
        {
            var button = new ToolStripButton(text);
            button.Click += click;
            Items.Add(button);
            return button;
        }

        public void UpdateSessionState()
        {
            bool loggedIn = Manager.IsLoggedIn;
            btnSignIn.Enabled = !loggedIn;
            btnSignOut.Enabled = loggedIn;
            // Reads Manager.API.Email only when signed in.
            lbState.Text = loggedIn ? "Signed in as " + Manager.API.Email : "Signed out";
        }

        private void btnAttachFiles_Click(object sender, EventArgs e)
        {
            // The dialog is disposed after use. Cancel attaches nothing, and several files go to
            // CreateAttach in one call.
            using (var dialog = new OpenFileDialog { Multiselect = true, Title = "Attach files" })
                if (dialog.ShowDialog() == DialogResult.OK)
                    Manager.CreateAttach(dialog.FileNames);
        }

        private void btnAttachFolder_Click(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog { Description = "Attach a folder" })
                if (dialog.ShowDialog() == DialogResult.OK)
                    Manager.CreateAttach(new[] { dialog.SelectedPath });
        }

        private void btnAbout_Click(object sender, EventArgs e)
        {
            using (var about = Forms.About.Create())
                about.ShowDialog();
        }
    }
}
