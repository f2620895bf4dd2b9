/*
 * Connects the app to a cloud account and keeps its files in one app folder, reached over WebDAV
 * at files/ plus account id plus folder name. The constructor loads the account id, e-mail address
 * and app password from the settings store, moves any plain values to encrypted keys, and builds
 * the WebDAV credential from e-mail and app password. An operation such as FindAllFiles sets
 * m_nState and calls _Prepare. _Prepare_RefreshToken then refreshes tokens and fetches user info
 * or the app password through web client replies as needed, and OnPrepare_Finish sends the WebDAV
 * request that matches the state. The listing, push, pull and delete callbacks clear
 * m_aHttpRequest and set the state to Authorized before raising their completion event, and a 404
 * on the listing leads to creation of the app folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Quatetec.AppBase;
using Quatetec.Helper;

namespace Quatetec.Util
{
    /// <summary>
    /// Cloud storage client for MagentaCLOUD. It signs in with OAuth2/OpenID, then stores files
    /// over WebDAV under files/&lt;ANID&gt;/&lt;app folder&gt;. The WebDAV calls use Basic-style
    /// credentials built from the e-mail address and an app password, not the bearer token. Only
    /// one HttpWebRequest is in flight at a time, held in m_aHttpRequest (a folder creation that
    /// the next operation overtakes runs beside it).
    /// </summary>
    public class CloudMagenta : OAuth2CloudService
    {
        #region Data
        /// <summary>
        /// Base of the OCS API. SetUrls appends the user info and app password paths to it, and
        /// both replies are JSON with an ocs/data object.
        /// </summary>
        private string m_sOCSUrl;
        /// <summary>
        /// Base of the WebDAV tree. SetUrls appends "files/", and every file URL is then this base,
        /// "files/", the account id, the app folder and "/" plus the escaped file name.
        /// </summary>
        private string m_sRootUrl;
        /// <summary>
        /// Starts with a slash (set in the constructor), so appending it right after the account id
        /// yields the path separator between the two.
        /// </summary>
        protected string m_sAppFolderName;

        /// <summary>
        /// Account id, e-mail and app password start empty, are filled from the settings store in
        /// the constructor or from the OCS replies, and become null in DeleteTokenSecret, which is
        /// why the code tests them for null and for empty.
        /// </summary>
        protected string m_sANID = "";
        protected string m_sEMail = "";
        protected string m_sAppPassword = "";

        private string m_sClientIdRes;
        /// <summary>
        /// Holds the first refresh token seen in the "userinfo" branch of
        /// HandleCheckForAccessToken. It is stored as the third '&amp;'-separated field of the
        /// token setting and read back from index 2 in LoadCredential; it is reset to "" rather
        /// than null because its Length is read.
        /// </summary>
        private string m_sInitialRefreshToken = "";

        /// <summary>
        /// Attached to every WebDAV request by _BeginHttpRequest. It stays null unless both e-mail
        /// and app password are non-empty, since _MakeCredentials returns null otherwise.
        /// </summary>
        private NetworkCredential m_aCredential;
        /// <summary>
        /// The callbacks of listing, push, pull and delete call EndGetResponse on this field, not
        /// on a request passed to them, so it must still hold the request they started;
        /// _FinishHttpRequest sets it back to null.
        /// </summary>
        private HttpWebRequest m_aHttpRequest;
        /// <summary>
        /// Copied into the Cancelled flag of each completion's AsyncCompletedEventArgs and reset to
        /// false by _FinishHttpRequest.
        /// </summary>
        private bool m_fCancelled;
        #endregion

        #region CloudMagenta
        string _boundary = DateTime.Now.Ticks.ToString("x");
        /// <summary>
        /// The order of steps matters: both base URLs must be set before SetUrls reads them, and
        /// m_aUrls must exist before SetUrls writes into it. The settings are read after that, so
        /// the credential is ready before any request.
        /// </summary>
        public CloudMagenta(
            string sClientIdAuth, 
            string sClientIdRes, 
            string sClientSecret)
            : base(
            "Magenta", 
            "MagentaCLOUD",
            sClientIdAuth, 
            sClientSecret, 
            false,
            false
            )
        {
            m_sOCSUrl = "https://magentacloud.de/ocs/v1.php/";
            m_sRootUrl = "https://magentacloud.de/remote.php/dav/";
            m_sAppFolderName = "/Quatetec";
            m_sClientIdRes = sClientIdRes;

            // This app uses the openid and email scope in order to combined Authentication with Authorisation (here: OpenId with OAuth2)
            m_sRequestedScope = ("openid magentacloud offline_access profile email");

            // Asks the provider for every claim under that one name, both in the ID token and in
            // the userinfo reply.
            SetClaims("{\"id_token\":{\"urn:telekom.com:all\":null},\"userinfo\":{\"urn:telekom.com:all\":null}}");

            // No discovery address is given; the endpoints come from SetUrls instead.
            m_sDiscoveryUrl = "";

            m_bUseWebView = true;
            // Created here because SetUrls only assigns keys and expects the dictionary to exist.
            m_aUrls = new Dictionary<string, string>();
            this.SetUrls();
            // The lowercased product id is part of the path of the redirect helper page built on
            // the next line.
            string sAppProdId = AppBase.AppBase.Singleton.Manifest.AppProdId.ToLower();
            string sTelekomWebPageRedirect = "https://vendor.example/scripts/products/" + sAppProdId + "/extauth/TelekomCloud.php";
            string sRedirectUrl = "smptelekom://TelekomActivity";

            // The installation GUID serves as the OAuth state value and is also sent as the guid
            // parameter to the helper page below.
            SetState(AppBase.AppBase.Singleton.Manifest.AppInstallationGUID);

            // Encrypted values written by an earlier run; they take priority over the plain keys
            // read just after.
            string sEncryptedAccessAuth = m_aSettings.GetValue("Magenta_AccessAuth");
            string sEncryptedAccessApp = m_aSettings.GetValue("Magenta_AccessApp");

            // Plain keys are read first; if the encrypted pair exists these values are overwritten
            // below, otherwise they are migrated.
            m_sANID = m_aSettings.GetValue("Magenta_ANID");
            m_sEMail = m_aSettings.GetValue("Magenta_EMailAddress");
            m_sAppPassword = m_aSettings.GetValue("Magenta_AppPassword");

            // Both encrypted values must exist. The auth value decrypts to "id&mail", so a stored
            // "42&user" yields account id "42" and e-mail "user"; the app password is stored on
            // its own.
            if (sEncryptedAccessAuth != null && sEncryptedAccessApp != null)
            {
                string[] aWords = m_aCrypt.Decrypt(sEncryptedAccessAuth).Split('&');
                m_sANID = aWords[0];
                m_sEMail = aWords[1];
                m_sAppPassword = m_aCrypt.Decrypt(sEncryptedAccessApp);
            }
            else
            {
                // Migration of plain values: account id and e-mail are encrypted together under
                // the new key and the two plain keys are deleted, but only when both are present.
                if (m_sANID != null && m_sEMail != null)
                {
                    m_aSettings.SetValue("Magenta_AccessAuth", m_aCrypt.Encrypt(m_sANID + "&" + m_sEMail));
                    m_aSettings.DeleteValue("Magenta_ANID");
                    m_aSettings.DeleteValue("Magenta_EMailAddress");
                }

                // The app password migrates separately, so a stored password is moved even when id
                // or e-mail is missing.
                if (m_sAppPassword != null)
                {
                    m_aSettings.SetValue("Magenta_AccessApp", m_aCrypt.Encrypt(m_sAppPassword));
                    m_aSettings.DeleteValue("Magenta_AppPassword");
                }
            }

            // The WebDAV credential is built only when both parts are known; _MakeCredentials
            // still returns null if either is empty.
            if (m_sEMail != null && m_sAppPassword != null)
            {
                m_aCredential = _MakeCredentials(m_sEMail, m_sAppPassword, "");
            }

            // The app scheme URL receives the login result; the two helper page URLs carry the
            // installation GUID and language id, one with action=get and one with action=reset.
            this.SetRedirectUrl(
                sRedirectUrl,
                sTelekomWebPageRedirect + "?action=get&guid=" + AppBase.AppBase.Singleton.Manifest.AppInstallationGUID + "&lang=" + AppBase.AppBase.Singleton.Manifest.LanguageId,
                sTelekomWebPageRedirect + "?action=reset&guid=" + AppBase.AppBase.Singleton.Manifest.AppInstallationGUID + "&lang=" + AppBase.AppBase.Singleton.Manifest.LanguageId
                );
        }
        #endregion

        #region SetUrls
        /// <summary>
        /// All three "res." file keys share the same files/ base; callers append the account id,
        /// the app folder and the escaped file name themselves.
        /// </summary>
        protected override void SetUrls()
        {
            //  https://accounts.login.idm.telekom.com/.well-known/openid-configuration
            m_aUrls["authnz.oauth2.authorize"] = "https://accounts.login.idm.telekom.com/oauth2/auth";
            // Token endpoint for every refresh request posted by HandleCheckForAccessToken.
            m_aUrls["authnz.oauth2.tokens"] = "https://accounts.login.idm.telekom.com/oauth2/tokens";
            m_aUrls["authnz.oauth2.res.tokens"] = "https://www.magentacloud.de/oauth2/token";


            //  signout is not implemented yet
            m_aUrls["authnz.signout"] = "https://not-implemented-yet";

            m_aUrls["res.folder"] = m_sRootUrl + "files/";

            m_aUrls["res.upload"] = m_sRootUrl + "files/";

            m_aUrls["res.file"] = m_sRootUrl + "files/";

            // OCS user info call; its reply gives the account id ("id") and e-mail ("email") read
            // in OnDownloadStringCompleted.
            m_aUrls["res.userinfo"] = m_sOCSUrl + "cloud/user";
            // OCS call whose reply holds "apppassword", the secret used together with the e-mail
            // for WebDAV.
            m_aUrls["res.getapppassword"] = m_sOCSUrl + "core/getapppassword";
        }
        #endregion

        #region ExtendRefreshTokenParams
        // Telekom Cloud does not need any extension here
        protected override void ExtendRefreshTokenParams(Dictionary<string, string> postParameters)
        {
            // Refresh requests are built in full by HandleCheckForAccessToken, so no extra
            // parameters are added.
            return;
        }
        #endregion

        #region ExtendCheckForAccessTokenParams
        protected override void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters)
        {
            // Replaces any scope set by the caller with this fixed list, then logs it.
            postParameters["scope"] = "openid magentacloud email offline_access";
            AppBase.AppBase.Singleton.Logging.Message("*** extending check for access token scope: " + postParameters["scope"]);
        }
        #endregion

        #region Dispose
        public override void Dispose()
        {
            base.Dispose();
        }
        #endregion

        #region SetupWebClientAuthHeaders
        protected override void SetupWebClientAuthHeaders()
        {
            // Only the web client JSON calls carry the bearer token; WebDAV requests rely on
            // m_aCredential set in _BeginHttpRequest.
            m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_sAccessToken;
        }
        #endregion

        #region _Prepare_RefreshToken
        /// <summary>
        /// Chooses the next step before an operation. With a token still valid, or during
        /// authorization: no account id leads to the user info fetch, no app password leads to the
        /// app password fetch, and otherwise the pending operation goes on through _Prepare_Finish.
        /// With an expired token a refresh is started first.
        /// </summary>
        protected override void _Prepare_RefreshToken()
        {
            if (m_dtAccessTokenExpires > DateTime.Now ||
                this.State == CloudState.Authorizing)
            {
                // Null and empty both count as missing, so an id cleared to "" also triggers the
                // user info fetch.
                if (m_sANID == null || (m_sANID != null && m_sANID.Length == 0))
                {
                    this.HandleCheckForAccessToken(m_sAccessToken, m_sRefreshToken, m_dtAccessTokenExpires, "magentacloud_userinfo");
                }
                else if (m_sAppPassword == null || (m_sAppPassword != null && m_sAppPassword.Length == 0))
                {
                    // The OCS call needs JSON, the bearer token and the OCS-APIRequest header; the
                    // same headers are set again in the user info reply before this same call.
                    m_aWebClient.Headers[HttpRequestHeader.UserAgent] = "Quatetec Password Manager/" + "22.3";
                    m_aWebClient.Headers[HttpRequestHeader.Accept] = "application/json";
                    m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_sAccessToken;
                    m_aWebClient.Headers.Add("OCS-APIRequest: true");

                    // The reply comes back in OnDownloadStringCompleted under
                    // MAGENTACLOUD_GETAPPPASSWORD, which stores the password and then continues
                    // the pending operation.
                    this._DownloadString(new System.Uri(m_aUrls["res.getapppassword"]), "MAGENTACLOUD_GETAPPPASSWORD");
                }
                else
                {
                    this._Prepare_Finish();
                }
            }
            else
            {
                // Reached when the stored expiry has passed and no authorization runs. The
                // "magentacloud" branch checks the stored expiry field, which is in the past here,
                // so a refresh request is always posted.
                this.HandleCheckForAccessToken("", m_sRefreshToken, DateTime.Now, "magentacloud");
            }
        }
        #endregion

        #region OnPrepare_Finish
        /// <summary>
        /// Runs once tokens and account data are ready and sends the request that matches m_nState.
        /// The listing is issued right here as a WebDAV PROPFIND; push, pull and delete go through
        /// their _AfterPrepare methods.
        /// </summary>
        protected override void OnPrepare_Finish()
        {
            CloudState nState = this.State;
            switch (nState)
            {
                case CloudState.FindingAllFiles:
                    {
                        // For account id "X" this is the WebDAV base plus "files/X" plus the app
                        // folder, the same URL that _CreateAppFolder uses.
                        string sUrl = m_aUrls["res.folder"] + m_sANID + m_sAppFolderName;
                        m_aHttpRequest = _BeginHttpRequest(sUrl, "PROPFIND");
                        // WebDAV Depth 1 returns the folder itself and its direct children,
                        // nothing deeper.
                        m_aHttpRequest.Headers.Set("Depth", "1");
                        // No async state is passed; the callback reads the request back from
                        // m_aHttpRequest.
                        m_aHttpRequest.BeginGetResponse(_FindAllFilesCallback, null);
                        break;
                    }
                case CloudState.PullingFile:
                    {
                        this._PullFile_AfterPrepare();
                        break;
                    }
                case CloudState.PushingFile:
                    {
                        this._PushFile_AfterPrepare();
                        break;
                    }
                case CloudState.DeletingFile:
                    {
                        this._DeleteFile_AfterPrepare();
                        break;
                    }
            }
        }
        #endregion

        #region _FindAllFilesCallback
        /// <summary>
        /// Parses the WebDAV multistatus reply into CloudFile entries, fills m_vFindAllFiles and
        /// raises OnFindAllFilesCompleted. A 404 means the app folder is missing; the error is
        /// reported to listeners first and the folder is created afterwards.
        /// </summary>
        private void _FindAllFilesCallback(IAsyncResult aResult)
        {
            XmlDocument aDocument = new XmlDocument();
            CloudFindAllFilesAsyncCompletedEventArgs aAsyncArgs = null;
            bool fNotFound = false;

            try
            {
                // HttpWebRequest throws a WebException for error status codes, so a 404 arrives in
                // the catch block below rather than here.
                HttpWebResponse aHttpResponse = (HttpWebResponse)m_aHttpRequest.EndGetResponse(aResult);
                if (aHttpResponse != null)
                {
                    using (Stream aFileList = aHttpResponse.GetResponseStream())
                    {
                        aDocument.Load(aFileList);
                    }
                    // Cleared so the list holds only the entries of this reply.
                    m_vFindAllFiles.Clear();
                    List<CloudFile> aFiles = new List<CloudFile>();

                    // Walks the DAV:response elements, starting at the first one and moving on
                    // through XmlUtil.NextSibling.
                    for (XmlElement aElem = aDocument.DocumentElement["response", "DAV:"]; aElem != null; aElem = XmlUtil.NextSibling(aElem))
                    {
                        XmlElement aHrefElem = aElem["href", "DAV:"];

                        if (aHrefElem != null)
                        {
                            // Hrefs come percent-encoded, so the name is unescaped before the last
                            // path segment is taken.
                            string sFilename = System.Uri.UnescapeDataString(aHrefElem.InnerText);
                            if (sFilename != null && sFilename != "")
                            {
                                int nLastSeparator = sFilename.LastIndexOf('/');
                                // An href ending in '/' is a collection (the folder itself or a
                                // subfolder), so it is skipped. For example
                                // "/remote.php/dav/files/X/Quatetec/a.kdbx" yields "a.kdbx".
                                if (nLastSeparator != sFilename.Length - 1)
                                {
                                    // An href without any '/' is used as the name unchanged.
                                    if (nLastSeparator >= 0)
                                    {
                                        sFilename = sFilename.Substring(nLastSeparator + 1);
                                    }

                                    // Only the prop element of the first propstat is read.
                                    XmlElement aProps = aElem["propstat", "DAV:"]["prop", "DAV:"];
                                    if (aProps != null)
                                    {
                                        XmlElement aEtagElem = aProps["getetag", "DAV:"];
                                        XmlElement aModifiedElem = aProps["getlastmodified", "DAV:"];
                                        XmlElement aFileLengthElem = aProps["getcontentlength", "DAV:"];

                                        // Entries without a last-modified value are left out of
                                        // the list altogether.
                                        if (aModifiedElem != null)
                                        {
                                            DateTime dtModified;
                                            // If parsing fails, dtModified stays
                                            // DateTime.MinValue.
                                            DateTime.TryParse(aModifiedElem.InnerText, out dtModified);
                                            // Size falls back to 0 when the content length element
                                            // is missing, since null is passed with fallback 0.
                                            int nFileSize = TxtBase.TryParseInt32(aFileLengthElem != null ? aFileLengthElem.InnerText : null, 0);

                                            CloudFile aCloudFile = new CloudFile();
                                            aCloudFile.FileName = sFilename;
                                            // The ETag serves as the revision id; it stays null
                                            // when the server sends none.
                                            aCloudFile.RevisionID = (aEtagElem != null) ? aEtagElem.InnerText : null;
                                            // An HTTP date carries "GMT", so parsing yields local
                                            // time and ToUniversalTime turns it back into the
                                            // server's UTC value.
                                            aCloudFile.Modified = dtModified.ToUniversalTime();
                                            aCloudFile.FileSize = nFileSize;

                                            aFiles.Add(aCloudFile);
                                            m_vFindAllFiles.Add(aCloudFile);
                                        }

                                    }

                                }
                            }
                        }
                    }

                    // The event carries a copy of m_vFindAllFiles taken as an array.
                    aAsyncArgs = new CloudFindAllFilesAsyncCompletedEventArgs(m_vFindAllFiles.ToArray());
                }
                else
                {
                    // A null response is reported as an error with no file list.
                    AsyncCompletedEventArgs aArgs = new AsyncCompletedEventArgs(new Exception("An error occured: aHttpResponse was null"), m_fCancelled && true, null);
                    aAsyncArgs = new CloudFindAllFilesAsyncCompletedEventArgs(null, aArgs);
                }
            }
            catch (Exception ex)
            {
                WebException aWebException = ex as WebException;
                if (aWebException != null)
                {
                    HttpWebResponse aHttpResponse = aWebException.Response as HttpWebResponse;
                    // A 404 is detected either from the exception text or from the response
                    // status, whichever is available.
                    if (
                        (ex != null && ex.ToString().Contains("404")) ||
                        (aHttpResponse != null && aHttpResponse.StatusCode == HttpStatusCode.NotFound)
                        )
                    {
                        fNotFound = true;
                    }
                    if (aHttpResponse != null)
                    {
                        // The error response is closed so its connection is released.
                        aHttpResponse.Close();
                    }
                }

                // Any other error, including parse failures, is also reported with a null file
                // list; only the 404 case goes on to create the folder.
                AsyncCompletedEventArgs aArgs = new AsyncCompletedEventArgs(ex, m_fCancelled && true, null);
                aAsyncArgs = new CloudFindAllFilesAsyncCompletedEventArgs(null, aArgs);
            }

            // The request is cleared and the state is set back to Authorized before listeners run.
            // That way a handler can start a new operation, and the MKCOL that follows leaves
            // m_aHttpRequest to it.
            _FinishHttpRequest();

            // Listeners see the failed listing first; the folder creation below does not raise
            // another event.
            this.OnFindAllFilesCompleted(aAsyncArgs);

            // After the folder exists, a later FindAllFiles returns an empty list instead of a
            // 404.
            if (fNotFound)
            {
                this._CreateAppFolder();
            }
        }
        #endregion

        #region _OnFolderCreated
        /// <summary>
        /// Resumes the pending operation named by State once the folder exists;
        /// OnUploadStringCompleted calls it for the CREATE_APP_FOLDER reply.
        /// </summary>
        protected void _OnFolderCreated()
        {
            switch (this.State)
            {
                case CloudState.PushingFile:
                    {
                        _PushFile_AfterPrepare();
                        break;
                    }
                case CloudState.PullingFile:
                    {
                        _PullFile_AfterPrepare();
                        break;
                    }
                case CloudState.FindingAllFiles:
                    {
                        _FindAllFiles_AfterPrepare();
                        break;
                    }
                case CloudState.DeletingFile:
                    {
                        _DeleteFile_AfterPrepare();
                        break;
                    }
            }
        }
        #endregion

        #region _CreateAppFolder
        private void _CreateAppFolder()
        {
            // Same URL as the PROPFIND listing, sent with WebDAV MKCOL to create the collection.
            string sUrl = m_aUrls["res.folder"] + m_sANID + m_sAppFolderName;
            HttpWebRequest aHttpRequest = _BeginHttpRequest(sUrl, "MKCOL");
            // A listener of the listing may have started the next operation already. The folder
            // request then keeps to itself and leaves m_aHttpRequest to that operation.
            if (m_aHttpRequest == null)
            {
                m_aHttpRequest = aHttpRequest;
            }
            // The request itself is passed as async state, so the callback ends the right request
            // even if m_aHttpRequest now belongs to another operation.
            aHttpRequest.BeginGetResponse(_CreateAppFolderCallback, aHttpRequest);
        }
        /// <summary>
        /// Ends the MKCOL and loads any reply body as XML; any error, including an answer for a
        /// folder that already exists, is caught and ignored, and no event is raised.
        /// </summary>
        private void _CreateAppFolderCallback(IAsyncResult asyncResult)
        {
            XmlDocument aDocument = new XmlDocument();
            HttpWebRequest aHttpRequest = (HttpWebRequest)asyncResult.AsyncState;

            try
            {
                using (Stream aResponseStream = ((HttpWebResponse)aHttpRequest.EndGetResponse(asyncResult)).GetResponseStream())
                {
                    aDocument.Load(aResponseStream);
                }
            }
            catch (System.Exception ex)
            {
            }

            // Only the owner of m_aHttpRequest resets it and the state; otherwise an operation
            // started meanwhile would lose its request and state.
            if (m_aHttpRequest == aHttpRequest)
            {
                _FinishHttpRequest();
            }
        }
        #endregion

        #region FindAllFiles
        /// <summary>
        /// Sets the state before _Prepare, because _Prepare_RefreshToken and OnPrepare_Finish
        /// decide by that state; the result arrives in OnFindAllFilesCompleted.
        /// </summary>
        public override void FindAllFiles()
        {
            m_nState = CloudState.FindingAllFiles;
            this._Prepare();
        }
        #endregion

        #region _FindAllFiles_AfterPrepare
        /// <summary>
        /// This path lists through the web client and a JSON reply, unlike the PROPFIND sent from
        /// OnPrepare_Finish; _OnFolderCreated reaches it.
        /// </summary>
        protected override void _FindAllFiles_AfterPrepare()
        {
            this._FindAllFiles_FindAllFiles();
        }
        #endregion

        #region _FindAllFiles_FindAllFiles
        /// <summary>
        /// Clears the list, then requests the folder with the path and the member fields. The reply
        /// is parsed under FIND_ALL_FILES in OnDownloadStringCompleted, where each member goes
        /// through _GetFileInfo.
        /// </summary>
        private void _FindAllFiles_FindAllFiles()
        {
            this.SetupWebClientAuthHeaders();

            m_vFindAllFiles.Clear();

            string sUrl = m_aUrls["res.folder"];

            sUrl = sUrl + "?path=" + m_sAppFolderName;
            sUrl += "&fields=members.name,members.id,members.mtime,members.size";
            this._DownloadString(new System.Uri(sUrl), "FIND_ALL_FILES");
        }
        #endregion
       
        #region _PushFile_AfterPrepare
        protected override void _PushFile_AfterPrepare()
        {
            this._PushFile_PushFile();
        }
        #endregion

        #region _PushFile_FindFile
        private void _PushFile_FindFile()
        {
        }
        #endregion

        #region _PushFile_PushFile
        private void _PushFile_PushFile()
        {
            // The file name is escaped, so characters such as spaces or '#' in m_sFileNameToPush
            // stay part of the name.
            string sUrl = m_aUrls["res.file"] + m_sANID + m_sAppFolderName + "/" + Uri.EscapeDataString(m_sFileNameToPush);
            // PUT writes the file at that name, replacing any file already there.
            m_aHttpRequest = _BeginHttpRequest(sUrl, "PUT");
            // The local path travels as async state; the body is written once the request stream
            // is available.
            m_aHttpRequest.BeginGetRequestStream(_SendFileDataCallback, m_sFileToPush);
        }
        /// <summary>
        /// Reads the whole local file, writes it to the request stream, then waits for the
        /// response. A failure here, such as a missing local file, ends the request and reports the
        /// push as failed with no CloudFile.
        /// </summary>
        private void _SendFileDataCallback(IAsyncResult aResult)
        {
            string sFilename = (string)aResult.AsyncState;

            try
            {
                using (Stream aStream = m_aHttpRequest.EndGetRequestStream(aResult))
                {
                    // The full file is held in memory; AllowWriteStreamBuffering also keeps a copy
                    // in the request.
                    byte[] aFileBytes = File.ReadAllBytes((string)aResult.AsyncState);
                    aStream.Write(aFileBytes, 0, aFileBytes.Length);
                }

                // The local path is passed on so the result can name the file.
                m_aHttpRequest.BeginGetResponse(_PushFileCallback, sFilename);
            }
            catch (Exception ex)
            {
                AsyncCompletedEventArgs aArgs = new AsyncCompletedEventArgs(ex, m_fCancelled && true, null);
                CloudPushFileAsyncCompletedEventArgs aAsyncArgs = new CloudPushFileAsyncCompletedEventArgs(null, aArgs);

                _FinishHttpRequest();

                this.OnPushFileCompleted(aAsyncArgs);
            }
        }
        /// <summary>
        /// Builds the result from the local file name and the server's Date header; size and
        /// revision id are not filled because the PUT reply is not parsed.
        /// </summary>
        private void _PushFileCallback(IAsyncResult aResult)
        {
            CloudPushFileAsyncCompletedEventArgs aAsyncArgs = null;

            try
            {
                HttpWebResponse aHttpResponse = (HttpWebResponse)m_aHttpRequest.EndGetResponse(aResult);
                string sFile = (string)aResult.AsyncState;

                DateTime dtModified;
                // A missing or unparsable Date header leaves DateTime.MinValue.
                DateTime.TryParse(aHttpResponse.Headers["Date"], out dtModified);
                aHttpResponse.Close();

                CloudFile aNewFile = new CloudFile()
                {
                    FileName = Path.GetFileName(sFile),
                    Modified = dtModified.ToUniversalTime()
                };
                aAsyncArgs = new CloudPushFileAsyncCompletedEventArgs(aNewFile);
            }
            catch (Exception ex)
            {
                AsyncCompletedEventArgs aArgs = new AsyncCompletedEventArgs(ex, m_fCancelled && true, null);
                aAsyncArgs = new CloudPushFileAsyncCompletedEventArgs(null, aArgs);
            }

            _FinishHttpRequest();

            this.OnPushFileCompleted(aAsyncArgs);
        }
        #endregion

        #region _PullFile_AfterPrepare
        protected override void _PullFile_AfterPrepare()
        {
            this._PullFile_PullFile();
        }
        #endregion

        #region _PullFile_PullFile
        /// <summary>
        /// GET on the escaped remote name; the local target path is passed as async state.
        /// </summary>
        public void _PullFile_PullFile()
        {
            string sUrl = m_aUrls["res.file"] + m_sANID + m_sAppFolderName + "/" + Uri.EscapeDataString(m_sFileNameToPull);
            m_aHttpRequest = _BeginHttpRequest(sUrl, "GET");
            m_aHttpRequest.BeginGetResponse(_PullFileCallback, m_sFileToPull);
        }
        /// <summary>
        /// Reads the whole body into memory first and creates the local file only after that, so an
        /// error mid-download leaves an existing local file untouched.
        /// </summary>
        private void _PullFileCallback(IAsyncResult aResult)
        {
            CloudPullFileAsyncCompletedEventArgs aAsyncArgs = null;

            try
            {
                HttpWebResponse aHttpResponse = (HttpWebResponse)m_aHttpRequest.EndGetResponse(aResult);

                // ContentLength is -1 when the server gives no length, so the fallback capacity is
                // used.
                int nFileSize = (int)aHttpResponse.ContentLength;
                if (nFileSize <= 0)
                {
                    // This is only the starting capacity; the MemoryStream grows as more data
                    // arrives.
                    nFileSize = 128000;
                }

                MemoryStream aStream = new MemoryStream(nFileSize);
                using (Stream aFile = aHttpResponse.GetResponseStream())
                {
                    // The body is copied in 128000-byte chunks until Read returns 0.
                    byte[] aBuffer = new byte[128000];
                    while (true)
                    {
                        int nBytesRead = aFile.Read(aBuffer, 0, aBuffer.Length);
                        if (nBytesRead == 0)
                            break;

                        aStream.Write(aBuffer, 0, nBytesRead);
                    }
                }
                aStream.Flush();
                // GetBuffer returns the whole internal array, which can be longer than the data;
                // with capacity 128000 and 5000 bytes read, only 5000 bytes are written, because
                // nTotalLength limits the write.
                byte[] aTotalBuffer = aStream.GetBuffer();
                int nTotalLength = (int)aStream.Length;
                aStream.Close();

                string sLocalFile = (string)aResult.AsyncState;

                // File.Create replaces an existing file of that name.
                using (Stream aFile = File.Create(sLocalFile))
                {
                    aFile.Write(aTotalBuffer, 0, nTotalLength);
                }

                aAsyncArgs = new CloudPullFileAsyncCompletedEventArgs(sLocalFile);
            }
            catch (Exception ex)
            {
                AsyncCompletedEventArgs aArgs = new AsyncCompletedEventArgs(ex, m_fCancelled && true, null);
                // On failure the event still carries the local path that was meant to be written.
                aAsyncArgs = new CloudPullFileAsyncCompletedEventArgs((string)aResult.AsyncState, aArgs);
            }

            _FinishHttpRequest();

            this.OnPullFileCompleted(aAsyncArgs);
        }
        #endregion

        #region _FindFileByName
        /// <summary>
        /// Looks up one file by name through the web client; the reply is parsed under FIND_FILE in
        /// OnDownloadStringCompleted, which passes its download URL and id to
        /// _FindFileByName_Finish.
        /// </summary>
        private void _FindFileByName(string sFilename)
        {
            this.SetupWebClientAuthHeaders();

            m_sFilenameToFind = sFilename;

            string sUrl = m_sRootUrl + "/drive/special/approot:/" + m_sFilenameToFind;
            m_sCurrentAction = "FIND_FILE";

            this._DownloadString(new System.Uri(sUrl), "FIND_FILE");
        }
        #endregion

        #region _FindFileByName_Finish
        private void _FindFileByName_Finish(string sId, string sDownloadUri)
        {
        }
        #endregion

        #region _DeleteFile_AfterPrepare
        protected override void _DeleteFile_AfterPrepare()
        {
            this._DeleteFile_DeleteFile();
        }
        #endregion

        #region _DeleteFile_DeleteFile
        private void _DeleteFile_DeleteFile()
        {
            // The escaped name keeps characters such as spaces or '#' in the path segment.
            string sUrl = m_aUrls["res.file"] + m_sANID + m_sAppFolderName + "/" + Uri.EscapeDataString(m_sFileNameToDelete);
            m_aHttpRequest = _BeginHttpRequest(sUrl, "DELETE");
            m_aHttpRequest.BeginGetResponse(_DeleteFileCallback, m_sFileNameToDelete);
        }
        /// <summary>
        /// On success the event carries the deleted name; on failure the exception text is placed
        /// where the name goes. Cancelled is false in both cases and the current State is the user
        /// state.
        /// </summary>
        private void _DeleteFileCallback(IAsyncResult aResult)
        {
            CloudDeleteFileAsyncCompletedEventArgs aAsyncArgs = null;

            try
            {
                HttpWebResponse aHttpResponse = (HttpWebResponse)m_aHttpRequest.EndGetResponse(aResult);
                aHttpResponse.Close();

                aAsyncArgs = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, new AsyncCompletedEventArgs(null, false, State));
            }
            catch (Exception ex)
            {
                aAsyncArgs = new CloudDeleteFileAsyncCompletedEventArgs(ex.ToString(), new AsyncCompletedEventArgs(ex, false, State));
            }

            _FinishHttpRequest();

            this.OnDeleteFileCompleted(aAsyncArgs);
        }
        #endregion

        #region _StoreTokens
        /// <summary>
        /// Stores "access&amp;refresh&amp;initial" encrypted under one setting, with the expiry
        /// under a separate key. The third field is what LoadCredential reads from index 2.
        /// </summary>
        protected override void _StoreTokens()
        {
            m_aSettings.SetValue(
                m_sSettingName,
                m_aCrypt.Encrypt(m_sAccessToken + "&" + m_sRefreshToken + "&" + m_sInitialRefreshToken));
            m_aSettings.SetDateTimeValue(m_sSettingName + "_AccessTokenExpires", m_dtAccessTokenExpires);
        }
        #endregion

        #region DeleteCredentials
        /// <summary>
        /// Clears every stored secret and sets the state to Null, so the next use has to sign in
        /// again.
        /// </summary>
        public override void DeleteCredentials()
        {
            DeleteTokenSecret();
            State = CloudState.Null;
        }
        #endregion

        #region DeleteTokenSecret
        /// <summary>
        /// Deletes both the encrypted and the plain keys, so the constructor finds nothing to
        /// migrate on the next start. m_sInitialRefreshToken goes back to "" because
        /// HandleCheckForAccessToken reads its Length.
        /// </summary>
        public override void DeleteTokenSecret()
        {
            m_aSettings.DeleteValue(m_sSettingName);
            m_aSettings.DeleteValue(m_sSettingName + "_AccessTokenExpires");
            m_aSettings.DeleteValue("Magenta_AccessAuth");
            m_aSettings.DeleteValue("Magenta_AccessApp");
            m_aSettings.DeleteValue("Magenta_ANID");
            m_aSettings.DeleteValue("Magenta_EMailAddress");
            m_aSettings.DeleteValue("Magenta_AppPassword");
            m_sANID = null;
            m_sEMail = null;
            m_sAppPassword = null;
            m_sInitialRefreshToken = "";
            m_aCredential = null;
        }
        #endregion

        #region LoadCredential
        /// <summary>
        /// After the base call, the third field of the stored token string becomes the initial
        /// refresh token; the array therefore needs at least three items, as written by
        /// _StoreTokens.
        /// </summary>
        protected override void LoadCredential(string[] vsClientCredentials)
        {
            base.LoadCredential(vsClientCredentials);
            m_sInitialRefreshToken = vsClientCredentials[2];
        }
        #endregion

        #region OnUploadStringCompleted
        /// <summary>
        /// Handles web client upload replies by the action name passed as user state:
        /// CREATE_APP_FOLDER resumes the pending operation and DELETE_FILE raises the delete event.
        /// Other actions leave this method without any effect.
        /// </summary>
        protected override void OnUploadStringCompleted(object sender, System.Net.UploadStringCompletedEventArgs e)
        {
            AsyncCompletedEventArgs aAsyncArgs = null;
            string sAction = e.UserState.ToString();

            try
            {
                if (sAction == "CREATE_APP_FOLDER")
                {
                    _OnFolderCreated();
                }
                else if (sAction == "DELETE_FILE")
                {
                    CloudDeleteFileAsyncCompletedEventArgs aDelArgs = null;
                    aDelArgs = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, e);
                    // The state is reset before the event so a handler can start the next
                    // operation.
                    State = CloudState.Authorized;

                    OnDeleteFileCompleted(aDelArgs);
                    return;
                }
            }
            catch (Exception ex)
            {
                // An exception becomes error args and is reported through OnCancelledComplete
                // according to the state.
                System.Console.WriteLine(ex.Message);
                aAsyncArgs = new AsyncCompletedEventArgs(ex, false, e.UserState);
            }

            if (aAsyncArgs != null)
            {
                OnCancelledComplete(aAsyncArgs);
            }
        }
        #endregion

        #region OnDownloadStringCompleted
        /// <summary>
        /// Handles web client download replies by the action name passed to _DownloadString. Each
        /// JSON branch reads the reply text from e.Result; any exception, including a missing key,
        /// is turned into error args and reported through OnCancelledComplete.
        /// </summary>
        protected override void OnDownloadStringCompleted(object sender, System.Net.DownloadStringCompletedEventArgs e)
        {
            AsyncCompletedEventArgs aAsyncArgs = null;
            string sAction = e.UserState.ToString();

            try
            {
                // Continues the operation named by m_nState once the app folder was found.
                if (sAction == "FIND_APP_FOLDER")
                {
                    if (m_nState == CloudState.FindingAllFiles)
                    {
                        this._FindAllFiles_FindAllFiles();
                    }
                    else if (m_nState == CloudState.PushingFile)
                    {
                        this._PushFile_FindFile();
                    }
                    else if (m_nState == CloudState.PullingFile)
                    {
                        this._FindFileByName(Path.GetFileName(m_sFileToPull));
                    }
                }
                else if (sAction == "MAGENTACLOUD_USERINFO")
                {
                    // The OCS reply has the shape {"ocs":{"data":{...}}}; a missing "ocs" or
                    // "data" throws and ends in the catch block.
                    JsonValue aResult = new JsonParser(e.Result).Parse();
                    Dictionary<string, JsonValue> vRoot = (Dictionary<string, JsonValue>)aResult.Value;
                    Dictionary<string, JsonValue> vOcs = (Dictionary<string, JsonValue>)vRoot["ocs"].Value;
                    Dictionary<string, JsonValue> vData = (Dictionary<string, JsonValue>)vOcs["data"].Value;

                    // A key that is absent keeps the value already held, so the setting written
                    // below may combine old and new parts.
                    if (vData.ContainsKey("id"))
                    {
                        m_sANID = vData["id"].ValueAsString;
                    }
                    if (vData.ContainsKey("email"))
                    {
                        m_sEMail = vData["email"].ValueAsString;
                    }
                    m_aSettings.SetValue("Magenta_AccessAuth", m_aCrypt.Encrypt(m_sANID + "&" + m_sEMail));
                    AppBase.AppBase.Singleton.Logging.Message("Writing Magenta_AccessAuth");

                    // Only null counts as unknown here; an empty password goes to the branch below
                    // instead of being fetched.
                    if (m_sAppPassword == null)
                    {
                        m_aWebClient.Headers[HttpRequestHeader.UserAgent] = "Quatetec Password Manager/" + "22.3";
                        m_aWebClient.Headers[HttpRequestHeader.Accept] = "application/json";
                        m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_sAccessToken;

                        this._DownloadString(new System.Uri(m_aUrls["res.getapppassword"]), "MAGENTACLOUD_GETAPPPASSWORD");
                    }
                    else if (m_nState != CloudState.Authorizing)
                    {
                        // The app password is known already, so the pending operation goes on.
                        _StoreTokens();
                        _Prepare_Finish();
                    }
                }
                else if (sAction == "MAGENTACLOUD_GETAPPPASSWORD")
                {
                    JsonValue aResult = new JsonParser(e.Result).Parse();
                    Dictionary<string, JsonValue> vRoot = (Dictionary<string, JsonValue>)aResult.Value;
                    Dictionary<string, JsonValue> vOcs = (Dictionary<string, JsonValue>)vRoot["ocs"].Value;
                    Dictionary<string, JsonValue> vData = (Dictionary<string, JsonValue>)vOcs["data"].Value;

                    // Without "apppassword" in the reply, m_sAppPassword keeps its previous value.
                    if (vData.ContainsKey("apppassword"))
                    {
                        m_sAppPassword = vData["apppassword"].ValueAsString;
                    }
                    // The WebDAV credential is rebuilt from the new password so later requests use
                    // it.
                    if (m_sEMail != null &&
                        m_sAppPassword != null)
                    {
                        m_aCredential = _MakeCredentials(
                            m_sEMail,
                            m_sAppPassword,
                            "");
                    }
                    // Written encrypted, the same form the constructor reads.
                    m_aSettings.SetValue("Magenta_AccessApp", m_aCrypt.Encrypt(m_sAppPassword));
                    AppBase.AppBase.Singleton.Logging.Message("Writing Magenta_AccessApp");

                    _StoreTokens();

                    // During authorization the sign-in flow is completed; otherwise the operation
                    // that was waiting for the password goes on.
                    _SetAuthState(OAuthState.Authorized);
                    if (m_nState == CloudState.Authorizing)
                    {
                        _Auth_Finish(e, true);
                    }
                    else
                    {
                        _Prepare_Finish();
                    }
                }
                else if (sAction == "FIND_ALL_FILES")
                {
                    // The JSON listing has a "members" array; each entry goes through
                    // _GetFileInfo, and entries it returns null for are skipped. m_vFindAllFiles
                    // was cleared when the request was sent.
                    CloudFindAllFilesAsyncCompletedEventArgs aEventArgs = null;

                    JsonValue aResult = new JsonParser(e.Result).Parse();
                    Dictionary<string, JsonValue> vRoot = (Dictionary<string, JsonValue>)aResult.Value;
                    JsonValue aMembers = vRoot["members"];

                    foreach (JsonValue aFileObject in aMembers.ValueAsArray)
                    {
                        string sFileName = ((Dictionary<string, JsonValue>)aFileObject.Value)["name"].ValueAsString;

                        CloudFile aFile = _GetFileInfo(aFileObject);

                        if (aFile != null)
                        {
                            m_vFindAllFiles.Add(aFile);
                        }
                    }

                    aEventArgs = new CloudFindAllFilesAsyncCompletedEventArgs(m_vFindAllFiles.ToArray(), e);
                    // State is reset before the event so a listener can start the next operation.
                    State = CloudState.Authorized;

                    this.OnFindAllFilesCompleted(aEventArgs);
                }
                else if (sAction == "FIND_FILE")
                {
                    // Reads the download URL and id from the reply and hands them to
                    // _FindFileByName_Finish.
                    JsonValue aResult = new JsonParser(e.Result).Parse();
                    Dictionary<string, JsonValue> vRoot = (Dictionary<string, JsonValue>)aResult.Value;
                    string sDownloadUri = vRoot["@content.downloadUrl"].ValueAsString;
                    string sId = vRoot["id"].ValueAsString;

                    this._FindFileByName_Finish(sId, sDownloadUri);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                aAsyncArgs = new AsyncCompletedEventArgs(ex, false, e.UserState);
            }


            // Set only in the catch block above, so a handled reply raises nothing here.
            if (aAsyncArgs != null)
            {
                OnCancelledComplete(aAsyncArgs);
            }
        }
        #endregion

        #region _MakeCredentials
        /// <summary>
        /// Returns null when user name or password is null or empty; the domain is used only when
        /// non-empty, and the callers shown pass "".
        /// </summary>
        private static NetworkCredential _MakeCredentials(string sUserName, string sPassword, string sDomain)
        {
            NetworkCredential aCredentials = null;
            if (sUserName != null && sUserName != "" && sPassword != null && sPassword != "")
            {
                if (sDomain != null && sDomain != "")
                {
                    aCredentials = new NetworkCredential(sUserName, sPassword, sDomain);
                }
                else
                {
                    aCredentials = new NetworkCredential(sUserName, sPassword);
                }
            }

            return aCredentials;
        }
        #endregion

        #region _BeginHttpRequest
        /// <summary>
        /// Creates the request without sending it, so callers can add headers such as Depth before
        /// BeginGetResponse or BeginGetRequestStream. Buffering lets HttpWebRequest resend a body
        /// when the server answers the first try with an authentication challenge.
        /// </summary>
        private HttpWebRequest _BeginHttpRequest(string sUrl, string sMethod)
        {
            HttpWebRequest aHttpRequest = (HttpWebRequest)HttpWebRequest.Create(sUrl);
            aHttpRequest.ProtocolVersion = HttpVersion.Version11;
            aHttpRequest.Method = sMethod;
            aHttpRequest.Credentials = m_aCredential;
            aHttpRequest.AllowWriteStreamBuffering = true;
            // User agent is the app base name and build from the app singleton.
            aHttpRequest.UserAgent = AppBase.AppBase.Singleton.Manifest.AppBaseName + "/" + AppBase.AppBase.Singleton.AppBuild;
            return aHttpRequest;
        }
        #endregion

        #region _FinishHttpRequest
        /// <summary>
        /// Must run before a completion event is raised: it frees m_aHttpRequest for the next
        /// operation and puts the state back to Authorized.
        /// </summary>
        private void _FinishHttpRequest()
        {
            m_aHttpRequest = null;
            m_fCancelled = false;
            this.State = CloudState.Authorized;
        }
        #endregion

        #region OnCancelledComplete
        /// <summary>
        /// Turns an error from the web client path into the completion event of the operation that
        /// was running. The state is read first and then reset to the auth state, so handlers see
        /// an idle client; states with no matching event, such as DeletingFile, go to the base
        /// class.
        /// </summary>
        protected override void OnCancelledComplete(System.ComponentModel.AsyncCompletedEventArgs aAsyncArgs)
        {
            CloudState nState = State;
            State = GetAuthState();
            EventArgs aEventArgs = null;

            switch (nState)
            {
                case CloudState.FindingAllFiles:
                    {
                        aEventArgs = new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs);
                        break;
                    }
                case CloudState.PullingFile:
                    {
                        // The pull event carries the local target path even on failure.
                        aEventArgs = new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, aAsyncArgs);
                        break;
                    }
                case CloudState.PushingFile:
                    {
                        aEventArgs = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs);
                        break;
                    }
            }

            if (aEventArgs != null)
            {
                switch (nState)
                {
                    case CloudState.FindingAllFiles:
                        {
                            OnFindAllFilesCompleted(aEventArgs as CloudFindAllFilesAsyncCompletedEventArgs);
                            break;
                        }
                    case CloudState.PullingFile:
                        {
                            OnPullFileCompleted(aEventArgs as CloudPullFileAsyncCompletedEventArgs);
                            break;
                        }
                    case CloudState.PushingFile:
                        {
                            OnPushFileCompleted(aEventArgs as CloudPushFileAsyncCompletedEventArgs);
                            break;
                        }
                }
            }
            else
            {
                base.OnCancelledComplete(aAsyncArgs);
            }
        }
        #endregion

        #region BuildAuthorizationUrl
        /// <summary>
        /// Appends display=x-mobile to the base URL so the sign-in page is shown in its mobile
        /// layout.
        /// </summary>
        public override string BuildAuthorizationUrl()
        {
            string sAuthorizationUrl = base.BuildAuthorizationUrl();
            sAuthorizationUrl += "&display=x-mobile";
            return sAuthorizationUrl;
        }
        #endregion

        #region HandleCheckForAccessToken
        /// <summary>
        /// Acts on the scope key given by the caller. "userinfo" stores the refresh token and posts
        /// a refresh, "magentacloud" posts a refresh only once the stored expiry has passed,
        /// "magentacloud_userinfo" stores the tokens and may fetch user info, and any other key
        /// only stores token and expiry. True means no further reply is pending from this call,
        /// except in the "magentacloud" branch, where true follows a posted refresh.
        /// </summary>
        protected override bool HandleCheckForAccessToken(string sAccessToken, string sRefreshToken, DateTime dtAccessTokenExpires, string sScope)
        {
            // Sequence of refresh stuff: 
            // 1. first refresh for scope "userinfo"
            // 2. second refresh for scope "magentacloud"
            // 3. finish 
            if (sScope == "userinfo")
            {
                AppBase.AppBase.Singleton.Logging.Message("*** HandleCheckForAccessToken - scope: " + sScope);

                // Only the first refresh token is kept as the initial one; later calls do not
                // replace it.
                if (m_sInitialRefreshToken.Length == 0)
                {
                    m_sInitialRefreshToken = sRefreshToken;
                }
                m_sRefreshToken = sRefreshToken;

                Dictionary<string, string> postParameters = new Dictionary<string, string>();
                postParameters["client_id"] = m_sClientId;
                postParameters["grant_type"] = "refresh_token";
                m_sRefreshToken = sRefreshToken;
                postParameters["refresh_token"] = sRefreshToken;
                // Asks for the cloud scope together with the same claim name set in the
                // constructor; the reply comes back under REFRESH_TOKEN.
                postParameters["scope"] = "magentacloud";
                postParameters["claims"] = "{\"id_token\":{\"urn:telekom.com:all\":null}}";
                postParameters["redirect_uri"] = m_sRedirectUrl;

                // The token endpoint expects a form-encoded body, which WebHelper.GetQueryString
                // builds from the dictionary.
                m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                _UploadString(
                    new System.Uri(m_aUrls["authnz.oauth2.tokens"]),
                    "POST",
                    WebHelper.GetQueryString(postParameters),
                    "REFRESH_TOKEN");
            }
            else if (sScope == "magentacloud")
            {
                AppBase.AppBase.Singleton.Logging.Message("*** HandleCheckForAccessToken - scope: " + sScope);
                // This tests the stored expiry field, not the dtAccessTokenExpires argument; a
                // token still valid returns false without any request.
                if (m_dtAccessTokenExpires > DateTime.Now)
                {
                    AppBase.AppBase.Singleton.Logging.Message("*** token not expired yet, skipping REFRESH_TOKEN");
                    return false;
                }

                m_sRefreshToken = sRefreshToken;

                Dictionary<string, string> postParameters = new Dictionary<string, string>();
                postParameters["client_id"] = m_sClientId;
                postParameters["grant_type"] = "refresh_token";
                m_sRefreshToken = sRefreshToken;
                postParameters["refresh_token"] = sRefreshToken;
                postParameters["scope"] = "magentacloud";

                m_aWebClient.Headers[HttpRequestHeader.Accept] = "application/json";
                m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

                _UploadString(
                    new System.Uri(m_aUrls["authnz.oauth2.tokens"]),
                    "POST",
                    WebHelper.GetQueryString(postParameters),
                    "REFRESH_TOKEN");

                return true;
            }
            else if (sScope == "magentacloud_userinfo")
            {
                AppBase.AppBase.Singleton.Logging.Message("*** HandleCheckForAccessToken - scope: " + sScope);
                // The tokens from the caller become current before any request uses them.
                m_sAccessToken = sAccessToken;
                m_dtAccessTokenExpires = dtAccessTokenExpires;
                m_sRefreshToken = sRefreshToken;

                // The user info call runs only when ANID (null or empty) or e-mail is unknown. Its
                // reply goes on from there, so false is returned. Otherwise nothing is started here.
                if (m_sANID == null || m_sANID.Length == 0 || m_sEMail == null)
                {
                    // The user info reply is handled under MAGENTACLOUD_USERINFO in
                    // OnDownloadStringCompleted.
                    m_aWebClient.Headers[HttpRequestHeader.Accept] = "application/json";

                m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_sAccessToken;
                this._DownloadString(new System.Uri(m_aUrls["res.userinfo"]), "MAGENTACLOUD_USERINFO");
                    return false;
                }

                // Account id and e-mail are both known, so nothing is fetched.
                return true;
            }
            else
            {
                AppBase.AppBase.Singleton.Logging.Message("*** HandleCheckForAccessToken - unknown scope... " + sScope);
                // The unknown-scope case stores access token and expiry but leaves the refresh
                // token unchanged.
                m_sAccessToken = sAccessToken;
                m_dtAccessTokenExpires = dtAccessTokenExpires;
                return true;
            }

            return false;
        }
        #endregion

        #region OnUploadDataCompleted
        /// <summary>
        /// Finishes a web client data upload as a push. Errors and cancellation are logged and
        /// reported with the raw args; an UPLOAD_FILE reply is parsed as JSON into a CloudFile
        /// through _GetFileInfo.
        /// </summary>
        protected override void OnUploadDataCompleted(object sender, System.Net.UploadDataCompletedEventArgs e)
        {
            CloudPushFileAsyncCompletedEventArgs aEventArgs = null;
            if (e.Cancelled ||
                e.Error != null ||
                e.Result == null
                )
            {
                if (e.Error != null)
                {
                    {
                        System.Console.WriteLine("Error on UploadData: " + e.Error.Message + " " + e.UserState);
                        AppBase.AppBase.Singleton.Logging.Message("Error on UploadData: " + e.Error.Message + " " + e.UserState);
                        // Reading e.Result while Error is set throws a TargetInvocationException
                        // whose inner exception is that error; the catch uses it to reach the
                        // server response and reads its body to the end.
                        try
                        {
                            byte[] vResult = e.Result;
                            string sResult = vResult.ToString();
                        }
                        catch (System.Reflection.TargetInvocationException ex)
                        {
                            WebException aWebException = ex.InnerException as WebException;
                            WebResponse aResponse = (aWebException != null) ? aWebException.Response : null;
                            if (aResponse != null)
                            {
                                Stream aStream = aResponse.GetResponseStream();
                                if (aStream != null)
                                {
                                    using (StreamReader sr = new StreamReader(aStream))
                                    {
                                        sr.ReadToEnd();
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    System.Console.WriteLine("UploadData cancelled");
                }
                // The original args are passed on, so the event keeps their Error and Cancelled
                // values.
                aEventArgs = new CloudPushFileAsyncCompletedEventArgs(null, e);
            }
            else
            {
                string sAction = e.UserState.ToString();

                AppBase.AppBase.Singleton.Logging.Message(sAction, false);
                AppBase.AppBase.Singleton.Logging.Message(e.Result.ToString(), false);

                if (sAction == "UPLOAD_FILE")
                {
                    try
                    {
                        // The reply bytes are decoded as UTF-8 before parsing; a parse failure
                        // becomes error args with no CloudFile.
                        JsonValue aResult = JsonValue.Parse(Encoding.UTF8.GetString(e.Result));
                        Dictionary<string, JsonValue> j = (Dictionary<string, JsonValue>)aResult.Value;
                        aEventArgs = new CloudPushFileAsyncCompletedEventArgs(_GetFileInfo(aResult), e);
                    }
                    catch (Exception ex)
                    {
                        AsyncCompletedEventArgs aErr = new AsyncCompletedEventArgs(ex, false, e.UserState);
                        aEventArgs = new CloudPushFileAsyncCompletedEventArgs(null, aErr);
                    }
                }
            }

            // State is reset before the event so a listener can start another operation.
            State = GetAuthState();
            OnPushFileCompleted(aEventArgs);
        }
        #endregion

        #region OnDownloadFileCompleted
        /// <summary>
        /// Handles a web client file download, whose user state is a two-string array: the temp
        /// path and the final local path. The file is moved into place only on success.
        /// </summary>
        protected override void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            string[] aArgs = (string[])e.UserState;

            string sTempFile = aArgs[0];
            string sLocalFile = aArgs[1];

            // File.Move fails if the target exists, so the old file is deleted first. File.Delete
            // raises no error when the file is missing. A failed download removes only the temp file.
            if (e.Cancelled || e.Error != null)
            {
                File.Delete(sTempFile);
            }
            else
            {
                File.Delete(sLocalFile);
                File.Move(sTempFile, sLocalFile);
            }

            State = GetAuthState();
            // The event carries m_sFileToPull, not the paths from the user state.
            OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, e));
        }
        #endregion

        #region _GetFileInfo
        /// <summary>
        /// Maps one JSON member to a CloudFile: name, size, mtime and id. A missing field or a
        /// failed cast makes it return null, which callers skip. A non-numeric mtime gives
        /// DateTime.MinValue, while an mtime beyond Int32 throws OverflowException, which the outer
        /// catch turns into null.
        /// </summary>
        private static CloudFile _GetFileInfo(JsonValue aFileObject)
        {
            try
            {
                CloudFile aFile = new CloudFile();

                aFile.FileName = aFileObject["name"].ValueAsString;
                // The name is passed through UrlQueryParam.PercentDecode before it is used.
                aFile.FileName = UrlQueryParam.PercentDecode(aFile.FileName);
                // The JSON number is cast to int, so any fractional part is dropped.
                aFile.FileSize = (int)aFileObject["size"].ValueAsNumber;
                string sDateTime = aFileObject["mtime"].ValueAsString;
                try
                {
                    // The mtime string is converted to an integer and then to a DateTime by
                    // TimeHelper.GetDateTime.
                    aFile.Modified = TimeHelper.GetDateTime(Convert.ToInt32(sDateTime), false);
                }
                catch (FormatException ex)
                {
                    aFile.Modified = DateTime.MinValue;
                }
                // The member id serves as the revision id.
                aFile.RevisionID = aFileObject["id"].ValueAsString;

                return aFile;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        #endregion

    }
}
