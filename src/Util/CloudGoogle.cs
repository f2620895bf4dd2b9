/*
 * Connects the app to Google Drive over OAuth 2 and the Drive v2 REST API, so it can list, upload,
 * download and delete files in the app's folder. Every operation runs asynchronously through the
 * base class's shared web client. An entry point sends a request tagged with an action name, and
 * the matching completion callback dispatches on that tag and on the current State. Push, pull and
 * delete first list files page by page to find a file's Drive id by exact title, then hand the id
 * to the step chosen by State. Each operation ends by resetting State and raising its completed
 * event, and exceptions are routed through OnCancelledComplete.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.IO;
using System.Net;
using System.ComponentModel;
using Quatetec.AppBase;
using Quatetec.Helper;

namespace Quatetec.Util
{
	public class CloudGoogle : OAuth2CloudService
	{
		/// <summary>
		/// Base of the metadata, listing and download URLs; uploads use the separate upload
		/// endpoint stored in m_aUrls.
		/// </summary>
		private string m_sRootUrl = "https://www.googleapis.com/drive/v2";
		protected string m_sAppFolderName = "appfolder";
		protected string m_sApiKey = "YOUR_GOOGLE_API_KEY";
		/// <summary>
		/// The boundary is the construction-time tick count in hex and stays fixed for the
		/// instance, so every push uses the same separator in both the body and the Content-Type
		/// header.
		/// </summary>
		private string _boundary = DateTime.Now.Ticks.ToString("x");

		public CloudGoogle(string sClientId, string sClientSecret)
			: base("Google", "Google Drive", sClientId, sClientSecret, true, false)
		{
			// Scope limited to the hidden application data folder, matching the appfolder parent
			// id used on upload.
			m_sRequestedScope = "https://www.googleapis.com/auth/drive.appfolder";
			m_sDiscoveryUrl = "";
			// Fills the endpoint table; the code verifier and the embedded web view are then
			// switched off for this provider.
			SetUrls();
			m_bUseCodeVerifier = false;
			m_bUseWebView = false;
			SetRedirectUrl("quatetec.mobileprivacy:/CloudActivity", "", "");
		}

		protected override void SetUrls()
		{
			m_aUrls["authnz.oauth2.authorize"] = "https://accounts.google.com/o/oauth2/auth";
			m_aUrls["authnz.oauth2.tokens"] = "https://accounts.google.com/o/oauth2/token";
			m_aUrls["authnz.signout"] = "https://login.live.com/oauth20_logout.srf";
			m_aUrls["res.folder"] = m_sRootUrl + "/drive/special/";
			m_aUrls["res.upload"] = "https://www.googleapis.com/upload/drive/v2";
		}

		public override string BuildAuthorizationUrl()
		{
			string sUrl = base.BuildAuthorizationUrl();
			// access_type=offline makes Google return a refresh token alongside the access token,
			// which the refresh path below relies on.
			sUrl += "&access_type=offline";
			sUrl += "&approval_prompt=force"; //to provide a token; when user already signed in it will only show this signs
			return sUrl;
		}

		protected override void ExtendRefreshTokenParams(Dictionary<string, string> postParameters)
		{
			//IT NEEDS THE REDIRECT URI HERE
			postParameters["redirect_uri"] = m_sRedirectUrl;
			// The token refresh posts the client secret and redirect URI as URL-encoded form data,
			// so the Content-Type is set on the shared client for this request.
			postParameters["client_secret"] = m_sClientSecret;
			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
		}

		protected override void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters)
		{
			// The access-token check also needs the client secret in its post body.
			postParameters["client_secret"] = m_sClientSecret;
		}

		#region IDisposable Members

		public override void Dispose()
		{
			// Nothing of its own to release; disposal is left to the base class.
			base.Dispose();
		}

		#endregion

		/// <summary>
		/// Called right before each request so the current m_sAccessToken goes out as a Bearer
		/// header, picking up a refreshed token on the next call.
		/// </summary>
		protected override void SetupWebClientAuthHeaders()
		{
			//NEEDED:
			m_aWebClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + m_sAccessToken;
			m_aWebClient.Headers[HttpRequestHeader.Referer] = "http://www.quatetec.com/smp-clientrequest";
		}


		#region Search/List all user files

		public override void FindAllFiles()
		{
			// State must be set before preparing, since both the listing callback and
			// OnCancelledComplete dispatch on it.
			m_nState = CloudState.FindingAllFiles;
			_Prepare();
		}

		protected override void _FindAllFiles_AfterPrepare()
		{
			_FindAllFiles_FindAllFiles();
		}

		/// <summary>
		/// Fetches one page of the file list. A null token starts a fresh listing and clears
		/// earlier results. A token from the previous page's nextPageToken is appended instead, so
		/// results keep accumulating: three pages of 100 items end as one list of at most 300.
		/// </summary>
		private void _FindAllFiles_FindAllFiles(string sPageToken = null)
		{
			SetupWebClientAuthHeaders();
			string sUrl = m_sRootUrl + "/files?key=" + m_sApiKey;
			if (sPageToken == null)
				m_vFindAllFiles.Clear();
			else
				sUrl += "&pageToken=" + sPageToken;
			// The action tag travels as user state and selects the FIND_ALL_FILES branch in
			// OnDownloadStringCompleted.
			_DownloadString(new Uri(sUrl), EnumCloudActions.FIND_ALL_FILES.ToString());
		}

		#endregion

		#region Push Files

		protected override void _PushFile_AfterPrepare()
		{
			// A push first searches for a file with the same title, so the upload can replace it
			// rather than add a second copy.
			_PushFile_FindFile();
		}

		private void _PushFile_FindFile()
		{
			_FindFileByName(m_sFileNameToPush);
		}

		/// <summary>
		/// Builds a multipart/related body with a JSON metadata part and a binary content part,
		/// then sends it. An empty sId (no file with that title found) gives a POST to /files that
		/// creates a file; a found id such as abc gives a PUT to /files/abc that replaces that
		/// file.
		/// </summary>
		private void _PushFile_PushFile(string sId = "")
		{
			//The PUT method is the recommended approach when the client is aware of the contents of the metadata resource. PUT is idempotent – additional calls will simply overwrite the resource.

			//source: https://developers.google.com/drive/v2/reference/files#resource
			string sTitle = WebHelper.JsonEscapeString(m_sFileNameToPush); //cross check
			string sIdResource = (sId != "") ? "/" + sId : "";
			string sUploadUri = m_aUrls["res.upload"] + "/files" + sIdResource + "?uploadType=multipart&key=" + m_sApiKey;

			//body resource: https://developers.google.com/drive/v2/reference/files#methods
			byte[] aFileContent = System.IO.File.ReadAllBytes(m_sFileToPush);
			string nl = "\r\n";
			StringBuilder sb = new StringBuilder();
			sb.Append("--" + _boundary + nl);
			sb.Append("Content-Type: application/json; charset=UTF-8" + nl);
			sb.Append(nl);
			sb.Append("{" + nl);
			// Places the file in the app folder and sets title and modified date; the title was
			// JSON-escaped above so quotes in the name cannot break the object.
			sb.Append("\"parents\" : [ { \"id\" : \"" + m_sAppFolderName + "\" } ]," + nl);
			sb.Append("\"title\" : \"" + sTitle + "\"," + nl);
			string sModified = JsonParser.DateTimeToString(m_tFileToPushModified, true);
			sb.Append("\"modifiedDate\" : \"" + sModified + "\"" + nl);
			sb.Append("}" + nl);
			sb.Append(nl);
			sb.Append("--" + _boundary + nl);
			sb.AppendFormat("Content-Type: application/octet-stream" + nl);
			sb.Append(nl);
			// Text parts are written as UTF-8 and the file bytes raw, so binary content passes
			// unchanged; the final delimiter carries two trailing dashes to close the multipart
			// body.
			MemoryStream aHttpContent = new MemoryStream();
			BinaryWriter aBinaryWriter = new BinaryWriter(aHttpContent);
			aBinaryWriter.Write(Encoding.UTF8.GetBytes(sb.ToString()));
			aBinaryWriter.Write(aFileContent);
			aBinaryWriter.Write(Encoding.UTF8.GetBytes(nl + "--" + _boundary + "--" + nl));

			SetupWebClientAuthHeaders();
			// Must follow SetupWebClientAuthHeaders and name the same boundary as the body, or the
			// server cannot split the parts.
			m_aWebClient.Headers[HttpRequestHeader.ContentType] = "multipart/related; boundary=\"" + _boundary + "\"";

			//might be confusing:
			//POST: https://developers.google.com/drive/v2/reference/files#methods
			//PUT: https://developers.google.com/drive/v2/reference/files/update
			try
			{
				//POST for new file & PUT for existing fie
				_UploadData(new Uri(sUploadUri), (sId == "") ? "POST" : "PUT", aHttpContent.ToArray(), EnumCloudActions.UPLOAD_FILE.ToString());
			}
			catch (Exception ex)
			{

				// An exception while starting the upload ends the push through
				// OnCancelledComplete; because State is still PushingFile there, PushFileCompleted
				// is raised with the error. A response body on a WebException is read to its end
				// and its reader disposed first.
				if ((ex as WebException)?.Response != null)
				{
					Stream aExceptionResponseStream = (ex as WebException).Response.GetResponseStream();
					if (aExceptionResponseStream != null)
					{
						using (StreamReader aExceptionReader = new StreamReader(aExceptionResponseStream))
						{
							aExceptionReader.ReadToEnd();
						}
					}
				}
				OnCancelledComplete(new AsyncCompletedEventArgs(ex, false, EnumCloudActions.UPLOAD_FILE.ToString()));
			}
		}

		#endregion

		#region Pull Files
		//STEP 1: FIND THE ONE FILE TO PULL (FILES / LIST: Private Method, see below)
		//STEP 2: TRY TO GET THE ONE FILE (do not display the progress bar)
		//STEP 3: SAVE THE FILE AFTER DOWNLOAD IS COMPLETE

		protected override void _PullFile_AfterPrepare()
		{
			// Pull uses the same title search; the found id reaches _PullFile_PullFile through
			// _FindFileByName_Finish.
			_FindFileByName(m_sFileNameToPull);
		}

		public void _PullFile_PullFile(string sId)
		{
			// An empty id means no page held a file with that title; State returns to Authorized
			// and PullFileCompleted reports FILE_NOT_FOUND without sending a request.
			if (sId == "")
			{
				Exception aEx = new Exception("File not found");
				State = CloudState.Authorized;
				OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, new AsyncCompletedEventArgs(aEx, false, EnumCloudActions.FILE_NOT_FOUND.ToString())));
				return;
			}

			SetupWebClientAuthHeaders();
			// Downloads into a fresh temp file and passes both paths as user state.
			// OnDownloadFileCompleted moves the temp file onto m_sFileToPull only on success, so a
			// failed download leaves the existing local file untouched.
			string sTempFile = Path.GetTempFileName();
			m_sCurrentAction = EnumCloudActions.DOWNLOAD_FILE.ToString();
			// alt=media returns the file content rather than its metadata.
			string sDownloadUri = m_sRootUrl + "/files/" + sId + "?alt=media";
			_DownloadFile(new Uri(sDownloadUri), sTempFile, new string[] { sTempFile, m_sFileToPull });
		}


		#endregion

		#region Search/List files with filter files

		/// <summary>
		/// Lists without a query filter and compares titles on the client in the FIND_FILE
		/// callback. m_sFilenameToFind keeps the title so that later pages are checked against the
		/// same name.
		/// </summary>
		private void _FindFileByName(string sFilename, string sPageToken = null)
		{
			//List all user files driv: https://www.googleapis.com/drive/v2/files
			//Doesn't not work with my api key and oauth token: 
			//Make sure you try both with and without the q parameter. The q parameter seems to work with service account, but not when passing developerKey -- seems like a bug.
			//Also note the trashed=false for the second file will incorrectly pass even if it is trashed.
			SetupWebClientAuthHeaders();
			m_sFilenameToFind = sFilename;
			string sUrl = m_sRootUrl + "/files?key=" + m_sApiKey;
			if (sPageToken != null)
				sUrl += "&pageToken=" + sPageToken;
			m_sCurrentAction = EnumCloudActions.FIND_FILE.ToString();
			_DownloadString(new Uri(sUrl), EnumCloudActions.FIND_FILE.ToString());
		}

		private void _FindFileByName_Finish(string sId, string sDownloadUri)
		{
			// Routes the found id, or an empty string when nothing matched, to the operation in
			// progress. In any other state nothing further happens and no completed event is
			// raised.
			switch (State)
			{
				case CloudState.PullingFile:
					_PullFile_PullFile(sId);
					break;
				case CloudState.PushingFile:
					_PushFile_PushFile(sId);
					break;
				case CloudState.DeletingFile:
					_DeleteFile_DeleteFile(sId);
					break;
			}
		}

		#endregion

		#region Delete Files

		protected override void _DeleteFile_AfterPrepare()
		{
			_FindFileByName(m_sFileNameToDelete);
		}

		private void _DeleteFile_DeleteFile(string sId)
		{
			// As with pull, an empty id ends the delete with FILE_NOT_FOUND and State set to
			// Authorized.
			if (sId == "")
			{
				Exception aEx = new Exception("File not found");
				State = CloudState.Authorized;
				OnDeleteFileCompleted(new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, new AsyncCompletedEventArgs(aEx, false, EnumCloudActions.FILE_NOT_FOUND.ToString())));
				return;
			}
			SetupWebClientAuthHeaders();
			string sUrl = "https://www.googleapis.com/drive/v2/files/" + sId;
			// Sent through the string upload with the DELETE verb and an empty body; the result
			// arrives in OnUploadStringCompleted under DELETE_FILE.
			_UploadString(new Uri(sUrl), "DELETE", "", EnumCloudActions.DELETE_FILE.ToString());
		}


		#endregion

		#region Callbacks

		protected override void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
		{
			AsyncCompletedEventArgs aExceptionArg = null;
			string sState = e.UserState.ToString();
			try
			{
				// App folder creation is not used with Google Drive; the thrown exception is
				// caught below and turned into a cancelled completion.
				if (sState == EnumCloudActions.CREATE_APP_FOLDER.ToString())
				{
					throw new Exception("User State " + sState + " not supported for Google");
				}
				else if (sState == EnumCloudActions.DELETE_FILE.ToString())
				{
					CloudDeleteFileAsyncCompletedEventArgs aDeleteFileCompletedEventArgs = null;
					// The args are built from e itself, so this branch runs whether or not the
					// request succeeded.
					aDeleteFileCompletedEventArgs = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, e);
					State = CloudState.Authorized;
					OnDeleteFileCompleted(aDeleteFileCompletedEventArgs);
					return;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				aExceptionArg = new AsyncCompletedEventArgs(ex, false, e.UserState);
			}
			if (aExceptionArg != null)
				OnCancelledComplete(aExceptionArg);
		}

		protected override void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
		{
			AsyncCompletedEventArgs aExceptionArg = null;
			string sState = e.UserState.ToString();
			// Reading e.Result on a failed request throws; that lands in the catch below and ends
			// the operation through OnCancelledComplete.
			try
			{
				if (sState == EnumCloudActions.FIND_ALL_FILES.ToString())
				{
					CloudFindAllFilesAsyncCompletedEventArgs aFindAllFilesCompletedEventArgs = null;
					Dictionary<string, JsonValue> aObject = new JsonParser(e.Result).Parse().Value as Dictionary<string, JsonValue>;
					// Items that _GetFileInfo rejects (null) are skipped.
					foreach (JsonValue aValue in aObject["items"].ValueAsArray)
					{
						CloudFile aFile = _GetFileInfo(aValue);
						if (aFile != null)
							m_vFindAllFiles.Add(aFile);
					}

					//Next Page request needed?
					if (aObject.ContainsKey("nextPageToken"))
					{
						// Returning here keeps State at FindingAllFiles and the collected list
						// intact while the next page is fetched.
						string sNextPageToken = aObject["nextPageToken"].ValueAsString;
						_FindAllFiles_FindAllFiles(sNextPageToken);
						return;
					}

					//No next Page reqquest needed, all done:
					aFindAllFilesCompletedEventArgs = new CloudFindAllFilesAsyncCompletedEventArgs(m_vFindAllFiles.ToArray(), e);
					// State is reset before the completed event is raised.
					State = CloudState.Authorized;
					OnFindAllFilesCompleted(aFindAllFilesCompletedEventArgs);
					return;
				}

				else if (sState == EnumCloudActions.FIND_FILE.ToString())
				{
					//Check result for filename
					Dictionary<string, JsonValue> aObject = new JsonParser(e.Result).Parse().Value as Dictionary<string, JsonValue>;
					// The first exact, case-sensitive title match wins, even if a later page holds
					// another file with the same title. Its id, kept in RevisionID, goes to
					// _FindFileByName_Finish.
					foreach (JsonValue aValue in aObject["items"].ValueAsArray)
					{
						Dictionary<string, JsonValue> aFileObject = aValue.Value as Dictionary<string, JsonValue>;
						CloudFile aFile = _GetFileInfo(aValue);
						if (aFile != null)
							if (aFile.FileName == m_sFilenameToFind)
							{
								_FindFileByName_Finish(aFile.RevisionID, aFileObject["webContentLink"].ValueAsString);
								return;
							}
					}
					//Next Page request needed?
					if (aObject.ContainsKey("nextPageToken"))
					{
						// Searches the next page for the same title. After the last page with no
						// match, Finish gets an empty id, which makes a push create a new file and
						// a pull or delete report not found.
						_FindFileByName(m_sFilenameToFind, aObject["nextPageToken"].ValueAsString);
						return;
					}
					//Find File not found or not found:
					_FindFileByName_Finish("", "");
					return;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				aExceptionArg = new AsyncCompletedEventArgs(ex, false, e.UserState);
			}
			if (aExceptionArg != null)
				OnCancelledComplete(aExceptionArg);
		}

		protected override void OnCancelledComplete(AsyncCompletedEventArgs aAsyncArgs)
		{
			// Captures the running operation before State is reset, because the event chosen below
			// depends on it; GetAuthState picks the state to fall back to.
			CloudState aPreviousState = State;
			State = GetAuthState();
			EventArgs aCancelledArg = null;
			// Finding all files, pulling and pushing each get their own completed event carrying
			// the error; any other previous state, such as DeletingFile, falls through to the base
			// handling.
			switch (aPreviousState)
			{
				case CloudState.FindingAllFiles:
					aCancelledArg = new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs);
					break;
				case CloudState.PullingFile:
					aCancelledArg = new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, aAsyncArgs);
					break;
				case CloudState.PushingFile:
					aCancelledArg = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs);
					break;
			}
			if (aCancelledArg != null)
			{
				switch (aPreviousState)
				{
					case CloudState.FindingAllFiles:
						OnFindAllFilesCompleted(aCancelledArg as CloudFindAllFilesAsyncCompletedEventArgs);
						break;
					case CloudState.PullingFile:
						OnPullFileCompleted(aCancelledArg as CloudPullFileAsyncCompletedEventArgs);
						break;
					case CloudState.PushingFile:
						OnPushFileCompleted(aCancelledArg as CloudPushFileAsyncCompletedEventArgs);
						break;
				}
				return;
			}
			base.OnCancelledComplete(aAsyncArgs);
		}

		protected override void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
		{
			CloudPushFileAsyncCompletedEventArgs aFileArg = null;

			// The short-circuit checks Cancelled and Error before touching e.Result, which would
			// throw on a failed request; a null result also counts as failure.
			if (e.Cancelled || e.Error != null || e.Result == null)
			{
				aFileArg = new CloudPushFileAsyncCompletedEventArgs(null, e);
			}
			else
			{
				string sState = e.UserState.ToString();
				AppBase.AppBase.Singleton.Logging.Message(sState, false);
				AppBase.AppBase.Singleton.Logging.Message(e.Result.ToString(), false);

				if (sState == EnumCloudActions.UPLOAD_FILE.ToString())
				{
					try
					{
						// The response is the uploaded file's resource JSON, turned into a
						// CloudFile for PushFileCompleted; a parse failure becomes an error result
						// instead of escaping the callback.
						JsonValue aObject = JsonValue.Parse(e.Result != null ? Encoding.UTF8.GetString(e.Result) : "");
						aFileArg = new CloudPushFileAsyncCompletedEventArgs(_GetFileInfo(aObject), e);
					}
					catch (Exception ex)
					{
						var asyncEx = new AsyncCompletedEventArgs(ex, false, e.UserState);
						aFileArg = new CloudPushFileAsyncCompletedEventArgs(null, asyncEx);
					}
				}
			}
			// State is reset before PushFileCompleted on every path.
			State = GetAuthState();
			OnPushFileCompleted(aFileArg);
		}

		protected override void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// User state is the array built in _PullFile_PullFile, with the temp path first and
			// the destination second.
			string[] aFiles = (string[])e.UserState;
			string sTempFile = aFiles[0];
			string sDestinationFile = aFiles[1];

			if (e.Cancelled || e.Error != null)
			{
				File.Delete(sTempFile);
			}
			else
			{
				// File.Move throws when the target exists, so the old local copy is deleted first;
				// File.Delete does nothing for a missing file.
				File.Delete(sDestinationFile);
				File.Move(sTempFile, sDestinationFile);
			}
			State = GetAuthState();
			OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, e));
		}

		#endregion

		#region Metadata

		/// <summary>
		/// Maps one Drive file JSON object to a CloudFile. It returns null for titles starting with
		/// "/" and for any exception outside the inner catches, such as a missing field, and
		/// callers skip null results.
		/// </summary>
		private static CloudFile _GetFileInfo(JsonValue aFileObject)
		{
			try
			{
				CloudFile aFile = new CloudFile();
				aFile.FileName = aFileObject["title"].ValueAsString;
				if (aFile.FileName.StartsWith("/"))
					return null;
				string sFileSize = aFileObject["fileSize"].ValueAsString;
				// A non-numeric size leaves FileSize at its default.
				try { aFile.FileSize = int.Parse(sFileSize); }
				catch (FormatException ex) { }
				string sModified = aFileObject["modifiedDate"].ValueAsString;
				try //http://stackoverflow.com/questions/11199935/why-iso-8601-date-parsing-is-failing-with-fff
				{
					// FFF accepts up to three optional fractional digits, such as .5 or .123, and
					// T and Z are matched as literal characters. An unparsable date gives
					// DateTime.MinValue instead of dropping the whole entry.
					aFile.Modified = DateTime.ParseExact(sModified, "yyyy-MM-ddTHH:mm:ss.FFFZ", CultureInfo.InvariantCulture);
					aFile.Modified = aFile.Modified.ToUniversalTime();
				}
				catch (FormatException ex)
				{
					aFile.Modified = DateTime.MinValue;
				}
				// The Drive file id is stored in RevisionID; it is what the search hands to the
				// pull, push and delete steps.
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
