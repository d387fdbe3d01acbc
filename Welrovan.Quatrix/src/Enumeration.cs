namespace Welrovan.Quatrix.Enumeration
{
    /// <summary>
    /// Steps of a session. Every state of a session still in progress orders below loggedOut;
    /// only loggedIn orders above it.
    /// </summary>
    public enum SessionStatus
    {
        expectingLogin,
        expectingAuthenticationResponse,
        expectingPinResponse,
        expectingForcedAuthenticationResponse,
        loggedOut,
        loggedIn
    }

    public enum RememberOptions
    {
        NoRememberMe,
        RememberMe
    }
}
