/*
 * Sign-in tests against the shared service. They cover plain password login and logout, the
 * emailed-code, PIN and forced-enrolment second steps, refused sign-ins and the exception each
 * becomes, identity-provider token login, password reset, and saving and loading a session. For a
 * second step, the first Login returns false and sets Status; the test then sets AuthCode and
 * calls Login again. Codes the service sends are read back from the console output the fixture
 * captures.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Welrovan.Environment;
using Welrovan.Quatrix;
using Welrovan.Quatrix.Enumeration;
using Welrovan.Quatrix.Operations;
using Xunit;

namespace Welrovan.Tests
{
    [Collection("service")]
    public class SessionTests
    {
        readonly ServiceFixture service;

        public SessionTests(ServiceFixture service)
        {
            this.service = service;
        }

        string Printed(string prefix)
        {
            // Takes the last captured line that starts with the prefix, so a code printed later
            // for the same account wins. Returns the last space-separated word of that line.
            return service.Output.Lines().Last(l => l.StartsWith(prefix)).Split(' ').Last();
        }

        [Fact]
        public void PlainAccountSignsInAndLogoutEndsTheSessionOnTheService()
        {
            var api = service.SignIn();
            Assert.Equal(SessionStatus.loggedIn, api.Status);
            Assert.Equal(2303, api.Profile.operations);
            Assert.Equal("Example SSO", api.AccountInfo.Idps[0].name);
            var contacts = ContactActions.GetContacts(api);
            api.Logout();
            Assert.Equal(SessionStatus.loggedOut, api.Status);
            // After Logout, the service refuses the same QApi, and this surfaces as an
            // authorization exception.
            Assert.Throws<QuatrixAuthorizationException>(() => ContactActions.GetContacts(api));
        }

        [Fact]
        public void EmailedCodeIsAskedForAndChecked()
        {
            var api = new QApi(service.Host) { Email = "code@example.com", Password = "secret" };
            Assert.False(api.Login());
            Assert.Equal(SessionStatus.expectingAuthenticationResponse, api.Status);
            api.AuthCode = "12";
            // A two-digit code fails the parameter check before its value is compared.
            Assert.Throws<QuatrixParameterException>(() => api.Login());
            // Picks a six-digit code sure to differ from the printed one: 111111 if the printed
            // code is 000000, otherwise 000000.
            api.AuthCode = Printed("code for code@example.com") == "000000" ? "111111" : "000000";
            // The test expects code 83 for a wrong emailed code, and code 84 for a wrong PIN
            // below.
            Assert.Equal(83, Assert.Throws<QuatrixException>(() => api.Login()).Code);
            api.AuthCode = Printed("code for code@example.com");
            Assert.True(api.Login());
            Assert.NotNull(api.Profile.home.id);
        }

        [Fact]
        public void PinIsAskedForAndChecked()
        {
            var api = new QApi(service.Host) { Email = "pin@example.com", Password = "secret" };
            Assert.False(api.Login());
            Assert.Equal(SessionStatus.expectingPinResponse, api.Status);
            api.AuthCode = "54321";
            Assert.Equal(84, Assert.Throws<QuatrixException>(() => api.Login()).Code);
            api.AuthCode = "12345";
            Assert.True(api.Login());
        }

        [Fact]
        public void ForcedEnrolmentGivesAQrCodeThenTakesItsCode()
        {
            var api = new QApi(service.Host) { Email = "forced@example.com", Password = "secret" };
            Assert.False(api.Login());
            Assert.Equal(SessionStatus.expectingForcedAuthenticationResponse, api.Status);
            // Generate2FA returns base64 text. The decoded bytes are checked against the first
            // four bytes of the PNG signature.
            var png = Convert.FromBase64String(ProfileActions.Generate2FA(api));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            api.AuthCode = Printed("authenticator code for forced@example.com");
            Assert.True(api.Login());
        }

        [Fact]
        public void RefusedSignInsBecomeTheExceptionsTheDialogMaps()
        {
            // A host with a space and a non-numeric port is refused when the QApi is constructed,
            // before any request.
            Assert.Throws<UriFormatException>(() => new QApi("http://bad host:x"));
            var api = new QApi(service.Host) { Email = "user@example.com", Password = "wrong" };
            Assert.Equal(70, Assert.Throws<QuatrixException>(() => api.Login()).Code);
            api.Email = "not an address";
            // A malformed email throws FormatException. Its HRESULT is compared too, so a
            // FormatException carrying a different HResult would fail.
            Assert.Equal(-2146233033, Marshal.GetHRForException(Assert.Throws<FormatException>(() => api.Login())));
            api = new QApi(service.Host) { Email = "denied@example.com", Password = "secret" };
            Assert.Equal(90, Assert.Throws<QuatrixNotAllowedException>(() => api.Login()).Code);
            api.Email = "blocked@example.com";
            // The blocked account's exception carries the caller's address, which is loopback
            // because the server listens on 127.0.0.1.
            Assert.Equal("127.0.0.1", Assert.Throws<QuatrixBlacklistException>(() => api.Login()).ip);
        }

        [Fact]
        public void IdentityProviderTokenSignsIn()
        {
            var api = new QApi(service.Host) { Email = "user@example.com" };
            // The first identity provider's url is requested with a return address. With redirects
            // off, the Location header of the reply holds the token.
            var request = (HttpWebRequest)WebRequest.Create(api.AccountInfo.Idps[0].url + "?return=" + Uri.EscapeDataString(service.Host + "/sso/return"));
            request.AllowAutoRedirect = false;
            string location;
            using (var response = request.GetResponse())
                location = response.Headers["Location"];
            Assert.StartsWith(service.Host + "/sso/return?token=", location);
            // The token is everything after the last '='. Logging in with it sets Email to the
            // token's account, and an unknown token throws.
            Assert.True(api.LoginWithToken(location.Split('=').Last()));
            Assert.Equal("sso@example.com", api.Email);
            Assert.Throws<QuatrixException>(() => new QApi(service.Host).LoginWithToken("forged"));
        }

        [Fact]
        public void ResetPasswordReturnsTheServiceMessage()
        {
            Assert.Contains("user@example.com", QSession.ResetPassword(service.Host, "user@example.com"));
        }

        [Fact]
        public void SavedSessionLoadsBackAndKeepsThePasswordOnlyWhenRemembered()
        {
            var path = Path.Combine(service.Root, "session.dat");
            var api = service.SignIn();
            api.Remember = RememberOptions.RememberMe;
            // With RememberMe, the saved file keeps the password, and the loaded QApi starts in
            // expectingLogin so it can Login again. With NoRememberMe, the password is not kept.
            Assert.True(Functions.SaveData(api, path));
            var loaded = Functions.LoadData<QApi>(path);
            Assert.Equal(api.Host, loaded.Host);
            Assert.Equal("secret", loaded.Password);
            Assert.Equal(SessionStatus.expectingLogin, loaded.Status);
            Assert.True(loaded.Login());
            api.Remember = RememberOptions.NoRememberMe;
            Functions.SaveData(api, path);
            Assert.Null(Functions.LoadData<QApi>(path).Password);
            // Saving null returns false and removes the file already at the path. Loading a
            // missing file then gives null.
            Assert.False(Functions.SaveData<QApi>(null, path));
            Assert.False(File.Exists(path));
            Assert.Null(Functions.LoadData<QApi>(path));
            // SyncFolderPath and VariableSyncFolder end in the same folder name.
            Assert.Equal(Path.GetFileName(Local.Quatrix.Drive.SyncFolderPath), Path.GetFileName(Local.Quatrix.Drive.VariableSyncFolder));
        }
    }
}
