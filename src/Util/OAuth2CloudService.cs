/*
 * Implements a base OAuth 2.0 client for cloud file services on one shared WebClient, and leaves
 * the provider-specific file requests to derived classes. The public operations (authorize, find,
 * push, pull, delete) record their kind in the CloudState and then run _Prepare. _Prepare may
 * first download a discovery document and refresh an expired access token; then _Prepare_Finish
 * dispatches on that state to the matching abstract *_AfterPrepare method. All HTTP traffic goes
 * through four request wrappers, whose completion handlers route results by the action string
 * passed as user token and report failures through OnErrorComplete or OnCancelledComplete. Tokens
 * are kept encrypted in application settings under the service name, reloaded by the constructor,
 * and changes of either state kind are announced through StateChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quatetec.AppBase;
using Quatetec.Crypto;
using Quatetec.Helper;

namespace Quatetec.Util
{
    /// <summary>
    /// BuildAuthorizationUrl and both token requests read the m_aUrls entries
    /// "authnz.oauth2.authorize" and "authnz.oauth2.tokens". A derived class must add them, for
    /// example in SetUrls; otherwise those calls throw KeyNotFoundException.
    /// </summary>
    public abstract class OAuth2CloudService : ICloudService, IDisposable
    {
        //Events--------------------------------------------------------------------------------------
        public virtual event EventHandler StateChanged;
        /// <summary>
        /// Raised by _Auth_AfterResetCode once BuildAuthorizationUrl may be called; on the DoAuth
        /// path the event args are null.
        /// </summary>
        public virtual event AsyncCompletedEventHandler Authorization;
        /// <summary>
        /// Raised by _Auth_Finish after success or failure; the args are null when the token came
        /// from SaveAccessTokenFromUri.
        /// </summary>
        public virtual event AsyncCompletedEventHandler Authorized;
        public virtual event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;
        public virtual event EventHandler<CloudPullFileAsyncCompletedEventArgs> PullFileCompleted;
        public virtual event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;
        public virtual event EventHandler<CloudDeleteFileAsyncCompletedEventArgs> DeleteFileCompleted;

        //DataMemebers--------------------------------------------------------------------------------
        protected string m_strLog = "";
        /// <summary>
        /// Local destination path given to PullFile. It is also passed into pull completion args on
        /// error or cancel.
        /// </summary>
        protected string m_sFileToPull = "";
        /// <summary>
        /// Cloud-side name of the file being pulled, set by PullFile for the derived request code
        /// to read.
        /// </summary>
        public string m_sFileNameToPull = "";
        protected string m_sFilenameToFind = "";
        /// <summary>
        /// Local source path given to PushFile; it also appears in the push completion log line.
        /// </summary>
        protected string m_sFileToPush = "";
        public string m_sFileNameToPush = "";
        public string m_sFileNameToDelete = "";
        protected List<CloudFile> m_vFindAllFiles = new List<CloudFile>();
        protected string m_sResponseType = "code";
        protected string m_sDiscoveryUrl = "";
        protected string m_sForwardUri = "";
        protected string m_sCodeVerifier = "";
        /// <summary>
        /// HTTP status that an upload-string error may carry without counting as a failure. The
        /// response is then handed to OnUploadStringCompleted, and the field is reset to -1, which
        /// no status code matches.
        /// </summary>
        protected int m_nIgnoreUploadStringStatusCode = -1;
        protected string m_sAccessToken = "";
        protected string m_sRefreshToken = "";
        /// <summary>
        /// MinValue counts as already expired, so without a stored expiry the first operation
        /// triggers a refresh request.
        /// </summary>
        protected DateTime m_dtAccessTokenExpires = DateTime.MinValue;
        /// <summary>
        /// User token of the most recently started request; RequestToken and the busy warnings read
        /// it.
        /// </summary>
        protected string m_sCurrentAction = "";
        string m_sCurrentUrl = "";
        string m_sName;
        string m_sDisplayName;
        public string Name { get { return m_sName; } }
        public string DisplayName { get { return m_sDisplayName; } }
        protected string m_sRequestedScope;
        /// <summary>
        /// Authorization progress, kept apart from the CloudState that tracks the running
        /// operation; _SetAuthState changes it.
        /// </summary>
        OAuthState m_nOAuthState;
        protected WebClient m_aWebClient;
        protected CloudState m_nState;
        /// <summary>
        /// Each Elapsed event stops the timer and sends one poll of m_sAuthCheckUrl, so it fires
        /// once per Start.
        /// </summary>
        protected System.Timers.Timer m_aAuthTimer;
        protected DateTime m_tFileToPushModified;
        public OAuthState OAuthState { get { return m_nOAuthState; } }
        protected bool m_bUseForwardUri = false;
        protected bool m_bUseWebView = false;
        protected string m_sRedirectUrl;
        public string ResponseType { get { return m_sResponseType; } }
        public bool UseWebView { get { return m_bUseWebView; } }
        protected bool m_bUseState = false;
        protected bool m_bUseClaims = false;
        protected string m_sState;
        protected string m_sClaims;
        public string RedirectUrl { get { return m_sRedirectUrl; } }
        protected bool m_bUseCodeVerifier = false;
        protected string m_sAuthCheckResetUrl;
        protected string m_sAuthCheckUrl;
        protected string m_sClientId;
        protected string m_sClientSecret;
        /// <summary>
        /// Stays null until the discovery document is parsed; _Prepare uses null to decide whether
        /// discovery is still needed.
        /// </summary>
        protected Dictionary<string, JsonValue> m_aLinks;
        /// <summary>
        /// Endpoint map filled by derived classes; keys are plain strings such as
        /// "authnz.oauth2.tokens".
        /// </summary>
        protected Dictionary<string, string> m_aUrls;
        string m_sAuthCode;
        public DateTime AccessTokenExpires { get { return m_dtAccessTokenExpires; } }
        /// <summary>
        /// Keyed with the client id in the constructor, so stored tokens decrypt only under the
        /// same client id.
        /// </summary>
        protected CrySimpleCrypt m_aCrypt;
        internal AppSettings m_aSettings;
        /// <summary>
        /// Settings key "&lt;name&gt;_TokenSecret", e.g. "Demo_TokenSecret"; the expiry is stored
        /// under that key plus "_AccessTokenExpires".
        /// </summary>
        protected string m_sSettingName;
        /// <summary>
        /// Removes only the stored settings; the in-memory tokens stay, so GetAuthState can still
        /// answer Authorized afterwards.
        /// </summary>
        public virtual void DeleteCredentials()
        {
            DeleteTokenSecret();
            State = CloudState.Null;
        }
        public OAuth2CloudService(string sName, string sDisplayName, string sClientId, string sClientSecret, bool bUseState = false, bool bUseClaims = false)
        {
            // Both ServicePointManager settings are static, so they apply to every request made in
            // the process, not only this service's.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            m_sName = sName;
            m_sDisplayName = sDisplayName;
            m_sClientId = sClientId;
            m_sClientSecret = sClientSecret;
            m_bUseState = bUseState;
            m_bUseClaims = bUseClaims;
            m_aUrls = new Dictionary<string, string>();
            m_aWebClient = new WebClient();
            m_aWebClient.Encoding = Encoding.UTF8;
            m_aCrypt = new CrySimpleCrypt();
            // The client id doubles as the password for the stored token blob.
            m_aCrypt.SetPassword(sClientId);
            m_aSettings = AppBase.AppBase.Singleton.Settings;
            m_sSettingName = m_sName + "_TokenSecret";
            m_nOAuthState = OAuthState.AuthorizationUrlBeginNotImplemented;
            // When the setting yields null, nothing is restored, and the service starts with
            // OAuthState AuthorizationUrlBeginNotImplemented.
            string sClientCredentials = m_aSettings.GetValue(m_sSettingName);
            if (sClientCredentials != null)
            {
                // Any failure in decrypting, splitting or LoadCredential is swallowed, and the
                // state is not set to Authorized. For a blob "tokA" with no '&', the access token
                // is assigned "tokA" before index 1 throws, so that value remains.
                try
                {
                    sClientCredentials = m_aCrypt.Decrypt(sClientCredentials);
                    var vsClientCredentials = sClientCredentials.Split('&');
                    // LoadCredential is virtual and runs from the base constructor, so an override
                    // executes before the derived constructor body has set its own fields.
                    LoadCredential(vsClientCredentials);
                    m_dtAccessTokenExpires = m_aSettings.GetDateTimeValue(m_sSettingName + "_AccessTokenExpires");
                    // Raised while no handler can be subscribed yet, so only the log line from the
                    // State setter is visible.
                    State = CloudState.Authorized;
                    m_nOAuthState = OAuthState.AuthorizationUrlWithAccessTokenAvailable;
                }
                catch (Exception)
                {
                }
            }
            // Configured here but not started, so polling begins only when other code starts the
            // timer.
            m_aAuthTimer = new System.Timers.Timer();
            m_aAuthTimer.Interval = 10000; //10sec
            m_aAuthTimer.Elapsed += AuthTimer_Elapsed;
            m_sAuthCode = "";
            // Every asynchronous completion of the shared WebClient enters through these four
            // handlers; Dispose unhooks the same four.
            m_aWebClient.DownloadStringCompleted += WebClient_DownloadStringCompleted;
            m_aWebClient.UploadStringCompleted += WebClient_UploadStringCompleted;
            m_aWebClient.UploadDataCompleted += WebClient_UploadDataCompleted;
            m_aWebClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
        }
        /// <summary>
        /// Reads the access token from index 0 and the refresh token from index 1, matching the
        /// "access&amp;refresh" layout written by _StoreTokens. An override should be paired with a
        /// matching _StoreTokens override.
        /// </summary>
        protected virtual void LoadCredential(string[] vsClientCredentials)
        {
            m_sAccessToken = vsClientCredentials[0];
            m_sRefreshToken = vsClientCredentials[1];
        }
        /// <summary>
        /// First step of every operation. It returns early when discovery has to be downloaded; in
        /// that case _Prepare_DiscoverConfig_Continue repeats the same branch after the response
        /// arrives.
        /// </summary>
        protected void _Prepare()
        {
            // Discovery runs at most once per instance, because a successful parse leaves m_aLinks
            // non-null.
            if (m_sDiscoveryUrl != "" && m_aLinks == null)
            {
                m_aWebClient.Headers[HttpRequestHeader.UserAgent] = AppBase.AppBase.Singleton.Manifest.AppBaseName + "/" + AppBase.AppBase.Singleton.AppBuild;
                _DownloadString(new Uri(m_sDiscoveryUrl), "DISCOVER_CONFIG");
                return;
            }
            // Authorization skips the refresh step, since there may be no refresh token yet.
            if (State == CloudState.Authorizing)
            {
                _Prepare_Finish();
            }
            else
            {
                _Prepare_RefreshToken();
            }
        }
        /// <summary>
        /// Only this method turns on the state parameter for BuildAuthorizationUrl.
        /// </summary>
        protected void SetState(string sState)
        {
            m_sState = sState;
            m_bUseState = true;
        }
        protected void SetClaims(string sClaims)
        {
            m_sClaims = sClaims;
            m_bUseClaims = true;
        }
        /// <summary>
        /// Sets all three URLs at once, so any URL not passed becomes an empty string.
        /// </summary>
        protected void SetRedirectUrl(string sRedirectUrl = "", string sAuthCheckUrl = "", string sAuthCheckResetUrl = "")
        {
            m_sRedirectUrl = sRedirectUrl;
            m_sAuthCheckUrl = sAuthCheckUrl;
            m_sAuthCheckResetUrl = sAuthCheckResetUrl;
        }
        /// <summary>
        /// Builds the redirect, check and reset URLs from one base URL that carries the product id
        /// and the service name.
        /// </summary>
        protected void SetRedirectUrl()
        {
            string sAppId = AppBase.AppBase.Singleton.Manifest.AppProdId.ToLower();
            string sBaseRedirectUrl = "https://www.vendor.example/scripts/products/" + sAppId + "/extauth/index.php?servicename=" + m_sName;
            // Setting m_sState here does not enable the state parameter. Only SetState sets
            // m_bUseState.
            m_sState = "guid=" + AppBase.AppBase.Singleton.Manifest.AppInstallationGUID + "&lang=" + AppBase.AppBase.Singleton.Manifest.LanguageId;
            m_sRedirectUrl = sBaseRedirectUrl + "&action=save";
            // Without the state parameter, the installation and language values travel in the
            // redirect URL's own query instead.
            if (!m_bUseState)
            {
                m_sRedirectUrl += "&" + m_sState;
            }
            // The check and reset URLs identify this installation by its GUID.
            m_sAuthCheckUrl = sBaseRedirectUrl + "&action=get&guid=" + AppBase.AppBase.Singleton.Manifest.AppInstallationGUID;
            m_sAuthCheckResetUrl = sBaseRedirectUrl + "&action=reset&guid=" + AppBase.AppBase.Singleton.Manifest.AppInstallationGUID;
        }
        /// <summary>
        /// Hook run right after discovery, when m_aLinks is available for building m_aUrls.
        /// </summary>
        protected virtual void SetUrls() { }
        /// <summary>
        /// Expects a top-level JSON object with a "links" object. A missing key or a different
        /// shape throws, and WebClient_DownloadStringCompleted turns that into a cancelled
        /// completion.
        /// </summary>
        void _Prepare_DiscoverConfig_Continue(string response)
        {
            var json = new JsonParser(response);
            var responseObject = json.Parse();
            var jsonDictionary = responseObject.Value as Dictionary<string, JsonValue>;
            var jsonLinks = jsonDictionary["links"].Value as Dictionary<string, JsonValue>;
            m_aLinks = jsonLinks;
            SetUrls();
            if (State == CloudState.Authorizing)
            {
                _Prepare_Finish();
            }
            else
            {
                _Prepare_RefreshToken();
            }
        }
        /// <summary>
        /// Refreshes only when the access token has expired; the state's pending operation
        /// continues after the token response arrives.
        /// </summary>
        protected virtual void _Prepare_RefreshToken()
        {
            // With an expiry of 10:00 and a current time of 09:59 the request proceeds at once. At
            // 10:01 a refresh is sent first. DateTime.MaxValue never triggers a refresh.
            if (m_dtAccessTokenExpires > DateTime.Now || State == CloudState.Authorizing)
            {
                _Prepare_Finish();
            }
            else
            {
                m_aWebClient.Headers[HttpRequestHeader.UserAgent] = AppBase.AppBase.Singleton.Manifest.AppBaseName + "/" + AppBase.AppBase.Singleton.AppBuild;
                var aData = new Dictionary<string, string>();
                aData["client_id"] = m_sClientId;
                aData["grant_type"] = "refresh_token";
                aData["refresh_token"] = m_sRefreshToken;
                // Hook for provider-specific fields; values under the keys listed in
                // IsSecretParameter are masked in the request log.
                ExtendRefreshTokenParams(aData);
                // Uses the "CHECK_FOR_ACCESS_TOKEN" action, so the reply goes through the same
                // branch as the code exchange. Because the state is not Authorizing, a success
                // there calls _Prepare_Finish to resume the operation.
                _UploadString(new Uri(m_aUrls["authnz.oauth2.tokens"]), "POST", WebHelper.GetQueryString(aData), "CHECK_FOR_ACCESS_TOKEN");
            }
        }
        protected virtual void ExtendRefreshTokenParams(Dictionary<string, string> postParameters) { }
        /// <summary>
        /// Joins the discovery, refresh and direct paths; the Authorizing state leads to the auth
        /// flow, and every other state to OnPrepare_Finish.
        /// </summary>
        protected void _Prepare_Finish()
        {
            if (State == CloudState.Authorizing)
            {
                _Auth_AfterPrepare();
            }
            else
            {
                OnPrepare_Finish();
            }
        }
        /// <summary>
        /// States with no case here (Null, Authorized, Disposed) end the chain without sending a
        /// request or raising an event.
        /// </summary>
        protected virtual void OnPrepare_Finish()
        {
            switch (State)
            {
                case CloudState.PushingFile:
                    _PushFile_AfterPrepare();
                    break;
                case CloudState.PullingFile:
                    _PullFile_AfterPrepare();
                    break;
                case CloudState.FindingAllFiles:
                    _FindAllFiles_AfterPrepare();
                    break;
                case CloudState.DeletingFile:
                    _DeleteFile_AfterPrepare();
                    break;
            }
        }
        /// <summary>
        /// Starts authorization. The chain ends by raising Authorization, after which the caller
        /// builds the URL and later calls RequestToken or SaveAccessTokenFromUri.
        /// </summary>
        public void DoAuth()
        {
            // Assigns the field directly, so StateChanged is not raised for this transition.
            m_nState = CloudState.Authorizing;
            _Prepare();
        }
        void _Auth_AfterPrepare()
        {
            _Auth_AfterResetCode(null);
        }
        /// <summary>
        /// The args are null when called from _Auth_AfterPrepare and carry the download result on
        /// the "RESET_CODE" path.
        /// </summary>
        void _Auth_AfterResetCode(DownloadStringCompletedEventArgs e)
        {
            _SetAuthState(OAuthState.AuthorizationUrlWithoutAccessToken);
            OnAuthorization(e);
        }
        /// <summary>
        /// Each character comes from four cryptographic random bytes read as a uint, taken modulo
        /// the alphabet length; the default alphabet is A–Z.
        /// </summary>
        protected static string RandomString(int size, string chars = "")
        {
            if (chars == "") {
                chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            }
            StringBuilder builder = new StringBuilder();
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < size; i++)
                {
                    random.GetBytes(buffer);
                    // With the 39-character verifier alphabet, a random value of 100 gives 100 %
                    // 39 = 22, which is 'W'.
                    char ch = chars[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)chars.Length)];
                    builder.Append(ch);
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// A 64-character verifier over letters, digits and "-_~", which are the unreserved
        /// characters allowed for a PKCE code verifier.
        /// </summary>
        protected static string CreateCodeVerifier()
        {
            return RandomString(64, "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_~");
        }
        /// <summary>
        /// Computes the PKCE S256 challenge: SHA-256 of the UTF-8 verifier, encoded as base64url
        /// without padding.
        /// </summary>
        protected static string GetCodeVerifierHash(string sVerifier)
        {
            UTF8Encoding oEncoding = new UTF8Encoding();
            byte[] bytesCodeVerifier = oEncoding.GetBytes(sVerifier);

            int nCodeVerifierLength = bytesCodeVerifier.Length;

            var oSHA256 = System.Security.Cryptography.SHA256.Create();
            byte[] bytesCodeChallenge = oSHA256.ComputeHash(bytesCodeVerifier, 0, nCodeVerifierLength);

            // The 32-byte hash encodes to 44 base64 characters ending in one '=', so the challenge
            // is 43 characters long.
            return Convert.ToBase64String(bytesCodeChallenge).TrimEnd('=') // Remove any trailing '='s
            .Replace('+', '-') // 62nd char of encoding
            .Replace('/', '_'); // 63rd char of encoding
        }
        /// <summary>
        /// Throws InvalidOperationException unless the OAuth state is
        /// AuthorizationUrlWithoutAccessToken, which DoAuth reaches through _Auth_AfterResetCode.
        /// </summary>
        public virtual string BuildAuthorizationUrl()
        {
            if (m_nOAuthState != OAuthState.AuthorizationUrlWithoutAccessToken)
            {
                throw new InvalidOperationException();
            }

            // Only scope and redirect_uri are percent-encoded here; client_id and response_type
            // are inserted as they stand.
            string sUrl = m_aUrls["authnz.oauth2.authorize"]
                + "?client_id=" + m_sClientId
                + "&response_type=" + m_sResponseType
                + "&scope=" + UrlQueryParam.PercentEncode(m_sRequestedScope)
                + "&redirect_uri=" + UrlQueryParam.PercentEncode(m_sRedirectUrl);
            if (m_bUseState)
            {
                sUrl += "&state=" + UrlQueryParam.PercentEncode(m_sState);
            }
            if(m_bUseClaims)
            {
                sUrl += "&claims=" + (UrlQueryParam.PercentEncode(m_sClaims));
            }
            // When a forward URI is used, a second "state" parameter is appended. The server then
            // receives two state values if m_bUseState is also set.
            if (m_bUseForwardUri)
            {
                sUrl += "&state=" + (UrlQueryParam.PercentEncode("forward_uri=" + m_sForwardUri));
            }
            return sUrl;
        }
        /// <summary>
        /// Failure removes the stored tokens and resets State through the setter. Success assigns
        /// the field directly, so StateChanged is not raised for it.
        /// </summary>
        protected void _Auth_Finish(AsyncCompletedEventArgs e, bool bSuccess)
        {
            if (bSuccess)
            {
                m_nState = CloudState.Authorized;
            }
            else
            {
                DeleteTokenSecret();
                State = CloudState.Null;
            }
            OnAuthorized(e);
        }
        /// <summary>
        /// Writes "access&amp;refresh" encrypted with the client-id password, in the layout that
        /// LoadCredential splits on '&amp;'.
        /// </summary>
        protected virtual void _StoreTokens()
        {
            m_aSettings.SetValue(m_sSettingName, m_aCrypt.Encrypt(m_sAccessToken + "&" + m_sRefreshToken));
            m_aSettings.SetDateTimeValue(m_sSettingName + "_AccessTokenExpires", m_dtAccessTokenExpires);
        }
        public virtual void DeleteTokenSecret()
        {
            m_aSettings.DeleteValue(m_sSettingName);
            m_aSettings.DeleteValue(m_sSettingName + "_AccessTokenExpires");
        }
        /// <summary>
        /// Stopping first keeps a slow poll from overlapping the next tick; the reply arrives under
        /// the "POLL_FOR_CODE" action.
        /// </summary>
        void AuthTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_aAuthTimer.Stop();
            _DownloadString(new Uri(m_sAuthCheckUrl), "POLL_FOR_CODE");
        }
        /// <summary>
        /// Returns true when the code exchange was started; _UploadString may still drop it if the
        /// WebClient is busy with another action.
        /// </summary>
        public bool RequestToken(string sAuthCode)
        {
            if (m_nOAuthState != OAuthState.AuthorizationUrlWithoutAccessToken)
            {
                throw new InvalidOperationException();
            }
            // This returns false while a token exchange or refresh is still in flight, so a
            // second code cannot start a request that the busy WebClient would drop.
            if(m_sCurrentAction == "CHECK_FOR_ACCESS_TOKEN" && m_aWebClient.IsBusy)
            {
                return false;
            }
            m_sAuthCode = sAuthCode;
            // A null code restarts the authorization flow instead of exchanging a code.
            if (sAuthCode == null)
            {
                DoAuth();
                return false;
            }
            _Auth_CheckForAccessToken();
            return true;
        }
        /// <summary>
        /// Exchanges the stored authorization code at the token endpoint; the reply is handled
        /// under "CHECK_FOR_ACCESS_TOKEN".
        /// </summary>
        private void _Auth_CheckForAccessToken()
        {
            var aData = new Dictionary<string, string>();
            aData["client_id"] = m_sClientId;
            aData["grant_type"] = "authorization_code";
            aData["code"] = m_sAuthCode;
            ExtendCheckForAccessTokenParams(aData);
            // Added after the hook, so an override cannot replace redirect_uri.
            aData["redirect_uri"] = m_sRedirectUrl;
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            _UploadString(new Uri(m_aUrls["authnz.oauth2.tokens"]), "POST", WebHelper.GetQueryString(aData), "CHECK_FOR_ACCESS_TOKEN");
        }
        protected virtual void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters) { }
        /// <summary>
        /// The Disposed check makes repeated calls no-ops.
        /// </summary>
        public virtual void Dispose()
        {
            if (m_nState != CloudState.Disposed)
            {
                m_aWebClient.DownloadStringCompleted -= WebClient_DownloadStringCompleted;
                m_aWebClient.UploadDataCompleted -= WebClient_UploadDataCompleted;
                m_aWebClient.DownloadFileCompleted -= WebClient_DownloadFileCompleted;
                m_aWebClient.UploadStringCompleted -= WebClient_UploadStringCompleted;
                m_aWebClient.Dispose();
                // With the client set to null, any later request, Cancel or operation on this
                // instance throws NullReferenceException.
                m_aWebClient = null;
                m_aCrypt = null;
                m_aSettings = null;
                m_sSettingName = null;
                State = CloudState.Disposed;
            }
        }
        /// <summary>
        /// The getter is public, but only this class and derived classes can set it. The public
        /// operations write m_nState directly and bypass the event.
        /// </summary>
        public CloudState State
        {
            get { return m_nState; }
            protected set
            {
                // Logs every assignment, even when the value is unchanged; the event fires only on
                // a real change.
                AppBase.AppBase.Singleton.Logging.Log("OAuth2CloudService: Set State " + value.ToString());
                if (value != m_nState)
                {
                    m_nState = value;
                    OnStateChanged(EventArgs.Empty);
                }
            }
        }
        public Boolean SupportsDeleteFile
        {
            get { return true; }
        }
        /// <summary>
        /// CancelAsync makes the pending completion handler run with Cancelled set, which routes to
        /// OnCancelledComplete.
        /// </summary>
        public void Cancel()
        {
            if (m_aWebClient.IsBusy)
            {
                m_aWebClient.CancelAsync();
            }
        }
        protected virtual void SetupWebClientAuthHeaders()
        { }
        /// <summary>
        /// Keys whose values must not appear in logs.
        /// </summary>
        static bool IsSecretParameter(string sKey)
        {
            return sKey == "refresh_token" || sKey == "access_token" || sKey == "code" || sKey == "client_secret" || sKey == "code_verifier";
        }
        /// <summary>
        /// Logs method, URL and action, then each form field of data on its own line.
        /// </summary>
        void LogRequest(Uri uri, string method, string action, string data = "")
        {
            string sUrl = uri.AbsoluteUri;
            AppBase.AppBase.Singleton.Logging.Message(method + ";" + sUrl + ";" + action, false);
            Log(method + ";" + sUrl + ";" + action, false);
            if (data != "")
            {
                var parts = data.Split('&');
                AppBase.AppBase.Singleton.Logging.Message("data : ", false);
                Log("data : ", false);
                for (int i = 0; i < parts.Length; i++)
                {
                    string sPart = parts[i];
                    int nSeparator = sPart.IndexOf('=');
                    // For "code=abc&client_id=x" this logs "code=***" and "client_id=x". A part
                    // starting with '=' has separator index 0 and is logged as it stands.
                    if (nSeparator > 0 && IsSecretParameter(sPart.Substring(0, nSeparator)))
                    {
                        sPart = sPart.Substring(0, nSeparator) + "=***";
                    }
                    AppBase.AppBase.Singleton.Logging.Message(sPart, false);
                    Log(sPart, false);
                }
            }
        }
        protected void Log(string sMessage, bool bAddStacktrace = false)
        {
        }
        /// <summary>
        /// One request at a time. While the WebClient is busy, the new request is reported remotely
        /// and dropped, so its caller gets no completion event.
        /// </summary>
        protected void _UploadString(Uri uri, string method, string data, object userToken)
        {
            if (m_aWebClient.IsBusy)
            {
                AppBase.AppBase.Singleton.Logging.SendToRemote("_UploadString", "Webclient is busy", new Dictionary<string, string> { { "current action", m_sCurrentAction }, { "skipped action", userToken.ToString() } });
            }
            else
            {
                try
                {
                    // Set before the request starts, so RequestToken sees the in-flight action.
                    m_sCurrentAction = userToken.ToString();
                    m_sCurrentUrl = uri.AbsoluteUri;
                    LogRequest(uri, method, m_sCurrentAction, data);
                    m_aWebClient.UploadStringAsync(uri, method, data, userToken);
                }
                catch (WebException ex)
                {
                    using (var reader = new System.IO.StreamReader(ex.Response.GetResponseStream()))
                    { reader.ReadToEnd(); }
                }
                catch (Exception ex)
                {
                    AppBase.AppBase.Singleton.Logging.Exception(ex, "UploadString");
                }
            }
        }
        /// <summary>
        /// GET counterpart of _UploadString with the same busy rule; the result arrives in
        /// WebClient_DownloadStringCompleted.
        /// </summary>
        protected void _DownloadString(Uri uri, object userToken)
        {
            if (m_aWebClient.IsBusy)
            {
                AppBase.AppBase.Singleton.Logging.SendToRemote("_DownloadString", "Webclient is busy", new Dictionary<string, string> { { "current action", m_sCurrentAction }, { "skipped action", userToken.ToString() } });
            }
            else
            {
                m_sCurrentAction = userToken.ToString();
                m_sCurrentUrl = uri.AbsoluteUri;
                LogRequest(uri, "GET", m_sCurrentAction, "");
                try
                {
                    m_aWebClient.DownloadStringAsync(uri, userToken);
                }
                catch (Exception ex)
                {
                    AppBase.AppBase.Singleton.Logging.Exception(ex, "DownloadString");
                }
            }
        }
        /// <summary>
        /// Same busy rule. m_sCurrentUrl is not updated here, so it still holds the URL of the
        /// previous request.
        /// </summary>
        protected void _UploadData(Uri uri, string method, byte[] data, object userToken)
        {
            if (m_aWebClient.IsBusy)
            {
                AppBase.AppBase.Singleton.Logging.SendToRemote("_UploadData", "Webclient is busy", new Dictionary<string, string> { { "current action", m_sCurrentAction }, { "skipped action", userToken.ToString() } });
            }
            else
            {
                m_sCurrentAction = userToken.ToString();
                LogRequest(uri, method, m_sCurrentAction, "");
                try
                {
                    m_aWebClient.UploadDataAsync(uri, method, data, userToken);
                }
                catch (Exception ex)
                {
                    AppBase.AppBase.Singleton.Logging.Exception(ex, "UploadData");
                }
            }
        }
        /// <summary>
        /// Downloads straight into fileName. WebClient_DownloadFileCompleted accepts the result
        /// only while the state is PullingFile.
        /// </summary>
        protected void _DownloadFile(Uri uri, string fileName, object userToken)
        {
            if (m_aWebClient.IsBusy)
            {
                AppBase.AppBase.Singleton.Logging.SendToRemote("_DownloadFile", "Webclient is busy", new Dictionary<string, string> { { "current action", m_sCurrentAction }, { "skipped action", userToken.ToString() } });
            }
            else
            {
                m_sCurrentAction = userToken.ToString();
                m_sCurrentUrl = uri.AbsoluteUri;
                LogRequest(uri, "GET", m_sCurrentAction, "");
                try
                {
                    m_aWebClient.DownloadFileAsync(uri, fileName, userToken);
                }
                catch (Exception ex)
                {
                    AppBase.AppBase.Singleton.Logging.Exception(ex, "DownloadFile");
                }
            }
        }
        /// <summary>
        /// Reads the error body into sContent and returns the HTTP status. A WebException without
        /// an HTTP response (e.g. a timeout) leaves sContent unchanged. Any other exception stores
        /// its text. Both of those cases return NoContent.
        /// </summary>
        protected HttpStatusCode GetContentFromErrorException(ref string sContent, Exception ex)
        {
            WebException wex = ex as WebException;
            if (wex != null)
            {
                var response = wex.Response as HttpWebResponse;
                if (response != null)
                {

                    Stream dataStream = response.GetResponseStream();
                    // The body is decoded with the system default encoding, not with the
                    // WebClient's UTF-8 setting.
                    StreamReader reader = new StreamReader(dataStream, System.Text.Encoding.Default);
                    try { sContent = reader.ReadToEnd(); }
                    catch (Exception exc)
                    { sContent = "Error readinf reponsestream: " + exc.Message; }
                    reader.Close();
                    dataStream.Close();
                    // StatusCode is read before Close: a closed response refuses it here.
                    HttpStatusCode nStatusCode = response.StatusCode;
                    response.Close();
                    return nStatusCode;
                }
            }
            else
            {
                sContent = ex.ToString();
            }
            return HttpStatusCode.NoContent;
        }
        /// <summary>
        /// Returns true only when the error's status equals m_nIgnoreUploadStringStatusCode; every
        /// other error or cancellation is reported and returns false.
        /// </summary>
        protected Boolean HandleErrorOrCancel(AsyncCompletedEventArgs e, int iIgnoreCode = -1)
        {
            if (e.Error != null)
            {
                var sContentInner = "";
                var nStatusCode = GetContentFromErrorException(ref sContentInner, e.Error);
                // With the field at 409 and a 409 reply, the result is true and nothing is
                // reported. With -1 or any other code, the error is logged and OnErrorComplete
                // ends the operation.
                if (m_nIgnoreUploadStringStatusCode != (int)nStatusCode)
                {
                    Console.WriteLine("Error on " + e.ToString() + ": [" + nStatusCode.ToString() + "] " + sContentInner + " | " + e.UserState?.ToString());
                    AppBase.AppBase.Singleton.Logging.Message("Error on " + e.ToString() + ": [" + nStatusCode.ToString() + "] " + sContentInner + " | " + e.UserState?.ToString());
                    OnErrorComplete(e);
                }
                else
                {
                    return true;
                }
            }
            else
            {
                AppBase.AppBase.Singleton.Logging.Message("Cancelled on " + e.ToString() + ": " + e.UserState?.ToString());
                OnCancelledComplete(e);
            }
            return false;
        }
        /// <summary>
        /// Routes token-endpoint replies by action and passes every other reply to the derived
        /// OnUploadStringCompleted.
        /// </summary>
        void WebClient_UploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
        {
            if (e.Cancelled || e.Error != null)
            {
                // The error is passed on to the derived handler only for the ignored status; the
                // field is reset so the exemption applies once.
                if (HandleErrorOrCancel(e, m_nIgnoreUploadStringStatusCode))
                {
                    m_nIgnoreUploadStringStatusCode = -1;
                    OnUploadStringCompleted(sender, e);
                }
                return;
            }
            string sAction = e.UserState.ToString();
            AppBase.AppBase.Singleton.Logging.Message(sAction, false);
            // Token replies are kept out of the log because their bodies contain tokens.
            bool bTokenResponse = sAction == "CHECK_FOR_ACCESS_TOKEN" || sAction == "REFRESH_TOKEN";
            if (!bTokenResponse)
            {
                try
                {
                    // Bodies that parse as a JSON object are logged indented; anything else is
                    // logged raw by the catch.
                    string sFormatted = JsonConvert.SerializeObject(JObject.Parse(e.Result), Formatting.Indented);
                    AppBase.AppBase.Singleton.Logging.Message(sFormatted, false);
                    Log("Response " + sAction + "\n" + sFormatted, false);
                }
                catch (Exception)
                {
                    AppBase.AppBase.Singleton.Logging.Message(e.Result, false);
                    Log("Response " + sAction + "\n" + e.Result, false);
                }
            }
            try
            {
                switch (sAction)
                {
                    case "CHECK_FOR_ACCESS_TOKEN":
                        string sScope = "";
                        string sAccessToken = "";
                        string sRefreshToken = "";
                        DateTime dtAccessTokenExpires = DateTime.Now;
                        // The initial DateTime.Now is overwritten on a successful parse; an error
                        // reply leaves all four values unused.
                        if (!ParseTokensResponse(e.Result, ref sAccessToken, ref sRefreshToken, ref dtAccessTokenExpires, ref sScope))
                        {
                            // An error reply during authorization ends it as a failure. During an
                            // operation it throws, and the outer catch turns that into a cancelled
                            // completion.
                            if (m_nState == CloudState.Authorizing)
                                _Auth_Finish(e, false);
                            else
                                throw new Exception("Error refreshing token");
                        }
                        else
                        if (HandleCheckForAccessToken(sAccessToken, sRefreshToken, dtAccessTokenExpires, sScope))
                        {
                            // Tokens are persisted only when HandleCheckForAccessToken accepts
                            // them; when it returns false, nothing is stored and the flow does not
                            // continue here.
                            _StoreTokens();
                            _SetAuthState(OAuthState.AuthorizationUrlWithAccessTokenAvailable);
                            if (m_nState == CloudState.Authorizing)
                                _Auth_Finish(e, true);
                            else
                                _Prepare_Finish();

                        }
                        break;
                    case "REFRESH_TOKEN":
                        // This branch acts only for the service with that exact Name; for every
                        // other service a "REFRESH_TOKEN" reply is consumed without further steps.
                        if (Name == "Magenta")
                        {
                            string sNewScope = "";
                            string sNewAccessToken = "";
                            string sNewRefreshToken = "";
                            DateTime dtNewAccessTokenExpires = DateTime.Now;
                            if (!ParseTokensResponse(e.Result, ref sNewAccessToken, ref sNewRefreshToken, ref dtNewAccessTokenExpires, ref sNewScope))
                            {
                                if (m_nState == CloudState.Authorizing)
                                    _Auth_Finish(e, false);
                                else
                                    throw new Exception("Error refreshing token");
                            }
                            else
                            {
                                // The scope from the reply is replaced by a fixed value before it
                                // reaches HandleCheckForAccessToken.
                                sNewScope = "magentacloud_userinfo";
                                if (HandleCheckForAccessToken(sNewAccessToken, sNewRefreshToken, dtNewAccessTokenExpires, sNewScope))
                                    if (m_nState == CloudState.FindingAllFiles || m_nState == CloudState.PullingFile || m_nState == CloudState.PushingFile || m_nState == CloudState.DeletingFile || m_nState == CloudState.Authorized)
                                    {
                                        // Stored and resumed only in an operation state or
                                        // Authorized; in other states the parsed tokens are only
                                        // held in memory.
                                        _StoreTokens();
                                        _Prepare_Finish();
                                    }
                            }
                        }
                        break;
                    // All other actions belong to derived classes.
                    default:
                        OnUploadStringCompleted(sender, e);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception above, such as a missing "access_token" key or "Error refreshing
                // token", ends the running operation as a cancelled completion carrying that
                // exception.
                OnCancelledComplete(new AsyncCompletedEventArgs(ex, false, e.UserState));
            }
        }
        //virtuals--------------------------------------------------
        virtual protected string GetAccessTokenFromUri(string sUri)
        {
            return "";
        }
        /// <summary>
        /// Handles flows that return the token in the redirect URI. With the default
        /// GetAccessTokenFromUri the token is empty and this returns false.
        /// </summary>
        public bool SaveAccessTokenFromUri(string sUri)
        {
            m_sAccessToken = GetAccessTokenFromUri(sUri);
            if (m_sAccessToken != "")
            {
                // Such tokens get no expiry, so _Prepare_RefreshToken never tries to refresh them.
                m_dtAccessTokenExpires = DateTime.MaxValue;
                _StoreTokens();
                _SetAuthState(OAuthState.AuthorizationUrlWithAccessTokenAvailable);
                if (m_nState == CloudState.Authorizing)
                    _Auth_Finish(null, true);
                else
                    _Prepare_Finish();
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Stores the parsed tokens and returns true. A reply without refresh_token keeps the
        /// previous refresh token.
        /// </summary>
        virtual protected Boolean HandleCheckForAccessToken(string sAccessToken, string sRefreshToken, DateTime dtAccessTokenExpires, string sScope)
        {
            m_sAccessToken = sAccessToken;
            if (sRefreshToken != "")
            {
                m_sRefreshToken = sRefreshToken;
            }
            m_dtAccessTokenExpires = dtAccessTokenExpires;
            return true;
        }
        /// <summary>
        /// Returns false when the reply has an "error" key. A missing "access_token" throws
        /// KeyNotFoundException, and a non-object reply throws NullReferenceException.
        /// </summary>
        protected bool ParseTokensResponse(string sResult, ref string sAccessToken, ref string sRefreshToken, ref DateTime dtAccessTokenExpires, ref string sScope)
        {
            var vResult = new JsonParser(sResult).Parse().Value as Dictionary<string, JsonValue>;
            if (vResult.ContainsKey("error"))
            {
                return false;
            }
            else
            {
                sAccessToken = vResult["access_token"].ValueAsString;
                sRefreshToken = vResult.ContainsKey("refresh_token") ? vResult["refresh_token"].ValueAsString : "";
                sScope = vResult.ContainsKey("scope") ? vResult["scope"].ValueAsString : "";
                if (vResult.ContainsKey("expires_in"))
                {
                    // An "expires_in" of 3600 sets the expiry to now plus one hour.
                    int nExpiresIn = Convert.ToInt32(vResult["expires_in"].ValueAsString);
                    dtAccessTokenExpires = DateTime.Now + new TimeSpan(0, 0, nExpiresIn);
                }
                else
                {
                    // Without "expires_in" the token is treated as never expiring.
                    dtAccessTokenExpires = DateTime.MaxValue;
                }
            }
            return true;
        }
        /// <summary>
        /// Routes GET replies by action; errors, cancellations and exceptions all go to
        /// OnCancelledComplete.
        /// </summary>
        void WebClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            AsyncCompletedEventArgs aForwardArgs = null;
            if (e.Cancelled || e.Error != null)
            {
                if (e.Error != null)
                {
                    var sContentInner = "";
                    var nStatusCode = GetContentFromErrorException(ref sContentInner, e.Error);
                    Console.WriteLine("Error on DownloadString: [" + nStatusCode.ToString() + "] " + sContentInner + " | " + e.UserState?.ToString());
                    AppBase.AppBase.Singleton.Logging.Message("Error on DownloadString: [" + nStatusCode.ToString() + "] " + sContentInner + " | " + e.UserState?.ToString());
                }
                else
                {
                    Console.WriteLine("DownloadString cancelled");
                }
                // Download failures are forwarded as cancellations, so even an HTTP error does not
                // go through OnErrorComplete here.
                aForwardArgs = e;
            }
            else
            {
                string sAction = e.UserState.ToString();
                AppBase.AppBase.Singleton.Logging.Message(sAction, false);
                AppBase.AppBase.Singleton.Logging.Message(e.Result, false);
                try
                {
                    switch (sAction)
                    {
                        // Continues _Prepare after the discovery document arrives.
                        case "DISCOVER_CONFIG":
                            _Prepare_DiscoverConfig_Continue(e.Result);
                            break;
                        case "RESET_CODE":
                            _Auth_AfterResetCode(e);
                            break;
                        // Poll replies end here with no further step in this class.
                        case "POLL_FOR_CODE":
                            break;
                        // Every other action goes to the derived class's
                        // OnDownloadStringCompleted.
                        default:
                            OnDownloadStringCompleted(sender, e);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    aForwardArgs = new AsyncCompletedEventArgs(ex, false, e.UserState);
                }
            }
            if (aForwardArgs != null)
                OnCancelledComplete(aForwardArgs);
        }
        /// <summary>
        /// Ends the running operation: it resets State from the stored tokens and raises the
        /// completion event of the operation that was active.
        /// </summary>
        protected virtual void OnCancelledComplete(AsyncCompletedEventArgs aAsyncArgs)
        {
            var aCurrentState = State;
            // The previous state is captured first, because this assignment replaces it and the
            // switch must know which operation was running.
            State = GetAuthState();
            // Authorizing has no case, so a cancelled authorization only resets State and raises
            // no Authorized event.
            switch (aCurrentState)
            {
                case CloudState.PushingFile:
                    OnPushFileCompleted(new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs));
                    break;
                case CloudState.PullingFile:
                    OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, aAsyncArgs));
                    break;
                case CloudState.FindingAllFiles:
                    OnFindAllFilesCompleted(new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs));
                    break;
                case CloudState.DeletingFile:
                    OnDeleteFileCompleted(new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, aAsyncArgs));
                    break;
            }
        }
        /// <summary>
        /// Like OnCancelledComplete, but an error during authorization also ends it through
        /// _Auth_Finish, which deletes the stored tokens.
        /// </summary>
        protected virtual void OnErrorComplete(AsyncCompletedEventArgs aAsyncArgs)
        {
            var aCurrentState = State;
            State = GetAuthState();
            switch (aCurrentState)
            {
                case CloudState.Authorizing:
                    _Auth_Finish(aAsyncArgs, false);
                    break;
                case CloudState.PushingFile:
                    OnPushFileCompleted(new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs));
                    break;
                case CloudState.PullingFile:
                    OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, aAsyncArgs));
                    break;
                case CloudState.FindingAllFiles:
                    OnFindAllFilesCompleted(new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs));
                    break;
                case CloudState.DeletingFile:
                    OnDeleteFileCompleted(new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, aAsyncArgs));
                    break;
            }
        }
        /// <summary>
        /// Authorized needs both tokens. For example, a token saved by SaveAccessTokenFromUri with
        /// no refresh token yields Null here.
        /// </summary>
        virtual protected CloudState GetAuthState()
        {
            return (m_sAccessToken != "" && m_sRefreshToken != "") ? CloudState.Authorized : CloudState.Null;
        }
        /// <summary>
        /// Upload-data completions are acted on only while the state is PushingFile; otherwise they
        /// are ignored.
        /// </summary>
        void WebClient_UploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            if (m_nState == CloudState.PushingFile)
            {
                if (e.Cancelled || e.Error != null)
                {
                    if (e.Error != null)
                    {
                        var sContentInner = "";
                        var nStatusCode = GetContentFromErrorException(ref sContentInner, e.Error);
                        Console.WriteLine("Error on _UploadData: [" + nStatusCode.ToString() + "] " + sContentInner + " | " + e.UserState?.ToString());
                        AppBase.AppBase.Singleton.Logging.Message("Error on _UploadData:  [" + nStatusCode.ToString() + "] " + sContentInner + " " + e.UserState?.ToString());
                    }
                    else
                    {
                        Console.WriteLine("_UploadData cancelled");
                    }
                    // Both errors and cancellations of an upload end as cancelled completions.
                    OnCancelledComplete(new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
                }
                else
                {
                    AppBase.AppBase.Singleton.Logging.Message(e.ToString(), false);
                    try
                    {
                        OnUploadDataCompleted(sender, e);
                    }
                    catch (Exception ex)
                    {
                        OnCancelledComplete(new AsyncCompletedEventArgs(ex, e.Cancelled, e.UserState));
                    }
                }
            }
        }
        /// <summary>
        /// A file download that completes outside PullingFile is reported as an "Invalid
        /// CloudState" error on the current operation.
        /// </summary>
        void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (m_nState != CloudState.PullingFile)
            {
                OnCancelledComplete(new AsyncCompletedEventArgs(new Exception("Invalid CloudState"), false, e.UserState));
            }
            else
            if (e.Cancelled || e.Error != null)
            {
                if (e.Error != null)
                {
                    var sContentInner = "";
                    var nStatusCode = GetContentFromErrorException(ref sContentInner, e.Error);
                    Console.WriteLine("Error on DownloadFile: [" + nStatusCode.ToString() + "] " + sContentInner + " | " + e.UserState?.ToString());
                    AppBase.AppBase.Singleton.Logging.Message("Error on DownloadFile:  [" + nStatusCode.ToString() + "] " + sContentInner + " " + e.UserState?.ToString());
                    // HTTP and network errors use OnErrorComplete here, unlike the upload-data
                    // handler; a plain cancel uses OnCancelledComplete.
                    OnErrorComplete(e);
                }
                else
                {
                    Console.WriteLine("DownloadFile cancelled");
                    OnCancelledComplete(new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
                }
            }
            else
            {
                AppBase.AppBase.Singleton.Logging.Message(e.ToString(), false);
                try
                {
                    // An exception thrown by the derived handler becomes a cancelled completion
                    // carrying that exception.
                    OnDownloadFileCompleted(sender, e);
                }
                catch (Exception ex)
                {
                    OnCancelledComplete(new AsyncCompletedEventArgs(ex, e.Cancelled, e.UserState));
                }
            }
        }
        /// <summary>
        /// Raised for both CloudState and OAuthState changes, so subscribers must read both
        /// properties.
        /// </summary>
        protected virtual void OnStateChanged(EventArgs e)
        {
            if (StateChanged != null)
            {
                StateChanged(this, e);
            }
        }
        protected virtual void OnAuthorization(AsyncCompletedEventArgs e)
        {
            if (Authorization != null)
            {
                Authorization(this, e);
            }
        }
        protected virtual void OnAuthorized(AsyncCompletedEventArgs e)
        {
            if (Authorized != null)
            {
                Authorized(this, e);
            }
        }
        /// <summary>
        /// Raises StateChanged only when the value really changes.
        /// </summary>
        protected void _SetAuthState(OAuthState nNewState)
        {
            if (nNewState != m_nOAuthState)
            {
                m_nOAuthState = nNewState;
                OnStateChanged(EventArgs.Empty);
            }
        }
        /// <summary>
        /// Derived classes start the provider request for each operation here, after discovery and
        /// any token refresh.
        /// </summary>
        abstract protected void _PushFile_AfterPrepare();
        abstract protected void _PullFile_AfterPrepare();
        abstract protected void _FindAllFiles_AfterPrepare();
        abstract protected void _DeleteFile_AfterPrepare();
        /// <summary>
        /// Receive successful replies for the actions this class does not handle, plus
        /// upload-string errors whose status matched the ignored code.
        /// </summary>
        abstract protected void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e);
        abstract protected void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e);
        abstract protected void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e);
        abstract protected void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e);
        /// <summary>
        /// Logs the outcome, then raises FindAllFilesCompleted with the same args.
        /// </summary>
        virtual protected void OnFindAllFilesCompleted(CloudFindAllFilesAsyncCompletedEventArgs e)
        {
            if (e.Error != null)
                Log("FindAllFiles completed with Error");
            else if (e.Cancelled)
                Log("FindAllFiles cancelled");
            else
            Log("FindAllFiles completed " + (e.Files != null ? e.Files.Length.ToString() + " Files" : "null"));
            if (FindAllFilesCompleted != null)
            {                
                FindAllFilesCompleted(this, e);
            }
        }
        /// <summary>
        /// The only completion method that checks e for null before reading it.
        /// </summary>
        virtual protected void OnPullFileCompleted(CloudPullFileAsyncCompletedEventArgs e)
        {
            string sBeginMsg = "PullFile " + m_sFileToPull + " ";
            if (e != null && e.Error != null)
                Log(sBeginMsg + "completed with Error");
            else if (e != null && e.Cancelled == true)
                Log(sBeginMsg + "cancelled");
            else
                Log(sBeginMsg + "completed");

            if (PullFileCompleted != null)
            {
                PullFileCompleted(this, e);
            }
        }
        /// <summary>
        /// Logs the push outcome with the local path, then raises PushFileCompleted.
        /// </summary>
        virtual protected void OnPushFileCompleted(CloudPushFileAsyncCompletedEventArgs e)
        {
            string sBeginMsg = "PushFile " + m_sFileToPush + " ";
            if (e.Error != null)
                Log(sBeginMsg + "completed with Error");
            else if (e.Cancelled == true)
                Log(sBeginMsg + "cancelled");
            else
                Log(sBeginMsg + "completed");

            if (PushFileCompleted != null)
            {
                PushFileCompleted(this, e);
            }
        }
        /// <summary>
        /// Logs the outcome with the current m_sFileNameToDelete, then raises DeleteFileCompleted.
        /// </summary>
        virtual protected void OnDeleteFileCompleted(CloudDeleteFileAsyncCompletedEventArgs e)
        {
            string sBeginMsg = "DeleteFile " + m_sFileNameToDelete + " ";
            if (e.Error != null)
                Log(sBeginMsg + "completed with Error");
            else if (e.Cancelled == true)
                Log(sBeginMsg + "cancelled");
            else
                Log(sBeginMsg + "completed");

            if (DeleteFileCompleted != null)
            {
                DeleteFileCompleted(this, e);
            }
        }
        /// <summary>
        /// Each public operation below assigns m_nState directly (no StateChanged) and then starts
        /// the _Prepare chain.
        /// </summary>
        virtual public void FindAllFiles()
        {
            Log("Start FindAllFiles");
            m_nState = CloudState.FindingAllFiles;
            _Prepare();
            Log("Done FindAllFiles:_Prepare");
        }
        /// <summary>
        /// Stores the local path, cloud name and modification time for the derived
        /// _PushFile_AfterPrepare to read.
        /// </summary>
        virtual public void PushFile(string sLocalFilePath, string sCloudFileName, DateTime tModified)
        {
            Log("Start PushFile");
            AppBase.AppBase.Singleton.Logging.Log("OAuth2CloudService: PushFile m_nState " + m_nState.ToString());
            m_sFileToPush = sLocalFilePath;
            m_sFileNameToPush = sCloudFileName;
            m_tFileToPushModified = tModified;
            m_nState = CloudState.PushingFile;
            _Prepare();
        }
        /// <summary>
        /// Stores the cloud name and local path for the derived _PullFile_AfterPrepare to read.
        /// </summary>
        virtual public void PullFile(string sFileName, string sLocalFilePath)
        {
            Log("Start PullFile");
            m_sFileToPull = sLocalFilePath;
            m_sFileNameToPull = sFileName;
            m_nState = CloudState.PullingFile;
            _Prepare();
        }
        /// <summary>
        /// An empty name completes at once with a "File not found" error under the action
        /// "FILE_NOT_FOUND", and the state is left unchanged.
        /// </summary>
        virtual public void DeleteFile(string sFileName)
        {
            Log("Start DeleteFile");
            if (sFileName == "")
            {
                var ex = new Exception("File not found");
                // The args carry the previous m_sFileNameToDelete, because the new name has not
                // been stored yet.
                OnDeleteFileCompleted(new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, new AsyncCompletedEventArgs(ex, false, "FILE_NOT_FOUND")));
                return;
            }
            m_sFileNameToDelete = sFileName;
            m_nState = CloudState.DeletingFile;
            _Prepare();
        }
    }
}
