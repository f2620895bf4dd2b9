namespace Quatetec.Util
{
    /// <summary>
    /// Sign-in step of an OAuth2CloudService: nothing started, authorization URL may be built
    /// (no token yet), a token is available, or the sign-in finished completely.
    /// </summary>
    public enum OAuthState
    {
        AuthorizationUrlBeginNotImplemented,
        AuthorizationUrlWithoutAccessToken,
        AuthorizationUrlWithAccessTokenAvailable,
        Authorized,
    }
}
