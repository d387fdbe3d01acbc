/*
 * Runs the sign-in dialog for the add-in's server connection. A first click checks the host and
 * creates the shared API session, a second sends email and password, and later clicks send a
 * verification code or PIN when the server asks for one. The form tracks its step through which
 * controls are visible and through the login button's caption, which btnLogin_Click reads to
 * choose between the host step and the credential step. Login passes each outcome to one of three
 * places: a success message with a delayed close, OnMultiFactorAuthentication (which rebuilds the
 * layout for the session status), or an error message chosen by exception type and code. A SAML
 * single sign-on path signs in through a browser dialog and a token. The session lives on the
 * add-in's global manager, so closing the form or calling Logout acts on that shared session.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Welrovan.Quatrix;
using Welrovan.Quatrix.Entity;
using Welrovan.Quatrix.Enumeration;
using Welrovan.Quatrix.Forms;
using Welrovan.Quatrix.Forms.Layout.Client;
using Welrovan.Quatrix.Operations;
using QOP10NF40.Properties;
using Settings = QOP10NF40.Properties.Settings;
using Button = Welrovan.Quatrix.Forms.Button;
using TextBox = Welrovan.Quatrix.Forms.TextBox;
using Label = Welrovan.Quatrix.Forms.Label;
using CheckBox = Welrovan.Quatrix.Forms.CheckBox;
using ImageBox = Welrovan.Quatrix.Forms.ImageBox;

namespace QOP10NF40.Forms
{
    internal class Authorization : Welrovan.Quatrix.Forms.Form
    {
        #region Definitions

        /// <summary>
        /// Compared with the HRESULT that Marshal.GetHRForException gives for a caught
        /// FormatException; only a match produces the bad-email message.
        /// </summary>
        protected const int EMAIL_FORMAT_HRESULT = -2146233033;
        /// <summary>
        /// Applied as the multi-factor box's MaxLength for both the authentication-code step and
        /// the forced setup step.
        /// </summary>
        protected const int MAX_LENGHT_AUTH_CODE = 6;
        /// <summary>
        /// Applied as the multi-factor box's MaxLength only while the server expects a PIN.
        /// </summary>
        protected const int MAX_LENGHT_USER_PIN = 5;

        /// <summary>
        /// Caption values that btnLogin_Click compares against the login button's text to decide
        /// which step a click belongs to, so the captions set elsewhere must match these strings
        /// exactly.
        /// </summary>
        private const string CONTINUE = "Continue";
        private const string LOGIN = "Login";

        #endregion

        /// <summary>
        /// Reads and writes the session on the add-in's global manager, so the form and the rest of
        /// the add-in share one session. The setter also fills the host box and, when they are
        /// non-blank, the email and password boxes from the new session. Assigning null stores null
        /// and leaves the boxes unchanged.
        /// </summary>
        public QApi API { get {return Globals.ThisAddIn.Manager.API; } set
            {
                Globals.ThisAddIn.Manager.API = value;
                if (value == null)
                    return;

                txtHost.Text = value.Host;
                if (!string.IsNullOrWhiteSpace(value.Email))
                    txtEmail.Text = value.Email;
                if (!string.IsNullOrWhiteSpace(value.Password))
                    txtPassword.Text = value.Password;
                
            } }

        #region Constructor



        public Authorization()
        {
            // Keeps the label's starting colour as the error colour, so ShowError sets the label
            // back to it after PrintSuccess has turned it green.
            error = lbInfo.ForeColor;
            success = Color.Green;

            // Makes Enter act like a click on the login button, so pressing Enter follows the same
            // caption-driven step logic.
            AcceptButton = btnLogIn; 
            btnLogIn.Click += btnLogin_Click;
            btnResetPassword.Click += btnResetPassword_Click;
            btnSSO.Click += BtnSSO_Click;

            Clear();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Moves focus to the first empty input once the form is visible; the boolean result is
            // not needed here.
            FocusInput();
        }

        #region SAMLSSO

        private void BtnSSO_Click(object sender, EventArgs e)
        {
            // Uses only the first identity provider the account reports; the button is made
            // visible only when that list is non-empty.
            var form = new WbBrowser(txtHost.Text, API.AccountInfo.Idps[0].url);
            form.ShowDialog();

            // Any result other than OK from the browser dialog leaves the form unchanged.
            if (form.DialogResult == DialogResult.OK)
            {
                try
                {
                    // Signs in with the token from the browser dialog in place of email and
                    // password.
                    API.LoginWithToken(form.Token);
                    API.KeepAlive = true;
                    PrintSuccess(Messages.Info.authorize_status_logged);

                    // close dialog after 2 second, on the dialog's own thread
                    var timer = new System.Windows.Forms.Timer { Interval = 2000 };
                    timer.Tick += (s, e) =>
                    {
                        timer.Dispose();
                        DialogResult = DialogResult.OK;
                    };
                    timer.Start();
                }
                catch (QuatrixBlacklistException ex)

                {
                    // OK opens the host address through Process.Start, and the form stays open;
                    // Cancel closes this dialog with a Cancel result.
                    if (MessageBox.Show(string.Format(Messages.Error.blacklist, ex.ip, txtHost.Text),
                            ThisAddIn.ASM_NAME, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) ==
                        DialogResult.OK)
                        Process.Start(txtHost.Text);
                    else
                    {
                        DialogResult = DialogResult.Cancel;
                    }

                    return;
                }
                catch (QuatrixException exception)
                {
                    // Unlike Login, this path does not log the session out on these codes; it only
                    // shows the message.
                    if (exception.Code == 70)
                        ShowError(Messages.Error.authorize_data_not_correct);
                    else if (exception.Code == 50 || exception.Code == 90)
                        ShowError(Messages.Error.api_login_not_allowed);
                    else
                        ShowError(exception.Message);
                }
                catch (Exception ex)
                {
                    ShowError(ex.Message);
                }
            }
        }

        #endregion

        private void btnLogin_Click(object sender, EventArgs e)
        {
            // The caption tells the steps apart: Continue is the host step, and any other text
            // means credentials or a code are being sent.
            var button = (Button)sender;
            if (button.Text == CONTINUE)
            {
                // District step for manual host choice, 
                // Now user must to click continue with validated host
                // We get the account info with session status expectingLogin and login_domain
                Cursor = Cursors.WaitCursor;
                try
                {
                    if (txtHost.IsEmpty)
                    {
                        ShowError(Messages.Error.host_data_empty);
                        txtHost.Focus();
                        return;
                    }

                    // Goes through the API setter, so the new session is stored on the global
                    // manager and its host is written back into the host box.
                    API = new QApi(txtHost.Text);
                    // Shows the host exactly as the session reports it, and that value is what
                    // Login, reset password and the blacklist link use later.
                    txtHost.Text = API.Host;
                    // Swaps the host input for the credential inputs; the host box keeps its text
                    // while hidden, so FocusInput's emptiness check on it still passes.
                    txtHost.Visible = false;
                    lbHost.Visible = false;
                    txtEmail.Visible = true;
                    txtPassword.Visible = true;
                    checkRemember.Visible = true;
                    btnResetPassword.Visible = true;
                    
                    btnLogIn.Text = LOGIN;
                    txtEmail.Focus();
                    // Moves the message label and its icon down to sit under the credential fields
                    // that are now shown.
                    lbInfo.Location = new Point(lbInfo.Location.X, 286);
                    picSignBoard.Location = new Point(picSignBoard.Location.X, 286);
                   
                    if (API.AccountInfo.Idps.Count != 0)
                    {
                        // Scales the SSO form height from 96 DPI to the screen's DPI. For example,
                        // at 144 DPI, 483 × 144 / 96 = 724.5, and Convert.ToInt32 rounds that to
                        // the even value 724; at 96 DPI the height stays 483.
                        using (Graphics graphics = base.CreateGraphics())
                            base.Height = Convert.ToInt32(483 * graphics.DpiX / 96); //SSO FORM HEIGHT
                        //exist SSO, shows SSO button
                        btnSSO.Visible = true;
                        lbSSO.Visible = true;
                        Idps idp = API.AccountInfo.Idps[0];
                        btnSSO.Text = idp.name;
                    }
                    // Clears any earlier error, because the host step succeeded.
                    lbInfo.Visible = picSignBoard.Visible = false;
                }
                catch (UriFormatException)
                {
                    ShowError(Messages.Error.invalid_host_format);
                    txtHost.Focus();
                }
                catch (Exception ex)
                {
                    ShowError(ex.Message);
                    txtHost.Focus();
                }
                finally
                {
                    Cursor = Cursors.Default;
                }
            }
            else
            {
                // Returns false when an input is empty and has taken focus. In the multi-factor
                // step, a true result means the entered code has already been copied to
                // API.AuthCode for Login to send.
                if (!FocusInput())
                {
                    ShowError(Messages.Error.authorize_data_empty);
                    return;
                }

                Login();
            }
        }

        #region MultiFactor

        private void OnMultiFactorAuthentication()
        {
            // If API object null - return, because authorization failed earlier
            if (API == null)
                return;

            // The start-up sign-in reaches this step without the host step: its label goes, and
            // the caption moves on so the next click sends the code.
            lbHost.Visible = false;
            if (btnLogIn.Text == CONTINUE)
                btnLogIn.Text = LOGIN;

            // Statuses other than these three leave the layout as it is.
            switch (API.Status)
            {
                case SessionStatus.expectingAuthenticationResponse:
                    // Clears the previous code so the next attempt carries only what FocusInput
                    // copies from the box.
                    API.AuthCode = string.Empty;
                    // The layout change runs only the first time, because the label is visible
                    // after that; later failed attempts only move focus back to the code box.
                    if (!lbMultiFactor.Visible)
                    {
                        txtHost.Visible = txtEmail.Visible = txtPassword.Visible = btnResetPassword.Visible = checkRemember.Visible = lbSSO.Visible = btnSSO.Visible = false;
                        lbMultiFactor.Visible = txtMultiFactor.Visible = true;
                        txtMultiFactor.MaxLength = MAX_LENGHT_AUTH_CODE;
                        Height = 400;
                    }
                    txtMultiFactor.Focus();
                    break;
                case SessionStatus.expectingPinResponse:
                    API.AuthCode = string.Empty;
                    if (!lbMultiFactor.Visible)
                    {
                        lbMultiFactor.Text = Messages.Info.authorizaion_user_pin_label;
                        txtMultiFactor.Text = txtMultiFactor.Placeholder = Messages.Info.authorizaion_user_pin_placeholder;

                        txtHost.Visible = txtEmail.Visible = txtPassword.Visible = btnResetPassword.Visible = checkRemember.Visible = lbSSO.Visible = btnSSO.Visible = false;
                        lbMultiFactor.Visible = txtMultiFactor.Visible = true;
                        txtMultiFactor.MaxLength = MAX_LENGHT_USER_PIN;
                        Height = 400;
                    }
                    txtMultiFactor.Focus();
                    break;

                case SessionStatus.expectingForcedAuthenticationResponse:
                    API.AuthCode = string.Empty;
                    if (!lbMultiFactor.Visible)
                    {
                        // Asks the server for the setup QR code as base64 and decodes it to image
                        // bytes.
                        var qrCode = System.Convert.FromBase64String(ProfileActions.Generate2FA(API));
                        Image img;

                        // Copied while the stream is open: an image read from a stream needs it
                        // for as long as it is drawn.
                        using (var ms = new MemoryStream(qrCode))
                        using (var source = Image.FromStream(ms))
                        {
                            img = new Bitmap(source);
                        }

                        // The picture is redrawn into a fixed 180×180 bitmap with high-quality
                        // scaling and then shown in place of the logo.
                        var bmp = new Bitmap(180, 180);
                        using (Graphics g = Graphics.FromImage(bmp))//you need to create a new image because you cannot resize an icon
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            g.CompositingQuality = CompositingQuality.HighQuality;
                            g.DrawImage(img, 0, 0, 180, 180);
                        }

                        txtMultiFactor.Text = txtMultiFactor.Placeholder = Messages.Info.verifi_code;
                        txtMultiFactor.Location = new Point(txtMultiFactor.Location.X, 273);
                        txtMultiFactor.MaxLength = MAX_LENGHT_AUTH_CODE;
                        lbMultiFactor.Text = Messages.Info.forced_2fa;
                        lbMultiFactor.Location = new Point(lbMultiFactor.Location.X, 203);
                        lbMultiFactor.Visible = txtMultiFactor.Visible = true;
                        lbMultiFactor.Height = lbMultiFactor.Height + 20;
                        // Replaces the Login caption, so a later click does not match Continue and
                        // goes through the code-sending branch.
                        btnLogIn.Text = Messages.Info.verifi_code_btn;
                        btnLogIn.Location = new Point(23, btnLogIn.Location.Y);
                        btnLogIn.Width = 253;
                        btnLogIn.TextAlign = ContentAlignment.MiddleCenter;
                        picSignBoard.Location = new Point(picSignBoard.Location.X, 306);
                        lbInfo.Location = new Point(lbInfo.Location.X, 306);
                        picLogo.MaximumSize = System.Drawing.Size.Empty;
                        picLogo.Location = new Point(59, 30);
                        picLogo.Height = 180;
                        picLogo.Width = 180;
                        picLogo.Image = bmp;

                        // Hides every credential and SSO control, leaving only the QR picture, the
                        // code box and its label.
                        txtHost.Visible = txtEmail.Visible = txtPassword.Visible = btnResetPassword.Visible = checkRemember.Visible = lbSSO.Visible = btnSSO.Visible = false;
                        Height = 400;
                    }
                    txtMultiFactor.Focus();
                    break;
            }
        }

        private void btnResetPassword_Click(object sender, EventArgs e)
        {
            try
            {
                Cursor = Cursors.WaitCursor;

                // A reset needs both the host, which is already filled, and the email; only an
                // empty email is checked here.
                if (txtEmail.IsEmpty)
                {
                    ShowError(Messages.Error.reset_password_fields_empty);
                    return;
                }

                var message = QSession.ResetPassword(txtHost.Text, txtEmail.Text);

                // A success message is shown only when the server returns a non-blank reply; a
                // blank reply shows nothing.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    PrintSuccess(string.Format(Messages.Info.message_ok_ressetpassword, txtEmail.Text));
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        #endregion

        #region Methods

        public void Login()
        {
            // Moves focus onto the button, so editing in a text box ends before its text is read.
            if (ActiveControl != btnLogIn)
                btnLogIn.Focus();

            if (API == null)
            {
                txtHost.Focus();
                return;
            }

            // Hides any previous message before a new attempt.
            Clear();

            try
            {
                Cursor.Current = Cursors.WaitCursor;

                // Copies the boxes into the session on every attempt, including multi-factor
                // attempts where the boxes are hidden but still hold their text.
                API.Email = txtEmail.Text;
                API.Password = txtPassword.Text;
                API.UserAgent = string.Format(QuatrixAddInManager.USER_AGENT_HEADER_FORMAT, Globals.ThisAddIn.Manager.AddInsInfo.Version.ToString(3), Environment.OSVersion, Globals.ThisAddIn.Application.Version);
                API.Remember = checkRemember.Checked ? RememberOptions.RememberMe : RememberOptions.NoRememberMe;

                // A false result means the server wants another factor; the session status then
                // tells OnMultiFactorAuthentication which layout to build.
                if (!API.Login())
                {
                    OnMultiFactorAuthentication();
                    return;
                }

                API.KeepAlive = true;
                PrintSuccess(Messages.Info.authorize_status_logged);

                // close dialog after 2 second, on the dialog's own thread
                var timer = new System.Windows.Forms.Timer { Interval = 2000 };
                timer.Tick += (s, e) =>
                {
                    timer.Dispose();
                    DialogResult = DialogResult.OK;
                };
                timer.Start();
            }
            catch (FormatException ex)
            {
                // Other FormatExceptions end here without any message.
                var exCode = Marshal.GetHRForException(ex);

                if (exCode == EMAIL_FORMAT_HRESULT)
                    ShowError(Messages.Error.bad_email);
            }
            catch (QuatrixBlacklistException ex)
            {
                if (MessageBox.Show(string.Format(Messages.Error.blacklist, ex.ip, txtHost.Text), ThisAddIn.ASM_NAME, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                    Process.Start(txtHost.Text);
                else
                {
                    DialogResult = DialogResult.Cancel;
                }
            }
            catch (QuatrixParameterException ex)
            {
                // The same parameter error is reported as a bad code or a bad PIN depending on
                // which step the session is in.
                if (API.Status == SessionStatus.expectingAuthenticationResponse)
                    ShowError(Messages.Error.authorizaion_code_invalid);
                else if (API.Status == SessionStatus.expectingPinResponse)
                    ShowError(Messages.Error.user_pin_invalid);
                else
                    ShowError(ex.Message);
            }
            catch (QuatrixException exception)
            {
                // Code 70 is read by step: during the code step or the PIN step it means a wrong
                // code or PIN, and only outside those steps does it mean bad credentials and end
                // the session. For example, code 70 while expecting a PIN shows the PIN message
                // and keeps the session.
                if (exception.Code == 83 || (exception.Code == 70 && API.Status == SessionStatus.expectingAuthenticationResponse))
                    ShowError(Messages.Error.authorizaion_code_wrong);
                else if (exception.Code == 84 || (exception.Code == 70 && API.Status == SessionStatus.expectingPinResponse))
                    ShowError(Messages.Error.user_pin_wrong);
                else if (exception.Code == 70)
                {
                    ShowError(Messages.Error.authorize_data_not_correct);
                    API.Logout();
                }
                else if (exception.Code == 50 || exception.Code == 90)
                {
                    ShowError(Messages.Error.api_login_not_allowed);
                    API.Logout();
                }
                else
                    ShowError(exception.Message);
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }

            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Success hides the error icon but keeps the label visible to show the message in green.
        /// </summary>
        private void PrintSuccess(string message)
        {
            lbInfo.Visible = true;
            picSignBoard.Visible = false;
            PrintMessage(message, success);
        }


        /// <summary>
        /// Blank messages are ignored, so nothing is shown and no earlier text is replaced.
        /// </summary>
        public virtual void ShowError(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                PrintMessage(message, error);
                lbInfo.Visible = picSignBoard.Visible = true;
            }
        }

        private void PrintMessage(string message, Color color)
        {
            lbInfo.Text = message;
            lbInfo.ForeColor = color;
        }

        /// <summary>
        /// Checks host, email and password in that order and focuses the first empty one. For
        /// example, with host and email filled and password empty, focus lands on the password box
        /// and the result is false. In the multi-factor step only the code box is checked; no
        /// message is shown for the forced setup status, only focus moves.
        /// </summary>
        private bool FocusInput()
        {
            if (!txtMultiFactor.Visible)
            {
                var controls = new[] { txtHost, txtEmail, txtPassword };
                foreach (var control in controls)
                    if (control.IsEmpty)
                    {
                        control.Focus();
                        return false;
                    }
            }
            else
            {
                if (txtMultiFactor.IsEmpty)
                {
                    if (API.Status == SessionStatus.expectingAuthenticationResponse)
                        ShowError(Messages.Error.mfa_required_field);
                    else if (API.Status == SessionStatus.expectingPinResponse)
                        ShowError(Messages.Error.user_pin_required);
                    txtMultiFactor.Focus();
                    return false;
                }

                // Hands the entered code or PIN to the session; Login sends it with the next
                // API.Login call.
                API.AuthCode = txtMultiFactor.Text;
            }

            return true;
        }

        private void Clear()
        {
            lbInfo.Visible = picSignBoard.Visible = false;
        }

        #endregion

        protected override void OnClosed(EventArgs e)
        {
            // Runs on every close, including after a successful login, so whether the session ends
            // depends on how the status values are ordered relative to loggedOut.
            try
            {
                // If logout then close the session with status < LoggedOut!!!
                if(API.Status < SessionStatus.loggedOut)
                    API.Logout();
            }
            catch (Exception ex)
            {
                // Logout failures are logged so that closing the form still completes.
                Debug.Logger.Error("qx-outlook", ex);
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Ends the shared session from anywhere in the add-in; it does nothing when no session
        /// exists, and logs any error instead of passing it on.
        /// </summary>
        public static void Logout()
        {
            var api = Globals.ThisAddIn.Manager.API;
            if (api == null) return;
            try
            {
                api.Logout();
            }
            catch (Exception ex)
            {
                Debug.Logger.Error("qx-outlook", ex);
            }
        }

        #endregion

        #region Initialize Components

        /// <summary>
        /// Built once from the authorization design and shared by every instance through
        /// ClientView.
        /// </summary>
        private static readonly Welrovan.Quatrix.Forms.Layout.Client.Form clientView = CreateView(Designs.authorization);

        protected override Welrovan.Quatrix.Forms.Layout.Client.Form ClientView
        {
            get
            {
                return clientView;
            }
        }

        /// <summary>
        /// Looks up each control by its name in the design, so the names passed here must match the
        /// design's control names. The tab order runs host, email, password, remember, login, then
        /// reset; the multi-factor box and the SSO button share the last index.
        /// </summary>
        protected override void InitializeComponents()
        {
            base.InitializeComponents();
            picSignBoard = GetControl<ImageBox>("picSignBoard");
            picSignBoard.BackgroundImage = Resources.signboard;

            picLogo = GetControl<ImageBox>("picLogo");
            picLogo.BackgroundImage = Resources.logo;

            txtHost = GetControl<TextBox>("txtHost");
            txtHost.TabIndex = 0;
            txtEmail = GetControl<TextBox>("txtEmail");
            txtEmail.TabIndex = 1;
            txtPassword = GetControl<TextBox>("txtPassword");
            txtPassword.TabIndex = 2;
            txtMultiFactor = GetControl<TextBox>("txtMultiFactor");
            txtMultiFactor.TabIndex = 6;
            checkRemember = GetControl<CheckBox>("checkRemember");
            checkRemember.TabIndex = 3;
            btnLogIn = GetControl<Button>("btnLogIn");
            btnLogIn.TabIndex = 4;
            btnResetPassword = GetControl<Button>("btnResetPwd");
            btnResetPassword.TabIndex = 5;
            lbInfo = GetControl<Label>("lbInfo");
            lbMultiFactor = GetControl<Label>("lbMultiFactor");
            lbSSO = GetControl<Label>("lbSSO");
            lbHost = GetControl<Label>("lbHost");
            lbSSO.TextAlign = ContentAlignment.MiddleCenter;
            lbHost.TextAlign = ContentAlignment.MiddleCenter;
            lbMultiFactor.TextAlign = ContentAlignment.MiddleCenter;
            btnSSO = GetControl<Button>("btnSSO");
            btnSSO.TabIndex = 6;
        }

        #endregion

        #region IDisposable Support

        // This code added to correctly implement the disposable pattern.
        protected override void Dispose(bool disposing)
        {
            // components is disposed only when it is set and the form is being disposed
            // explicitly.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Variables Declaration
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Colour for error messages, taken from the info label when the form is created; success
        /// is always green.
        /// </summary>
        private Color error;
        private Color success;
        private ImageBox picSignBoard;
        private ImageBox picLogo;
        private Button btnLogIn;
        private Button btnResetPassword;
        private Button btnSSO;
        private TextBox txtHost;
        private TextBox txtEmail;
        private TextBox txtPassword;
        private TextBox txtMultiFactor;
        private Label lbInfo;
        private Label lbMultiFactor;
        private Label lbSSO;
        private Label lbHost;
        private CheckBox checkRemember;

        #endregion

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Text = "Authorization";
        }
    }
}
