/*
 * Implements a OneDrive app-folder client on OAuth2CloudService by chaining asynchronous
 * web-client calls, each tagged with a string user state. A public call such as FindAllFiles sets
 * State and calls _Prepare, and the _AfterPrepare overrides issue the first request of each
 * operation. The completion handlers dispatch on the tag. They either continue the chain (next
 * listing page, upload session then upload, name lookup then download) or set State back to the
 * auth state and raise the matching completed event. Fields such as m_vFindAllFiles, m_sFileToPush
 * and m_sFileToPull carry data from one step of an operation to the next.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using Quatetec.Helper;

namespace Quatetec.Util
{
  public class CloudMicrosoft : OAuth2CloudService
  {
    /// <summary>
    /// Every resource URL in this class is built on this root.
    /// </summary>
    private string m_sRootUrl = "https://api.onedrive.com/v1.0";
    protected string m_sAppFolderId = "approot";
    private string _boundary = DateTime.Now.Ticks.ToString("x");

    /// <summary>
    /// The URL table must exist before SetUrls runs, because SetUrls writes into it.
    /// </summary>
    public CloudMicrosoft(string sClientId, string sClientSecret)
      : base("Microsoft",
             "OneDrive",
             sClientId,
             sClientSecret,
             false,
             false)
    {
      // Space-separated scopes: sign-in, offline access so the token endpoint can return a refresh
      // token, and access limited to the application's own folder.
      m_sRequestedScope = "wl.signin wl.offline_access onedrive.appfolder";
      m_sDiscoveryUrl = "";
      m_bUseForwardUri = true;
      m_bUseWebView = true;
      m_bUseCodeVerifier = false;

      m_aUrls = new Dictionary<string, string>();
      SetUrls();
      SetRedirectUrl();
    }
    protected override void SetUrls()
    {
      m_aUrls["authnz.oauth2.authorize"] = "https://login.live.com/oauth20_authorize.srf";
      m_aUrls["authnz.oauth2.tokens"] = "https://login.live.com/oauth20_token.srf";
      m_aUrls["authnz.signout"] = "https://login.live.com/oauth20_logout.srf";

      m_aUrls["res.folder"] = m_sRootUrl + "/drive/special/";
      m_aUrls["res.upload"] = m_sRootUrl + "/drive/special/";
    }
    /// <summary>
    /// The refresh request is sent as a form post, so the content type is set on the shared web
    /// client along with the redirect URI and secret.
    /// </summary>
    protected override void ExtendRefreshTokenParams(Dictionary<string, string> postParameters)
    {
      postParameters["redirect_uri"] = m_sRedirectUrl;
      postParameters["client_secret"] = m_sClientSecret;
      m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
    }
    protected override void ExtendCheckForAccessTokenParams(Dictionary<string, string> postParameters)
    {
      postParameters["client_secret"] = m_sClientSecret;
    }

    public override void Dispose()
    {
      base.Dispose();
    }

    /// <summary>
    /// Called before each request, so the access token current at that moment is sent.
    /// </summary>
    protected override void SetupWebClientAuthHeaders()
    {
      m_aWebClient.Headers[HttpRequestHeader.Authorization] = "bearer " + m_sAccessToken;
    }


    /// <summary>
    /// State is set before _Prepare so that OnCancelledComplete can later tell which completed
    /// event to raise.
    /// </summary>
    public override void FindAllFiles()
    {
      m_nState = CloudState.FindingAllFiles;
      _Prepare();
    }
    protected override void _FindAllFiles_AfterPrepare()
    {
      _FindAllFiles_FindAllFiles();
    }
    private void _FindAllFiles_FindAllFiles()
    {
      SetupWebClientAuthHeaders();
      string sAppRessourceUrl = m_aUrls["res.folder"] + m_sAppFolderId + ":/children";
      sAppRessourceUrl = m_sRootUrl + "/drive/special/approot/children";

      // Cleared once here, not per page, because each nextLink page appends to this same list in
      // OnDownloadStringCompleted.
      m_vFindAllFiles.Clear();
      _DownloadString(new Uri(sAppRessourceUrl), "FIND_ALL_FILES");
    }

    protected override void _PushFile_AfterPrepare()
    {
      _PushFile_PushFile();
    }
    private void _PushFile_PushFile()
    {
      _PushFile_PostSession();
    }
    /// <summary>
    /// First push step: a POST creates an upload session. The reply, tagged
    /// UPLOAD_FILE_CREATE_SESSION, reaches OnUploadDataCompleted, which reads uploadUrl and calls
    /// _PushFile_Upload.
    /// </summary>
    private void _PushFile_PostSession()
    {
      // The name is encoded twice for two contexts: percent-encoded for the URL path and
      // JSON-escaped for the body, since a quote or space in it must be escaped differently in
      // each.
      string sFileNameUrlEncoded = UrlQueryParam.PercentEncode(m_sFileNameToPush);
      string sFileNameJsonEscaped = WebHelper.JsonEscapeString(m_sFileNameToPush);
      string sFileRessourceUrl = m_sRootUrl + "/drive/special/approot:/" + sFileNameUrlEncoded + ":/upload.createSession";
      string sLastModifiedDateTime = JsonParser.DateTimeToString(m_tFileToPushModified,true);
      // With the conflict behavior "replace", an existing file of the same name is overwritten,
      // and the local modified time is sent as the item's lastModifiedDateTime.
      string sBody = "{ \"item\": { \"name\" : \"" + sFileNameJsonEscaped + "\",\"@microsoft.graph.conflictBehavior\": \"replace\", \"fileSystemInfo\": {  \"lastModifiedDateTime\": \"" + sLastModifiedDateTime + "\" } } }";

      {
        MemoryStream aHttpContent = new MemoryStream();
        BinaryWriter binaryWriter = new BinaryWriter(aHttpContent);
        binaryWriter.Write(System.Text.Encoding.UTF8.GetBytes(sBody));

        SetupWebClientAuthHeaders();
        m_aWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
        _UploadData(new Uri(sFileRessourceUrl), "POST", aHttpContent.ToArray(), "UPLOAD_FILE_CREATE_SESSION");
      }

    }
    /// <summary>
    /// Second push step: sends the whole file in one PUT to the session URL, with a Content-Range
    /// that covers every byte. For a 1000-byte file it is "bytes 0-999/1000".
    /// </summary>
    private void _PushFile_Upload(string sUploadUrl)
    {
      // The full file is read into memory before sending.
      byte[] vContent = File.ReadAllBytes(m_sFileToPush);
      int nContentLength = vContent.Length;
      string sContentRange = "bytes 0-" + (nContentLength - 1).ToString() + "/" + nContentLength.ToString();
      m_aWebClient.Headers[HttpRequestHeader.ContentRange] = sContentRange;

      {
        MemoryStream aHttpContent = new MemoryStream();
        BinaryWriter binaryWriter = new BinaryWriter(aHttpContent);
        binaryWriter.Write(vContent);

        _UploadData(new Uri(sUploadUrl), "PUT", aHttpContent.ToArray(), "UPLOAD_FILE");
      }
    }
    /// <summary>
    /// Reached from _FindFileByName_Finish when State is PushingFile; it posts a multipart/related
    /// body to the app folder's children URL.
    /// </summary>
    private void _PushFile_PushFile(string sId)
    {
      byte[] vContent = File.ReadAllBytes(m_sFileToPush);

      SetupWebClientAuthHeaders();

      _boundary = "e5994346-7313-423b-8cfa-2272ae22dc6f";
      m_aWebClient.Headers[HttpRequestHeader.ContentType] = "multipart/related; boundary=\"" + _boundary + "\"";

      string sFileRessourceUrl = m_aUrls["res.upload"];
      sFileRessourceUrl = m_sRootUrl + "/drive/special/approot/children";
      sFileRessourceUrl = "https://api.onedrive.com/v1.0/drive/special/approot/children";
      m_tFileToPushModified = DateTime.Now.AddDays(-300);
      string nl = "\r\n";
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      sb.Append("--e5994346-7313-423b-8cfa-2272ae22dc6f" + nl);
      sb.Append("Content-ID: <metadata>" + nl);
      sb.Append("Content-Type: application/json" + nl);
      sb.Append(nl);
      sb.Append("{ \"item\": { \"name\": \"test.txt\", \"@microsoft.graph.conflictBehavior\": \"rename\", \"fileSystemInfo\": {  \"lastModifiedDateTime\": \"2016-02-17T06:29:39.000Z\" } } }" + nl);
      sb.Append(nl);
      sb.Append("--e5994346-7313-423b-8cfa-2272ae22dc6f" + nl);
      sb.Append("Content-ID: <content>" + nl);
      sb.Append("Content-Type: text/plain" + nl);
      sb.Append(nl);
      sb.Append("test data" + nl);
      sb.Append(nl);
      sb.Append("--e5994346-7313-423b-8cfa-2272ae22dc6f--" + nl);

      {
        MemoryStream aHttpContent = new MemoryStream();
        BinaryWriter binaryWriter = new BinaryWriter(aHttpContent);
        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        binaryWriter.Write(buffer);

        _UploadData(new Uri(sFileRessourceUrl), "POST", aHttpContent.ToArray(), "UPLOAD_FILE");
      }
    }


    /// <summary>
    /// A pull starts with a lookup by name, because the reply to that lookup carries the download
    /// URL.
    /// </summary>
    protected override void _PullFile_AfterPrepare()
    {
      _FindFileByName(m_sFileNameToPull);
    }
    /// <summary>
    /// Downloads to a temp file and passes both the temp and the target path as user state.
    /// OnDownloadFileCompleted then moves the temp file into place or deletes it.
    /// </summary>
    public void _PullFile_PullFile(string sUri)
    {
      SetupWebClientAuthHeaders();
      string sTempDownloadFile = Path.GetTempFileName();
      m_sCurrentAction = "DOWNLOAD_FILE";
      _DownloadFile(new Uri(sUri), sTempDownloadFile, new string[] { sTempDownloadFile, m_sFileToPull });
    }

    private void _FindFileByName(string sFilename)
    {
      SetupWebClientAuthHeaders();
      m_sFilenameToFind = sFilename;

      string sUri = m_sRootUrl + "/drive/special/approot:/" + UrlQueryParam.PercentEncode(m_sFilenameToFind);

      m_sCurrentAction = "FIND_FILE";
      _DownloadString(new Uri(sUri), "FIND_FILE");
    }
    /// <summary>
    /// Routes the lookup result by State. A pull uses the download URL, a push uses the id, and any
    /// other state does nothing further, so no completed event is raised from here.
    /// </summary>
    private void _FindFileByName_Finish(string sId, string sDownloadUri)
    {
      switch (State)
      {
        case CloudState.PushingFile:
          _PushFile_PushFile(sId);
          break;
        case CloudState.PullingFile:
          _PullFile_PullFile(sDownloadUri);
          break;
        default:
          break;
      }
    }
    protected override void _DeleteFile_AfterPrepare()
    {
      _DeleteFile_DeleteFile();
    }

    /// <summary>
    /// A DELETE with an empty body, tagged DELETE_FILE; its outcome arrives in
    /// OnUploadStringCompleted.
    /// </summary>
    private void _DeleteFile_DeleteFile()
    {
      SetupWebClientAuthHeaders();
      string sFileRessourceUrl = m_sRootUrl + "/drive/special/approot:/" + UrlQueryParam.PercentEncode(m_sFileNameToDelete);
      _UploadString(new Uri(sFileRessourceUrl), "DELETE", "", "DELETE_FILE");
    }


    /// <summary>
    /// Handles only the DELETE_FILE tag. The delete arguments copy e's Error, so a failed delete is
    /// reported through OnDeleteFileCompleted rather than treated as an exception.
    /// </summary>
    protected override void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
    {
      AsyncCompletedEventArgs onCancelledArgs = null;
      string sUserState = e.UserState.ToString();
      try
      {
        if (sUserState == "DELETE_FILE")
        {
          CloudDeleteFileAsyncCompletedEventArgs args = null;

          args = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, e);
          // State is reset before the event so that it is already Authorized when handlers run.
          State = CloudState.Authorized;
          OnDeleteFileCompleted(args);
          return;
        }
      }
      catch (System.Exception x)
      {
        Console.WriteLine(x.Message);
        // An exception becomes an error result with the original tag as user state, and is
        // reported through OnCancelledComplete.
        onCancelledArgs = new AsyncCompletedEventArgs(x, false, e.UserState);
      }

      if (onCancelledArgs != null)
      {
        OnCancelledComplete(onCancelledArgs);
      }
    }
    /// <summary>
    /// e.Error is not checked first. Reading e.Result on a failed download throws, so failures land
    /// in the catch and are reported through OnCancelledComplete.
    /// </summary>
    protected override void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
    {
      AsyncCompletedEventArgs onCancelledArgs = null;
      string sUserState = e.UserState.ToString();
      try
      {
        if (sUserState == "FIND_ALL_FILES")
        {
          CloudFindAllFilesAsyncCompletedEventArgs args = null;

          var json = new JsonParser(e.Result).Parse();
          var vRoot = (json.Value as Dictionary<string, JsonValue>);
          foreach (JsonValue aFileObject in vRoot["value"].ValueAsArray)
          {
            var vItem = (aFileObject.Value as Dictionary<string, JsonValue>);
            // Only entries with a "file" member are kept; folder entries lack it and are skipped.
            bool isFile = vItem.ContainsKey("file");
            if (isFile == true)
            {
              // Entries that _GetFileInfo cannot read come back null and are dropped.
              CloudFile aCloudFile = _GetFileInfo(aFileObject);
              if (aCloudFile != null)
              {
                m_vFindAllFiles.Add(aCloudFile);
              }
            }
          }
          // While a reply has @odata.nextLink, the next page is requested with the same tag and
          // the list keeps growing. For example, three pages of 200 files raise one event with 600
          // files.
          bool hasNextPage = vRoot.ContainsKey("@odata.nextLink");
          if (hasNextPage == true)
          {
            var url = vRoot["@odata.nextLink"].ValueAsString;
            _DownloadString(new Uri(url), "FIND_ALL_FILES");
            return;
          }

          args = new CloudFindAllFilesAsyncCompletedEventArgs(m_vFindAllFiles.ToArray(), e);
          State = CloudState.Authorized;
          OnFindAllFilesCompleted(args);
          return;
        }
        if (sUserState == "FIND_FILE")
        {
          var json = new JsonParser(e.Result).Parse();
          var vRoot = (json.Value as Dictionary<string, JsonValue>);
          string sDownloadUri = vRoot["@content.downloadUrl"].ValueAsString;
          string sId = vRoot["id"].ValueAsString;
          _FindFileByName_Finish(sId, sDownloadUri);
          return;
        }
      }
      catch (System.Exception x)
      {
        Console.WriteLine(x.Message);
        onCancelledArgs = new AsyncCompletedEventArgs(x, false, e.UserState);
      }

      if (onCancelledArgs != null)
      {
        OnCancelledComplete(onCancelledArgs);
      }
    }

    /// <summary>
    /// The state is captured before being reset, because choosing the event depends on the
    /// operation that was running.
    /// </summary>
    protected override void OnCancelledComplete(AsyncCompletedEventArgs aAsyncArgs)
    {
      CloudState state = State;
      State = GetAuthState();

      EventArgs args = null;
      switch (state)
      {
        case CloudState.FindingAllFiles:
          // A failed listing and a failed push carry no result object, only the error.
          args = new CloudFindAllFilesAsyncCompletedEventArgs(null, aAsyncArgs);
          break;
        case CloudState.PullingFile:
          args = new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, aAsyncArgs);
          break;
        case CloudState.PushingFile:
          args = new CloudPushFileAsyncCompletedEventArgs(null, aAsyncArgs);
          break;
        case CloudState.DeletingFile:
          args = new CloudDeleteFileAsyncCompletedEventArgs(m_sFileNameToDelete, aAsyncArgs);
          break;
      }

      // args stays null only for states other than the four operations, and those go to the base
      // handler.
      if (args != null)
      {
        switch (state)
        {
          case CloudState.FindingAllFiles:
            OnFindAllFilesCompleted(args as CloudFindAllFilesAsyncCompletedEventArgs);
            break;
          case CloudState.PullingFile:
            OnPullFileCompleted(args as CloudPullFileAsyncCompletedEventArgs);
            break;
          case CloudState.PushingFile:
            OnPushFileCompleted(args as CloudPushFileAsyncCompletedEventArgs);
            break;
          case CloudState.DeletingFile:
            OnDeleteFileCompleted(args as CloudDeleteFileAsyncCompletedEventArgs);
            break;
        }
      }
      else
      {
        base.OnCancelledComplete(aAsyncArgs);
      }
    }

    /// <summary>
    /// Drives both push steps. The session reply starts the upload, and the upload reply is turned
    /// into a CloudFile for the completed event.
    /// </summary>
    protected override void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
    {
      CloudPushFileAsyncCompletedEventArgs args = null;
      string sUserState = e.UserState.ToString();
      // A failed or cancelled step of a push has no result; it ends the push with its error.
      if (e.Cancelled || e.Error != null)
      {
        State = GetAuthState();
        OnPushFileCompleted(new CloudPushFileAsyncCompletedEventArgs(null, e));
        return;
      }
      Quatetec.AppBase.AppBase.Singleton.Logging.Message(sUserState, false);
      Quatetec.AppBase.AppBase.Singleton.Logging.Message(e.Result.ToString(), false);
      // The reply body is UTF-8 JSON.
      string sResult = System.Text.Encoding.UTF8.GetString(e.Result);
      if (sUserState == "UPLOAD_FILE_CREATE_SESSION")
      {
        string sUploadUrl = JsonValue.Parse(sResult)["uploadUrl"].ValueAsString;
        _PushFile_Upload(sUploadUrl);
        return;
      }
      if (sUserState == "UPLOAD_FILE")
      {
        try
        {
          // _GetFileInfo returns null instead of throwing on a malformed item, so this catch only
          // sees a failure of JsonValue.Parse; a successful push may still report a null
          // CloudFile.
          CloudFile aCloudFile = _GetFileInfo(JsonValue.Parse(sResult));
          args = new CloudPushFileAsyncCompletedEventArgs(aCloudFile, e);
        }
        catch (System.Exception x)
        {
          AsyncCompletedEventArgs errorArgs = new AsyncCompletedEventArgs(x, false, e.UserState);
          args = new CloudPushFileAsyncCompletedEventArgs(null, errorArgs);
        }
      }
      State = GetAuthState();
      OnPushFileCompleted(args);
    }
    protected override void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
    {
      // The two-element array built in _PullFile_PullFile, holding the temp path and then the
      // target path.
      string[] vFiles = (string[])e.UserState;
      string sTempDownloadFile = vFiles[0];
      string sTargetFile = vFiles[1];
      // On failure only the temp file is removed, and the existing target stays as it was.
      if (e.Cancelled || e.Error != null)
      {
        File.Delete(sTempDownloadFile);
      }
      else
      {
        // The existing target is removed first, because File.Move fails when the destination exists.
        File.Delete(sTargetFile);
        File.Move(sTempDownloadFile, sTargetFile);
      }
      State = GetAuthState();
      // m_sFileToPull is passed so that the FileName property reports just its last segment.
      OnPullFileCompleted(new CloudPullFileAsyncCompletedEventArgs(m_sFileToPull, e));
    }
    /// <summary>
    /// Builds a CloudFile from one item object. Any missing member or wrong type makes it return
    /// null, while a date in an unexpected shape only sets Modified to DateTime.MinValue.
    /// </summary>
    private static CloudFile _GetFileInfo(JsonValue aFileObject)
    {
      try
      {
        CloudFile aCloudFile = new CloudFile();
        aCloudFile.FileName = aFileObject["name"].ValueAsString;
        // The JSON size is a number that is truncated to int.
        aCloudFile.FileSize = (int)aFileObject["size"].ValueAsNumber;
        string sModified = aFileObject["fileSystemInfo"]["lastModifiedDateTime"].ValueAsString;
        try
        {
          aCloudFile.Modified = DateTime.ParseExact(sModified, "yyyy-MM-ddTHH:mm:ss.FFFZ", CultureInfo.InvariantCulture);
          // ParseExact reads the Z as UTC and gives local time; ToUniversalTime turns it back to UTC.
          aCloudFile.Modified = aCloudFile.Modified.ToUniversalTime();
        }
        catch (System.FormatException)
        {
          aCloudFile.Modified = DateTime.MinValue;
        }
        // RevisionID holds the item's id.
        aCloudFile.RevisionID = aFileObject["id"].ValueAsString;

        return aCloudFile;
      }
      catch (System.Exception)
      {
        return null;
      }
    }

  }
}
