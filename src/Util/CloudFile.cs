/*
 * Holds the description of one remote file and the event-argument types that report the end of
 * each asynchronous cloud operation: listing all files, pushing, pulling and deleting. Each
 * argument type derives from AsyncCompletedEventArgs, so a handler reads Error and Cancelled first
 * and reads the result only on success.
 */
using System;
using System.IO;
using System.ComponentModel;
using Quatetec.Helper;

namespace Quatetec.Util
{
  public class CloudFile
  {
    /// <summary>
    /// Name only, as the remote service reports it, not a local path.
    /// </summary>
    public string FileName;
    public int FileSize;
    public DateTime Modified;

    // Microsoft OneDrive
    public string RevisionID;
  }
  public class CloudFindAllFilesAsyncCompletedEventArgs : AsyncCompletedEventArgs
  {
    private CloudFile[] m_vFiles;

    /// <summary>
    /// Copies Error, Cancelled and UserState from aArgs, so the outcome of a web-client call passes
    /// straight through to subscribers; aArgs is read in the base initializer and must not be null.
    /// </summary>
    internal CloudFindAllFilesAsyncCompletedEventArgs(CloudFile[] vFiles, AsyncCompletedEventArgs aArgs)
      : base(aArgs.Error, aArgs.Cancelled, aArgs.UserState)
    {
      m_vFiles = vFiles;
    }
    /// <summary>
    /// Success form: no error, not cancelled and no user state.
    /// </summary>
    internal CloudFindAllFilesAsyncCompletedEventArgs(CloudFile[] vFiles)
      : base(null, false, null)
    {
      m_vFiles = vFiles;
    }

    /// <summary>
    /// May be null when the listing ended in an error.
    /// </summary>
    public CloudFile[] Files { get { return m_vFiles; } }
  }

  public class CloudPushFileAsyncCompletedEventArgs : AsyncCompletedEventArgs
  {
    private CloudFile m_aCloudFile;

    internal CloudPushFileAsyncCompletedEventArgs(CloudFile aCloudFile, AsyncCompletedEventArgs aArgs)
      : base(aArgs.Error, aArgs.Cancelled, aArgs.UserState)
    {
      m_aCloudFile = aCloudFile;
    }
    internal CloudPushFileAsyncCompletedEventArgs(CloudFile aCloudFile)
      : base(null, false, null)
    {
      m_aCloudFile = aCloudFile;
    }

    public CloudFile CloudFile { get { return m_aCloudFile; } }
  }

  public class CloudPullFileAsyncCompletedEventArgs : AsyncCompletedEventArgs
  {
    private string m_sFile;

    internal CloudPullFileAsyncCompletedEventArgs(string sFile, AsyncCompletedEventArgs aArgs)
      : base(aArgs.Error, aArgs.Cancelled, aArgs.UserState)
    {
      m_sFile = sFile;
    }
    internal CloudPullFileAsyncCompletedEventArgs(string sFile)
      : base(null, false, null)
    {
      m_sFile = sFile;
    }

    /// <summary>
    /// Returns only the last path segment, so a stored path such as "C:\temp\a.txt" yields "a.txt".
    /// </summary>
    public string FileName { get { return Path.GetFileName(m_sFile); } }
  }

  public class CloudDeleteFileAsyncCompletedEventArgs : AsyncCompletedEventArgs
  {
    private string m_sFileName;

    /// <summary>
    /// The only constructor, so delete results are always built from another completion's
    /// arguments.
    /// </summary>
    internal CloudDeleteFileAsyncCompletedEventArgs(string sFileName, AsyncCompletedEventArgs aArgs)
      : base(aArgs.Error, aArgs.Cancelled, aArgs.UserState)
    {
      m_sFileName = sFileName;
    }
  }

}
