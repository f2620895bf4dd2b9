/*
 * Declares the contract for a cloud file store whose operations (find all, push, pull, delete)
 * return nothing directly; their outcomes arrive through the matching completed events, and each
 * implementation reports its current activity as a CloudState value, with changes announced by
 * StateChanged.
 */
using System;


using Quatetec.AppBase;

namespace Quatetec.Util {
   public enum CloudState {
      /// <summary>
      /// Null has the value zero, so a CloudState field that was never assigned reads as Null.
      /// </summary>
      Null = 0,
      Disposed,
      Authorized,
      Authorizing,
      FindingAllFiles,
      PushingFile,
      PullingFile,
      DeletingFile,
   }
   public interface ICloudService:IDisposable {
      event EventHandler StateChanged;
      event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;
      event EventHandler<CloudPullFileAsyncCompletedEventArgs>     PullFileCompleted;
      event EventHandler<CloudPushFileAsyncCompletedEventArgs>     PushFileCompleted;
      event EventHandler<CloudDeleteFileAsyncCompletedEventArgs>   DeleteFileCompleted;
      string Name {get;}
      string DisplayName {get;}
      void DeleteCredentials();
      CloudState State {get;}
      bool SupportsDeleteFile {get;}
      void FindAllFiles();
      void PushFile(string sLocalFilePath,string sCloudFileName,DateTime tModified);
      void PullFile(string sCloudFileName,string sLocalFilePath);
      void DeleteFile(string sFileName);
      void Cancel();
   }
}
