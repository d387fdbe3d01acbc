/*
 * Shows the add-in's About dialog and drives a check, download and install of add-in updates
 * through the shared QuatrixUpdate helper. A static State is shared by every dialog and by the
 * background CheckAndUpdate path. Its ordering marks Checking through Installing as busy, so a new
 * check is never started while another is running. CheckAndUpdateAsync fetches on a pool thread
 * and prompts the user. If the user accepts, it opens a dialog whose OnHandleCreated sees
 * UpdateAvailable and runs Update(true), which downloads, installs and then closes the dialog.
 * Long actions run through VisualizationAction, which animates the button text while the work runs
 * off the UI thread.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Welrovan.Environment.Update;
using Welrovan.Quatrix.Forms;
using Label=Welrovan.Quatrix.Forms.Label;
using Message = QOP10NF40.Messages.Info;

namespace QOP10NF40.Forms
{
    public class About : Welrovan.Quatrix.Forms.Form
	{
		/// <summary>
		/// Static, so it survives between dialogs and is read by CheckAndUpdate; ordering
		/// comparisons on UpdateStates depend on the enum's declared order.
		/// </summary>
		private static UpdateStates State = UpdateStates.Default;
		/// <summary>
		/// The layout is built once per process and is returned by ClientView for every instance.
		/// </summary>
		private static readonly Welrovan.Quatrix.Forms.Layout.Client.Form form = CreateView(QOP10NF40.Forms.Designs.about);
        /// <summary>
        /// Milliseconds; used both as the minimum time a progress message stays visible and as the
        /// pause before an auto-close.
        /// </summary>
        internal const int CLOSE_WAIT_TIME = 2000;
        /// <summary>
        /// Cancelled in OnClosed so that the progress animation and any pending UI steps stop once
        /// the dialog is gone.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();   
        private CancellationToken CancellationToken => cancellationTokenSource.Token;
        private QuatrixUpdate Updater { get; set; }          

        #region CTOR

        private About()
        {
            var product = Globals.ThisAddIn.Manager.AddInsInfo;

            lbCompanyName.Text = product.AssemblyCompany;
            lbCopyright.Text = product.AssemblyCopyright;
            lbDescriptionFull.Text = product.AssemblyDescription;
            lbProductName.Text = product.AssemblyProduct;
            lbVersion.Text = $"Version: {product.Version.ToString(3)}";
        }

        public static About Create()
        {
            var dlg = new About();

            // Without an API the dialog gets no Updater, and OnHandleCreated then skips all update
            // work.
            if (Globals.ThisAddIn.Manager.API==null) return dlg;
            
            dlg.Updater = new QuatrixUpdate(Globals.ThisAddIn.Manager.API, Globals.ThisAddIn.Manager.AddInsInfo, QuatrixAddInManager.UPDATE_URI);
            return dlg;
        }

        public static void CheckAndUpdate()
        {
            // Skips the call when an install already finished or a check, download or install is
            // in flight.
            if (State == UpdateStates.Updated || (State >= UpdateStates.Checking && State <= UpdateStates.Installing))
                return;

            var update = new QuatrixUpdate(Globals.ThisAddIn.Manager.API, Globals.ThisAddIn.Manager.AddInsInfo, QuatrixAddInManager.UPDATE_URI);
            // Not awaited: the check and any prompt continue in the background while the caller
            // returns at once.
            CheckAndUpdateAsync(update);
        }

	    #endregion
        #region Override

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            if (Updater == null)
                return;

            // UpdateAvailable here means a prompt was accepted, so installation starts at once and
            // the dialog closes afterwards. Updated asks for a restart; any other state triggers a
            // fresh check.
            switch (State)
            {
                case UpdateStates.UpdateAvailable:
                    Update(true);
                    break;
                case UpdateStates.Updated:
                    btnUpdate.ForeColor = Color.Orange;
                    ChangeText(btnUpdate, Message.label_update_restart);
                    break;
                default:
                    CheckUpdateAsync();
                    break;
            }

        }
        protected override void OnClosed(EventArgs e)
        {
            // Stops the VisualizationAction loop and makes the ThrowIfCancellationRequested checks
            // after each await abort instead of touching the closed form.
            cancellationTokenSource.Cancel();
            base.OnClosed(e);
        }


        #endregion

        #region Methods

        private static bool CheckUpdate(QuatrixUpdate update)
        {
            try
            {
                return update.Fetch();
            }
            catch (Exception ex)
            {
                Debug.Logger.Error("qx-outlook", ex);
                return false;
            }
        }
        private static async Task CheckAndUpdateAsync(QuatrixUpdate update)
        {
            // Setting Checking before the fetch puts State in the busy range, so concurrent
            // CheckAndUpdate calls return early.
            State = UpdateStates.Checking;
            var available = await Task.Run(() => CheckUpdate(update));
            // Copies the helper's own state, so a failed fetch leaves whatever state the helper
            // reports.
            State = update.State;

            if (available)
            {
                // If an About dialog is already open and the update is optional, no prompt is
                // shown and that dialog handles it; the next dialog checks again rather than
                // download unasked.
                if (Application.OpenForms.Cast<System.Windows.Forms.Form>().Any(openForm => openForm is About) &&  
                   !Globals.ThisAddIn.Manager.API.Profile.force_plugin_update)
                {
                    State = UpdateStates.Default;
                    return;
                }

                State = UpdateStates.UpdateAvailable;

                var text = Globals.ThisAddIn.Manager.API.Profile.force_plugin_update
                    ? Message.quatrix_mandatory_update_available
                    : Message.quatrix_update_available;
                // A mandatory update offers OK/Cancel with a warning icon; an optional one offers
                // Yes/No with a question icon. Either way the first button accepts.
                var button = Globals.ThisAddIn.Manager.API.Profile.force_plugin_update ? MessageBoxButtons.OKCancel : MessageBoxButtons.YesNo;
                var result = Globals.ThisAddIn.Manager.API.Profile.force_plugin_update ? DialogResult.OK : DialogResult.Yes;
                var icon = Globals.ThisAddIn.Manager.API.Profile.force_plugin_update ? MessageBoxIcon.Warning : MessageBoxIcon.Question;
                // task-modal
                var options = (MessageBoxOptions)0x2000;

                if (MessageBox.Show(text, "Quatrix", button, icon, MessageBoxDefaultButton.Button1, options) == result)
                {
                    var form = new About {Updater = update};
                    form.ShowDialog();
                }
                else
                {
                    State = UpdateStates.Default;
                    // Declining a mandatory update immediately fetches and prompts again, so the
                    // prompt repeats until it is accepted.
                    if (Globals.ThisAddIn.Manager.API.Profile.force_plugin_update)
                        CheckAndUpdate();
                }
            }
        }

        private void BtnUpdate_OnClick(object sender, EventArgs e)
        {
            // Unsubscribing first means a second click cannot start a parallel download.
            btnUpdate.Click -= BtnUpdate_OnClick;
            btnUpdate.Cursor = Cursors.Default;
            // False keeps the dialog open after a manual install.
            Update(false);
        }
        private async Task<bool> CheckUpdateAsync()
        {
            var result = await VisualizationAction(()=>CheckUpdate(), Message.checking_update);
            CancellationToken.ThrowIfCancellationRequested();

            // The outcome is read from Updater.State rather than from the returned bool. Any state
            // other than UpToDate or UpdateAvailable is shown as a check error.
            if (Updater.State == UpdateStates.UpToDate)
            {
                btnUpdate.ForeColor = Color.Green;
                ChangeText(btnUpdate, Message.label_update_updated);
                return false;
            }

            if (Updater.State == UpdateStates.UpdateAvailable)
            {
                // Only in this case does the label behave as a clickable link.
                btnUpdate.Click += BtnUpdate_OnClick;
                ChangeText(btnUpdate, Message.label_update_available);
                btnUpdate.Font = new Font(btnUpdate.Font, FontStyle.Underline);
                btnUpdate.Cursor = Cursors.Hand;
                return true;
            }

            btnUpdate.ForeColor = Color.Orange;
            ChangeText(btnUpdate, Messages.Error.update_check_error);
            return false;
        }
        private async Task<bool> Update(bool closeRequired)
        {   
            try
            {
                var result = await VisualizationAction(Downloading, Message.downloading);

                if (!result)
                {
                    btnUpdate.ForeColor = Color.Orange;
                    ChangeText(btnUpdate, Messages.Error.update_error);
                    return false;
                }

                CancellationToken.ThrowIfCancellationRequested();
                // Installing runs only after a successful download and only if the dialog has not
                // been closed meanwhile.
                result = await VisualizationAction(Installing, Message.installing);

                if (result)
                {
                    btnUpdate.ForeColor = Color.Green;
                    ChangeText(btnUpdate, Message.label_update_updated);
                    MessageBox.Show(Message.quatrix_successfully_updated, Message.label_group_quatrix);
                    // This is the only place that copies the helper's state back after an install;
                    // the finally block relies on it to tell success from failure.
                    State = Updater.State;
                }
                else
                {
                    btnUpdate.ForeColor = Color.Orange;
                    ChangeText(btnUpdate, Messages.Error.update_error);

                    // When a mandatory install fails, the dialog closes. The finally block then
                    // sets Error and starts a new check and prompt.
                    if (Globals.ThisAddIn.Manager.API.Profile.force_plugin_update)
                        Invoke(new MethodInvoker(Close));
                }

                if (!result || !closeRequired)
                    return result;

                // On success with closeRequired, the dialog shows the result for 2000 ms and then
                // closes.
                await Task.Delay(CLOSE_WAIT_TIME);
                Invoke(new MethodInvoker(Close));

                return result;
            }
            finally
            {
                // The helper is released after one attempt, so each dialog performs at most one
                // update.
                Updater?.Dispose();
                Updater = null;
                // Any unfinished update is marked Error, which lies outside the busy range, so a
                // later check runs; a mandatory one is then checked and prompted again. This also
                // covers cancellation.
                if (State!=UpdateStates.Updated)
                {
                    State = UpdateStates.Error;
                    if (Globals.ThisAddIn.Manager.API.Profile.force_plugin_update)
                        CheckAndUpdate();
                }
            }
        }

        private async Task<bool> VisualizationAction(Func<bool> action, string message)
        {
            var stop = false;

            // The animation runs on a pool thread and marshals each text change through
            // ChangeText.
            var task = Task.Run(()=>
            {
                ChangeText(btnUpdate, message);
                btnUpdate.Invoke((MethodInvoker)(() => btnUpdate.Font = new Font(btnUpdate.Font, FontStyle.Regular)));

                // n counts ticks: ticks 1 to 3 append " .", giving "msg . . .", and tick 4 resets
                // to the bare message.
                var n = 1;
                while (!stop)
                {
                    if (cancellationTokenSource.IsCancellationRequested)
                        return;

                    Thread.Sleep(300);
                    if (n % 4 == 0)
                    {
                        ChangeText(btnUpdate, message);
                        n = 1;
                    }
                    else
                    {
                        ChangeText(btnUpdate, btnUpdate.Text + " .");
                        n++;
                    }
                }
            });
            
            var result = await Task.Run(action);
            // Holds the final message for 2000 ms even when the action finishes at once, so every
            // step is visible.
            await Task.Delay(CLOSE_WAIT_TIME);
            stop = true;
            // Awaiting the animation ensures it has stopped writing the label before the caller
            // changes its text.
            await task;
            return result;
        }
        private void ChangeText(Control c, string text)
        {
            // Called from both the UI thread and pool threads; the text is always set on the
            // control's own thread.
            if (c.InvokeRequired)
                c.Invoke((MethodInvoker)(() => c.Text = text));
            else
                c.Text = text;
        }

        /// <summary>
        /// Same as the static overload but uses this dialog's Updater; any exception is logged and
        /// reported as no update.
        /// </summary>
        private bool CheckUpdate()
        {
            try
            {
                return Updater.Fetch();
            }
            catch (Exception ex)
            {
                Debug.Logger.Error("qx-outlook", ex);
                return false;
            }
        }
        private bool Downloading()
        {
            try
            {
                // Setting State before the call keeps the shared state in the busy range for the
                // whole download.
                State = UpdateStates.Downloading;
                Updater.Download();
                return true;
            }
            catch (Exception ex)
            {
                Debug.Logger.Error("qx-outlook", ex);
                return false;
            }
        }
        private bool Installing()
        {
            try
            {
                // Likewise marks the install as busy; a thrown exception becomes false, which
                // Update shows as an error.
                State = UpdateStates.Installing;
                Updater.Install();
                return true;
            }
            catch (Exception ex)
            {
                Debug.Logger.Error("qx-outlook", ex);
                return false;
            }
        }

        #endregion

        protected override Welrovan.Quatrix.Forms.Layout.Client.Form ClientView => form;

	    protected override void InitializeComponents()
		{
			base.InitializeComponents();

			// Controls come from the static layout by name, so these strings must match the names
			// in the about design.
			var picLogo = GetControl<ImageBox>("picLogo");
			picLogo.BackgroundImage = QOP10NF40.Properties.Resources.logo;

			lbProductName = GetControl<Label>("lbProductName");
			lbVersion = GetControl<Label>("lbVersion");
			lbCopyright = GetControl<Label>("lbCopyright");
			lbCompanyName = GetControl<Label>("lbCompanyName");
			lbDescription = GetControl<Label>("lbDescription");
			lbDescriptionFull = GetControl<Label>("lbDescriptionFull");
			// The update "button" is a Label whose click handler is attached only when an update
			// is available.
			btnUpdate = GetControl<Label>("btnUpdate");
		}

        protected override void Dispose(bool disposing)
        {
            // components is disposed only if it was created.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "About";
        }

        #endregion

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// These are assigned in InitializeComponents and then filled in by the constructor.
        /// </summary>
        private Label lbProductName;
        private Label lbVersion;
        private Label lbCopyright;
        private Label lbCompanyName;
        private Label lbDescription;
        private Label lbDescriptionFull;
        private Label btnUpdate;
    }
}
