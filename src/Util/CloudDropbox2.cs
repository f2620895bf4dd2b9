/*
 * Connects the app's OAuth2 cloud service base to the Dropbox HTTP API. It adds a PKCE code
 * challenge to authorization, sends the client credentials as Basic auth on token refresh, and
 * uses a bearer token to list, upload, download and delete files. Each operation's _AfterPrepare
 * hook builds a request on the shared m_aWebClient and starts it with a string tag or state array.
 * The matching completion handler reads that tag, parses the JSON reply into CloudFile objects,
 * resets State from whether an access token is held, and raises the base class's completion event.
 * Because every request shares one web client, headers such as Dropbox-API-Arg are set or removed
 * before each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ComponentModel;
using Quatetec.AppBase;
using System.Text;
using System.IO;
using Quatetec.Helper;

namespace Quatetec.Util
{
    /// <summary>
    /// Reads fields that OAuth2CloudService provides, such as m_aWebClient, m_aUrls and the file
    /// names and paths to push, pull or delete, which the hooks use when they build each request.
    /// </summary>
    public class CloudDropbox2 : OAuth2CloudService
    {
        // https://developers.dropbox.com/oauth-guide

        private string m_sRootUrl = "https://api.dropboxapi.com/";
        protected string m_sApiKey = "YOUR_DROPBOX_APP_KEY";

        // Use MIME boundaries for strings upload
        private string _boundary = DateTime.Now.Ticks.ToString("x");
        

        /// <summary>
        /// Empties the requested scope and discovery URL, fills the endpoint table, and registers
        /// the custom-scheme redirect used after sign-in.
        /// </summary>
        public CloudDropbox2(string sClientId, string sClientSecret)
            : base("Dropbox2", "Dropbox", sClientId, sClientSecret, true, false)
        {
            m_sRequestedScope = "";
            m_sDiscoveryUrl = "";
            SetUrls();
            // BuildAuthorizationUrl below still adds its own code challenge whatever this flag is.
            m_bUseCodeVerifier = false;
            this.SetRedirectUrl("quatetec.mobileprivacy://CloudActivity", "", "");
        }

        /// <summary>
        /// The authorize and token entries serve the base sign-in flow, and _PushFile_PushFile
        /// reads res.upload; the empty sign-out entry means there is no sign-out endpoint.
        /// </summary>
        protected override void SetUrls()
        {
            m_aUrls["authnz.oauth2.authorize"] = "https://www.dropbox.com/oauth2/authorize";
            m_aUrls["authnz.oauth2.tokens"] = m_sRootUrl + "oauth2/token";
            m_aUrls["authnz.signout"] = "";
            m_aUrls["res.folder"] = m_sRootUrl + "/drive/special/";
            m_aUrls["res.upload"] = "https://content.dropboxapi.com/2/files/upload";
        }

        /// <summary>
        /// Asks for offline access so the token reply includes a refresh token. Each call creates a
        /// new verifier and sends its S256 hash, keeping the verifier in m_sCodeVerifier for the
        /// code exchange. Calling this twice replaces the verifier, so only a code from the latest
        /// URL can be redeemed.
        /// </summary>
        public override string BuildAuthorizationUrl()
        {
            string sURL = base.BuildAuthorizationUrl() + "&token_access_type=offline";
            m_sCodeVerifier = CreateCodeVerifier();
            string sCodeChallenge = GetCodeVerifierHash(m_sCodeVerifier);
            sURL = sURL
                    + "&code_challenge=" + sCodeChallenge
                    + "&code_challenge_method=S256";
            return sURL;
        }

        /// <summary>
        /// The client id and secret go into a Basic Authorization header as base64 of 'id:secret',
        /// so client_id is removed from the form body. These headers stay on the shared client
        /// until a later request overwrites them.
        /// </summary>
        protected override void ExtendRefreshTokenParams(Dictionary<string, string> postParameters)
        {
            string sAuthBasic = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(m_sClientId + ":" + m_sClientSecret));
            m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Basic " + sAuthBasic;
            m_aWebClient.Headers["Content-Type"] = "application/x-www-form-urlencoded";
            postParameters.Remove("client_id");
        }

        /// <summary>
        /// Sends the verifier whose hash went out in BuildAuthorizationUrl, which the PKCE code
        /// exchange needs.
        /// </summary>
        protected override void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters)
        {
            postParameters["code_verifier"] = m_sCodeVerifier;
        }

        protected override string GetAccessTokenFromUri(string sUri)
        {
            string sParameters = sUri.Substring(sUri.IndexOf('#') + 1);
            Dictionary<string, string> vQueryString = WebHelper.ParseQueryStringDictionary(sParameters);
            if (vQueryString.ContainsKey("access_token"))
            {
                return vQueryString["access_token"];
            }
            return "";
        }

        /// <summary>
        /// Only the presence of a token counts, so a non-empty token that has expired still reports
        /// Authorized.
        /// </summary>
        protected override CloudState GetAuthState()
        {
            if (m_sAccessToken != "")
                return CloudState.Authorized;
            else
                return CloudState.Null;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Runs before every request because the shared client's Authorization header may have been
        /// replaced by the refresh step.
        /// </summary>
        protected override void SetupWebClientAuthHeaders()
        {
            m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_sAccessToken;
        }

		protected override void _FindAllFiles_AfterPrepare()
        {
            _FindAllFiles_FindAllFiles();
        }

        /// <summary>
        /// Pages through the root folder listing. A null cursor starts list_folder and clears the
        /// collected files; a cursor from the previous reply calls list_folder/continue.
        /// OnUploadStringCompleted receives each page under FIND_ALL_FILES and calls this again
        /// while has_more is true.
        /// </summary>
        private void _FindAllFiles_FindAllFiles(string sCursor = null)
        {
            SetupWebClientAuthHeaders();
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
            // Removes any leftover upload or download argument header so it is not sent with this
            // JSON call.
            m_aWebClient.Headers.Remove("Dropbox-API-Arg");

            string sUrl = m_sRootUrl + ((sCursor == null) ? "2/files/list_folder" : "2/files/list_folder/continue");

            string sData;
            if (sCursor == null)
            {
                // An empty path lists the root without recursion, so the contents of subfolders
                // are not returned.
                sData = "{ \"path\": \"\", \"recursive\": false, \"include_media_info\": false, \"include_deleted\": false, \"include_has_explicit_shared_members\": false }";
                m_vFindAllFiles.Clear();
            }
            else
            {
                sData = "{ \"cursor\": \"" + sCursor + "\" }";
            }
            _UploadString(new Uri(sUrl), "POST", sData, "FIND_ALL_FILES");
        }

		protected override void _PushFile_AfterPrepare()
        {
            _PushFile_PushFile();
        }

        /// <summary>
        /// The upload arguments travel as JSON in the Dropbox-API-Arg header and the file bytes
        /// form the body. Overwrite mode replaces a file at the same path, and mute turns off the
        /// user notification.
        /// </summary>
        private void _PushFile_PushFile()
        {
            AppBase.AppBase.Singleton.Logging.Message($"Dropbox2._PushFile File:'{m_sFileToPush}'");

            string sFilenameEscaped = WebHelper.JsonEscapeString(m_sFileNameToPush);
            // The local modification time is sent as client_modified, which _GetFileInfo later
            // reads back from listings and upload replies.
            var sModified = JsonParser.DateTimeToString(m_tFileToPushModified, false);

            string sData = "{ \"path\": \"/" + sFilenameEscaped + "\", \"client_modified\": \"" + sModified + "\", \"mode\": \"overwrite\", \"autorename\": false, \"mute\": true }";
            string sUrl = m_aUrls["res.upload"];

            // The whole file is read into memory and copied into a MemoryStream whose array
            // becomes the request body; a missing file throws here.
            byte[] vPayload = File.ReadAllBytes(m_sFileToPush);
            MemoryStream aPayload = new MemoryStream();
            System.IO.BinaryWriter writer = new System.IO.BinaryWriter(aPayload);
            writer.Write(vPayload);

            SetupWebClientAuthHeaders();
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
            m_aWebClient.Headers["Dropbox-API-Arg"] = sData;
            
            // OnUploadDataCompleted receives the result under the UPLOAD_FILE tag.
            _UploadData(new Uri(sUrl), "POST", aPayload.ToArray(), "UPLOAD_FILE");
        }

		protected override void _PullFile_AfterPrepare()
        {
            _PullFile_PullFile();
        }

        /// <summary>
        /// Downloads into a temporary file and passes both paths as user state, so
        /// OnDownloadFileCompleted replaces the target only after a successful transfer.
        /// </summary>
        public void _PullFile_PullFile()
        {
            // An empty name or path ends the request at once: the pull-completed event is raised
            // with a FILE_NOT_FOUND error and Dropbox is not called.
            if (m_sFileNameToPull == "" || m_sFileToPull == "")
            {
                Exception aEx = new Exception("File not found ");
                OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull,
                    new AsyncCompletedEventArgs(aEx, false, "FILE_NOT_FOUND")));
                return;
            }

            // The leading slash is added before escaping; for the name a.wlt the header becomes {
            // "path": "/a.wlt" }.
            string sData = "{ \"path\": \"" + WebHelper.JsonEscapeString("/" + m_sFileNameToPull) + "\" }";

            SetupWebClientAuthHeaders();
            m_aWebClient.Headers["Dropbox-API-Arg"] = sData;

            string sTempFile = Path.GetTempFileName();
            m_sCurrentAction = "DOWNLOAD_FILE";
            string sUrl = "https://content.dropboxapi.com/2/files/download";
            _DownloadFile(new Uri(sUrl), sTempFile, new string[] { sTempFile, m_sFileToPull });
        }

        protected override void _DeleteFile_AfterPrepare()
        {
            _DeleteFile_DeleteFile(m_sFileNameToDelete);
        }

        /// <summary>
        /// Uses the same guard as pulling: an empty name reports FILE_NOT_FOUND without sending a
        /// request.
        /// </summary>
        private void _DeleteFile_DeleteFile(string sFilename)
        {
            if (sFilename == "")
            {
                Exception aEx = new Exception("File not found");
                OnDeleteFileCompleted(new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete,
                    new AsyncCompletedEventArgs(aEx, false, "FILE_NOT_FOUND")));
                return;
            }

            string sData = "{ \"path\": \"" + WebHelper.JsonEscapeString("/" + sFilename) + "\" }";

            SetupWebClientAuthHeaders();
            m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
            m_aWebClient.Headers.Remove("Dropbox-API-Arg");

            // The tag is stored and also passed as user state so OnUploadStringCompleted can route
            // the reply.
            m_sCurrentAction = "DELETE_FILE";
            string sUrl = "https://api.dropboxapi.com/2/files/delete_v2";
            _UploadString(new Uri(sUrl), "POST", sData, m_sCurrentAction);
        }

        /// <summary>
        /// Routes replies by the user-state tag. A FIND_ALL_FILES page either requests the next
        /// page and returns without an event or, on the last page, reports every collected file.
        /// Any exception, including the one e.Result throws when the request failed, is logged and
        /// becomes a cancel event with a recomputed auth state.
        /// </summary>
        protected override void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
        {
            AsyncCompletedEventArgs cancelEvent = null;
            string sAction = e.UserState.ToString();
            try
            {
                if (sAction == "FIND_ALL_FILES")
                {
                    CloudFindAllFilesAsyncCompletedEventArgs aFindAllFilesArgs = null;
                    Dictionary<string, JsonValue> oResult = new JsonParser(e.Result).Parse().Value as Dictionary<string, JsonValue>;
                    // https://www.dropbox.com/developers/documentation/http/documentation#files-list_folder
                    foreach (JsonValue oEntry in oResult["entries"].ValueAsArray)
                    {
                        Dictionary<string, JsonValue> oFile = oEntry.Value as Dictionary<string, JsonValue>;
                        string sName = oFile["name"].ValueAsString;
                        bool bIsWallet_wlt = sName.EndsWith(".wlt");
                        bool bIsWallet_spm = sName.EndsWith(".spm");
                        // Entries that _GetFileInfo cannot read come back as null and are skipped.
                        CloudFile aCloudFile = _GetFileInfo(oEntry);
                        if (aCloudFile != null)
                        {
                            m_vFindAllFiles.Add(aCloudFile);
                        }
                    }
                    // Check for additional pages
                    if ((oResult.ContainsKey("has_more")) && (oResult["has_more"].ValueAsBoolean))
                    {
                        string sCursor = oResult["cursor"].ValueAsString;
                        _FindAllFiles_FindAllFiles(sCursor);
                        return;
                    }
                    aFindAllFilesArgs = new CloudFindAllFilesAsyncCompletedEventArgs(m_vFindAllFiles.ToArray(), e);
                    State = CloudState.Authorized;

                    // Notify
                    OnFindAllFilesCompleted(aFindAllFilesArgs);
                    return;
                }
                else if (sAction == "DELETE_FILE")
                {
                    CloudDeleteFileAsyncCompletedEventArgs aDeleteFileArgs = null;
                    // The delete reply body is not parsed; the outcome travels in the event args
                    // e.
                    aDeleteFileArgs = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, e);

                    State = CloudState.Authorized;

                    // Notify
                    OnDeleteFileCompleted(aDeleteFileArgs);
                    return;
                }
            }
            catch (Exception ex)
            {
                AppBase.AppBase.Singleton.Logging.Exception(ex, "OnUploadStringComplete", true);
                State = GetAuthState();
                cancelEvent = new AsyncCompletedEventArgs(ex, false, e?.UserState);
            }
            if (cancelEvent != null)
                OnCancelledComplete(cancelEvent);
        }

        protected override void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            AsyncCompletedEventArgs cancelEvent = null;
            string sAction = e.UserState.ToString();
            if (cancelEvent != null)
                OnCancelledComplete(cancelEvent);
        }

        /// <summary>
        /// On cancel, error or a null result, logs the status and error body and reports a push
        /// with no file info. An UPLOAD_FILE reply is parsed into a CloudFile, and a parse failure
        /// becomes an error event. State is then recomputed and PushFileCompleted raised.
        /// </summary>
        protected override void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
        {
            CloudPushFileAsyncCompletedEventArgs aPushFileArgs = null;

            if ((e.Cancelled) || (e.Error != null) || (e.Result == null))
            {
                if (e.Error != null)
                {
                    string strErrorContent = "";
                    var eStatus = GetContentFromErrorException(ref strErrorContent, e.Error);
                    Console.WriteLine("Error on UploadData: [" + eStatus.ToString() + "] " + strErrorContent + " | " + e.UserState?.ToString());
                    AppBase.AppBase.Singleton.Logging.Message($"Error on UploadData: [" + eStatus.ToString() + "] " + strErrorContent + " | " + e.UserState?.ToString());
                }
                else
                {
                    AppBase.AppBase.Singleton.Logging.Message("OnUploadData Cancelled");
                }

                aPushFileArgs = new CloudPushFileAsyncCompletedEventArgs(null, e);
            }
            else
            {
                string sAction = e.UserState.ToString();
                AppBase.AppBase.Singleton.Logging.Message(sAction);
                AppBase.AppBase.Singleton.Logging.Message(e.Result.ToString());
                if (sAction == "UPLOAD_FILE")
                {
                    // Removes the upload's argument header so it is not carried into later JSON
                    // calls on the shared client.
                    m_aWebClient.Headers.Remove("Dropbox-API-Arg");
                    
                    try
                    { 
                        JsonValue oResult = JsonValue.Parse(System.Text.Encoding.UTF8.GetString(e.Result));
                        aPushFileArgs = new CloudPushFileAsyncCompletedEventArgs(_GetFileInfo(oResult), e);
                    }
                    catch (Exception ex)
                    {
                        var aErrorArgs = new AsyncCompletedEventArgs(ex, false, e?.UserState);
                        aPushFileArgs = new CloudPushFileAsyncCompletedEventArgs(null, aErrorArgs);
                    }
                }
            }
            AppBase.AppBase.Singleton.Logging.Log("Dropbox: Upload complete, set state");
            State = GetAuthState();
            AppBase.AppBase.Singleton.Logging.Log("Dropbox: Set State donw" + m_nState.ToString());
            // Notify
            OnPushFileCompleted(aPushFileArgs);
        }

        /// <summary>
        /// User state is the {temp, target} pair from _PullFile_PullFile. On success the old target
        /// is deleted and the temp file is moved into place, because File.Move does not overwrite.
        /// On error or cancel only the temp file is removed, so the previous target stays
        /// unchanged.
        /// </summary>
        protected override void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            m_aWebClient.Headers.Remove("Dropbox-API-Arg");

            string[] vUserState = (string[])e.UserState;
            string sTempFile = vUserState[0];
            string sPullFile = vUserState[1];

            if (e.Error == null && !e.Cancelled)
            {
                System.IO.File.Delete(sPullFile);
                System.IO.File.Move(sTempFile, sPullFile);
            }
            else
            {
                System.IO.File.Delete(sTempFile);
            }
           
            State = GetAuthState();
            OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, e));
        }

        /// <summary>
        /// Maps one Dropbox metadata object to a CloudFile, with the size as an int,
        /// client_modified as the time and id as RevisionID. A missing field or an unparsable size
        /// returns null; only a bad timestamp is tolerated and becomes DateTime.MinValue.
        /// </summary>
        private static CloudFile _GetFileInfo(JsonValue aFileObject)
        {
            try
            {
                CloudFile oCloudFile = new CloudFile();
                    oCloudFile.FileName = aFileObject["name"].ValueAsString;
                    string sFileSize = aFileObject["size"].ValueAsString;
                    // int.Parse limits sizes to the int range, so a file over about 2 GB throws
                    // here and the entry is dropped.
                    oCloudFile.FileSize = int.Parse(sFileSize);
                    string sLastEdit = aFileObject["client_modified"].ValueAsString;
                    try
                    {
                        // The F digits make the fraction optional, so timestamps with or without
                        // milliseconds both parse.
                        oCloudFile.Modified = DateTime.ParseExact(sLastEdit,
                                            "yyyy-MM-ddTHH:mm:ss.FFFZ", System.Globalization.CultureInfo.InvariantCulture);
                        oCloudFile.Modified = oCloudFile.Modified.ToUniversalTime();
                    }
                    catch (System.FormatException ex)
                    {
                        oCloudFile.Modified = DateTime.MinValue;
                    }
                    oCloudFile.RevisionID = aFileObject["id"].ValueAsString;
                    return oCloudFile;
            }
            catch (Exception ex)
            {
            }
            return null;
        }
    }
}
