/*
 * Keeps a sorted list of the wallet and keychain files found in the local documents folder and on
 * the configured cloud service, and drives syncing between the two. RefreshWalletList rebuilds
 * that list from local file names plus the cloud file map that the FindAllFiles completion handler
 * fills. For a keychain, MergeKeychainFiles compares local and cloud timestamps (through
 * FileModifiedTimes and a container file) and fills three queues: files to pull, push and delete.
 * CloudStartMergeKeychainEntries starts one cloud operation from the head of those queues. Each
 * completion handler then drops that head item and starts the next one, until nothing is left and
 * KeychainEntriesMerged fires. A single-wallet transfer instead stores its wallet in
 * m_aCloudWalletInfo, and all cloud callback work runs through the invoker given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Linq;

using Quatetec.Util;
using Quatetec.SubFileSystem;

namespace Quatetec
{
	/// <summary>
	/// Exposes the wallet list as a read-only IList: every mutating member throws
	/// NotSupportedException, so the list changes only through this class's own methods.
	/// </summary>
	public class WalletManager : IList<WalletInfo> {

		/// <summary>
		/// Receives the body of every cloud completion callback; the caller decides on which thread
		/// or context that body runs.
		/// </summary>
		public delegate void InvokeAction( Action fnAction );

		protected InvokeAction	m_fnInvoker;

		private List<WalletInfo>		m_vWalletList;
		private string					m_sWalletListFilePath;
		/// <summary>
		/// Queue of local file paths to download. Element 0 is the transfer in flight; the cloud
		/// name is derived from it with Path.GetFileName, and the pull handler removes it.
		/// </summary>
		private List<string>			m_vFilesToPull = new List<string>();
		/// <summary>
		/// Queue of local file paths to upload, handled head-first in the same way; the push
		/// handler removes element 0 once that upload finishes or fails.
		/// </summary>
		private List<string>			m_vFilesToPush = new List<string>();
		/// <summary>
		/// Queue of cloud file names to delete, processed only after the pull and push queues are
		/// empty.
		/// </summary>
		private List<string>			m_vFilesToDelete = new List<string>();

		private bool					m_bMergeAttachments = true;

		/// <summary>
		/// Stays null until the first RefreshWalletList or FindAllFiles completion creates it.
		/// CreateWallet, DeleteWallet and the push calls use it directly, so a refresh must have
		/// run first.
		/// </summary>
		private FileModifiedTimes		m_aModifiedTimes;
		private ICloudService			m_aCloud;
		/// <summary>
		/// Keyed by cloud file name. Null means no listing has arrived yet, or it was dropped on
		/// disconnect or when the service state turns Null; most cloud methods return early in that
		/// case.
		/// </summary>
		private Dictionary<string, CloudFile>	m_vCloudFiles;
		/// <summary>
		/// Set when a single-wallet pull, push or delete starts, and read and cleared by the
		/// matching handler. Non-null selects the single-wallet branch; null selects the
		/// keychain-queue branch.
		/// </summary>
		private WalletInfo				m_aCloudWalletInfo;
		/// <summary>
		/// Built by MergeKeychainFiles for the keychain being merged. The pull and push handlers
		/// use it to extract entries, check the threshold and recognise the container file.
		/// </summary>
		private KeychainContainerFile   m_containerfile = null;
		/// <summary>
		/// Keychain whose queues are being processed; MergeKeychainFiles called without an argument
		/// reuses it.
		/// </summary>
		private KeychainInfo			m_aCloudMergeKeychainInfo;

		public event EventHandler<AsyncCompletedEventArgs>	AsyncCompleted;
		public event EventHandler<WalletListChangedEventArgs>	WalletListChanged;
		public event EventHandler	KeychainEntriesMerged;
		public event EventHandler	CloudAuthorizedChanged;

		/// <summary>
		/// The lock object and the flag are static, so a refresh in any instance makes refreshes in
		/// every other instance wait.
		/// </summary>
		private		static	readonly Object _locker_refresh_list	= new Object();
		static bool			m_bRefreshingList			= false;

		/// <summary>
		/// Online result cached by IsOnline, together with the time of the last real check.
		/// </summary>
		private bool		m_fIsOnline					    = false;
		private	DateTime	m_dtLastOnlineCheck				= DateTime.MinValue;

		/// <summary>
		/// Registers this instance as the global MainBase.WalletManager and reads the saved cloud
		/// service name. A missing name or "NONE" leaves the cloud null; the handlers subscribed
		/// here are the same set ConnectCloud swaps.
		/// </summary>
		public WalletManager( InvokeAction fnInvoker ) {
			MainBase.WalletManager = this;

			m_fnInvoker 		= fnInvoker;
			m_vWalletList		= new List<WalletInfo>();
			m_sWalletListFilePath = Path.Combine( AppBase.AppBase.Singleton.AppDataPath, "WalletManager.json" );

			ICloudService aUsedCloudService = null;
			string sCloudServiceName = AppBase.AppBase.Singleton.Settings.GetValue( "WalletManager_CloudService" );
			if ( sCloudServiceName != null && sCloudServiceName != "NONE" ) {
				aUsedCloudService = CloudFactory.Create( sCloudServiceName );
			}
			if ( aUsedCloudService != null ) {
				m_aCloud = aUsedCloudService;
				m_aCloud.StateChanged += Cloud_StateChanged;
				m_aCloud.FindAllFilesCompleted += Cloud_FindAllFilesCompleted;
				m_aCloud.PullFileCompleted += Cloud_PullFileCompleted;
				m_aCloud.PushFileCompleted += Cloud_PushFileCompleted;
				m_aCloud.DeleteFileCompleted += Cloud_DeleteFileCompleted;
			}

			m_aModifiedTimes = null;
		}

		/// <summary>
		/// Linear search comparing FileName with invariant-culture, case-insensitive rules; returns
		/// the first match or null.
		/// </summary>
		public WalletInfo FindWallet( string sFileName ) {
			foreach( WalletInfo aInfo in m_vWalletList ) {
				if ( String.Compare( sFileName, aInfo.FileName, StringComparison.InvariantCultureIgnoreCase ) == 0 ) {
					return aInfo;
				}
			}
			return null;
		}
		/// <summary>
		/// Exact, case-sensitive match on WalletName; with fOnlyKeychains set, entries that are not
		/// KeychainInfo are skipped.
		/// </summary>
		public WalletInfo FindWalletByName( string sName, bool fOnlyKeychains = false ) {
			foreach( WalletInfo aInfo in m_vWalletList ) {
				if ( fOnlyKeychains && aInfo as KeychainInfo == null ) { continue; }
				if ( aInfo.WalletName == sName ) {
					return aInfo;
				}
			}
			return null;
		}

		/// <summary>
		/// Moves a plain wallet file to the new name inside MyDocumentsPath, clears its
		/// ModifiedTime to MinValue and rebuilds the list. Any failure, such as an existing target
		/// file, is logged and not rethrown.
		/// </summary>
		public void RenameWallet( WalletInfo aWalletInfo, string sNewFileName ) {
			try {
				// Cannot rename keychain yet!
				if ( aWalletInfo as KeychainInfo != null ) {
					return;
				}
				string sNewFilePath = Path.Combine( AppBase.AppBase.Singleton.MyDocumentsPath, sNewFileName );
				File.Move( aWalletInfo.FilePath, sNewFilePath );
				aWalletInfo.FilePath		= sNewFilePath;
				aWalletInfo.ModifiedTime	= DateTime.MinValue;
				RefreshWalletList( false );
			}
			catch( Exception e ) {
				AppBase.AppBase.Singleton.Logging.Exception( e, "Rename wallet", true );
			}
		}
		/// <summary>
		/// True only when the cloud is authorized, supports deletion and the wallet's sync state is
		/// one of the four listed; every other state gives false.
		/// </summary>
		public bool CanDeleteWalletFromCloud(WalletInfo aWalletInfo ) {
			bool fCanDeleteFromCloud = false;
			if ( CloudAuthorized && m_aCloud.SupportsDeleteFile ) {
				WalletSyncState eState = aWalletInfo.SyncState;
				switch( eState ) {
				case WalletSyncState.LocalOnly:
				case WalletSyncState.LocalOutdated:
				case WalletSyncState.RemoteOnly:
				case WalletSyncState.RemoteOutdated:
					fCanDeleteFromCloud = true;
					break;
				}
			}
			return fCanDeleteFromCloud;
		}
		/// <summary>
		/// Removes local data first: a keychain deletes its local files and, when cloud removal is
		/// wanted, leaves a deleted marker; a plain wallet file is deleted if it exists. Cloud
		/// removal then takes the keychain queue path or the single-file path.
		/// </summary>
		public void DeleteWallet( WalletInfo aWalletInfo, bool fDeleteAlsoFromCloud ) {
			string sFilePath = aWalletInfo.FilePath;

			try {
				if ( aWalletInfo as KeychainInfo != null ) {
					( aWalletInfo as KeychainInfo ).DeleteLocalFiles();
					if ( fDeleteAlsoFromCloud ) {
						WalletInfo.CreateDeletedMarkerFile( aWalletInfo.FileName );
					}
				} else if ( File.Exists( sFilePath ) ) {
					File.Delete( sFilePath );
				}

				if ( fDeleteAlsoFromCloud && CanDeleteWalletFromCloud( aWalletInfo ) ) {
					if ( aWalletInfo as KeychainInfo != null ) {
						DeleteKeychainFromCloud( aWalletInfo as KeychainInfo );
						// Starts processing the delete and push entries that
						// DeleteKeychainFromCloud has just queued.
						CloudStartMergeKeychainEntries();
					}
					else {
						m_aCloudWalletInfo = aWalletInfo;
						m_aCloud.DeleteFile( aWalletInfo.FileName );
					}
				}

				// Modified times are saved before the list is rebuilt, so the rebuilt entries see
				// the updated state.
				m_aModifiedTimes.Save( true );
				RefreshWalletList( false );
			}
			catch( Exception e ) {
				AppBase.AppBase.Singleton.Logging.Exception( e, "Delete Wallet/Keychain", true );
			}
		}
		/// <summary>
		/// Creates the file stamped with the NTP time and returns the list entry for it, or null
		/// when Create does not succeed.
		/// </summary>
		public WalletInfo CreateWallet(string sFileName, string sPassword, bool bIsKeychain = false) {
			string sFilePath = Path.Combine( AppBase.AppBase.Singleton.MyDocumentsPath, sFileName );
			WalletInfo aWalletInfo;
			if(bIsKeychain) {
				aWalletInfo = new KeychainInfo( this, sFilePath, Util.NTPServerRequest.Get() );
			}
			else {
				aWalletInfo = new WalletInfo( this, sFilePath, Util.NTPServerRequest.Get() );
			}
			SubFileResult aResult = aWalletInfo.Create( sPassword );
			if ( aResult == SubFileResult.Success ) {
				// BinarySearch needs the list sorted in the order of WalletInfo's default
				// comparer. If an equal entry exists (for example a cloud-only one), that object
				// is updated and returned instead of the new one.
				int nIndex = m_vWalletList.BinarySearch( aWalletInfo );
				if ( nIndex >= 0 ) {
					WalletInfo aInfo = m_vWalletList[nIndex];
					aInfo.FilePath = aWalletInfo.FilePath;
					aInfo.ModifiedTime = aWalletInfo.ModifiedTime;
					aWalletInfo = aInfo;
				}
				else {
					this._Insert( aWalletInfo );
				}

				m_aModifiedTimes.Save( true );
				OnWalletListChanged( new WalletListChangedEventArgs( false ) );
				return aWalletInfo;
			}
			return null;
		}

		/// <summary>
		/// Example: keychain "Home" and file "Home_" + 36-character GUID + ".bin" give the length
		/// 4+1+36+1+3 = 45, and the 36 characters from index 5 are returned. Any other shape
		/// returns "".
		/// </summary>
		public static string GetAttachmentGuidFromFilename( string sFileName, string sKeychainName ) {
			if ( !sFileName.EndsWith( ".bin" ) ) { return ""; }
			if ( !sFileName.StartsWith( sKeychainName + "_" ) ) { return ""; }
			int nGuidLength = 36;
			int nLength = sKeychainName.Length + 1 + nGuidLength + 1 + "bin".Length;
			if ( sFileName.Length != nLength ) { return ""; }
			return sFileName.Substring( sKeychainName.Length + 1, nGuidLength );
		}
		public static bool IsKeychainAttachmentFile( string sFileName, string sKeychainName ) {
			return GetAttachmentGuidFromFilename( sFileName, sKeychainName ) != "";
		}

		/// <summary>
		/// Same shape for ".spe" entry files, with 2 counting the underscore and the dot:
		/// "Home_&lt;guid&gt;.spe" must be 4+2+36+3 = 45 characters long. The last underscore must
		/// sit directly after the keychain name.
		/// </summary>
		public static string GetEntryGuidFromFilename( string sFileName, string sKeychainName ) {
			if ( sFileName.LastIndexOf( '_' ) != sKeychainName.Length ) { return ""; }
			if ( !sFileName.StartsWith( sKeychainName + "_" ) ) { return ""; }
			if ( !sFileName.EndsWith( ".spe" ) ) { return ""; }
			int nGuidLength = 36;
			int nLength = sKeychainName.Length + 2 + nGuidLength + "spe".Length;
			if ( !sFileName.EndsWith( ".spe" ) ) { return ""; }
			if ( sFileName.Length != nLength ) { return ""; }
			return sFileName.Substring( sKeychainName.Length + 1, nGuidLength );
		}
		protected bool IsKeychainEntryFile( string sFileName, string sKeychainName ) {
			return GetEntryGuidFromFilename( sFileName, sKeychainName ) != "";
		}

		/// <summary>
		/// Picks cached cloud files of up to three kinds, each switched on by its flag. The header
		/// is "&lt;keychain name&gt;.spm", and container files are recognised by
		/// KeychainContainerFile. Without a cloud listing, the list is empty.
		/// </summary>
		protected List<CloudFile> GetKeychainCloudFiles( KeychainInfo aInfo
			, bool bAddEntryFiles = false, bool bAddHeaderFile = false, bool bAddContainerFile = false
		) {
			List<CloudFile> vFiles = new List<CloudFile>();
			if ( m_vCloudFiles == null ) { return vFiles; }

			foreach ( CloudFile aCloudFile in m_vCloudFiles.Values ) {
				string sFileName = aCloudFile.FileName;
				bool fIsEntryFile	= IsKeychainEntryFile( sFileName, aInfo.WalletName );
				bool fIsHeaderFile	= sFileName == aInfo.WalletName + ".spm";
				bool fIsContainerFile = KeychainContainerFile.IsContainerFile( sFileName, aInfo );
				if ( (bAddEntryFiles && fIsEntryFile) || (bAddHeaderFile && fIsHeaderFile) 
					|| (bAddContainerFile && fIsContainerFile)
				) {
					vFiles.Add( aCloudFile );
				}
			}
			return vFiles;
		}
		/// <summary>
		/// Returns the keychain's ".bin" attachment files keyed by file name. A null GUID list
		/// means all attachments; otherwise only GUIDs in the list are kept.
		/// </summary>
		protected Dictionary<string, CloudFile> GetKeychainAttachmentCloudFiles( KeychainInfo aInfo, List<string> listAttachmentEntries = null ) {
			Dictionary<string,CloudFile> dicFiles = new Dictionary<string, CloudFile>();
			if ( m_vCloudFiles == null ) { return dicFiles; }

			foreach ( CloudFile aCloudFile in m_vCloudFiles.Values ) {
				string sFileName = aCloudFile.FileName;
				string sAttachmentGuid	= GetAttachmentGuidFromFilename(sFileName, aInfo.WalletName);
				if ( sAttachmentGuid != "" ) {
					if ( null == listAttachmentEntries || listAttachmentEntries.Contains( sAttachmentGuid ) ) {
						dicFiles[sFileName] = m_vCloudFiles[sFileName];
					}
				}
			}
			return dicFiles;
		}

		/// <summary>
		/// For keychains, first fills missing modified times for the files GetLocalFiles returns,
		/// since the sync state depends on those times. Local-only or newer files are pushed unless
		/// bPullOnly is set, and cloud-only or newer files are pulled. Returns true whenever a
		/// transfer was requested.
		/// </summary>
		public bool SyncKeychainHeader( WalletInfo aWalletInfo, bool bPullOnly = false ) {
			if ( aWalletInfo.IsKeychain ) {
				RepairMissingModifiedTimes( ( aWalletInfo as KeychainInfo ).GetLocalFiles( false, true, false, false ) );
			}

			WalletSyncState eState = aWalletInfo.SyncState;
			switch (eState) {
			case WalletSyncState.LocalOnly:
			case WalletSyncState.RemoteOutdated:
				if (!bPullOnly) {
					CloudStartPushFile(aWalletInfo);
					return true;
				}
				break;
			case WalletSyncState.LocalOutdated:
			case WalletSyncState.RemoteOnly:
				CloudStartPullFile(aWalletInfo);
				return true;
			}
			return false;
		}
		/// <summary>
		/// Only fills the queues: every entry, header and container file, plus every attachment,
		/// goes to the delete queue, and a new deleted-marker file goes to the push queue. The
		/// caller must then call CloudStartMergeKeychainEntries.
		/// </summary>
		public void DeleteKeychainFromCloud( KeychainInfo aInfo ) {
			if ( !CloudAvailable || !CloudAuthorized || m_vCloudFiles == null ) { return; }

			m_aCloudMergeKeychainInfo = aInfo;
			foreach ( CloudFile aCloudFile in GetKeychainCloudFiles( aInfo, true, true, true ) ) {
				this.m_vFilesToDelete.Add( aCloudFile.FileName );
			}
			// delete attachments
			Dictionary<string, CloudFile>dicCloudFiles = GetKeychainAttachmentCloudFiles( aInfo );
			this.m_vFilesToDelete.AddRange( dicCloudFiles.Keys );

			// Add deleted marker
			string sMarkerFilePath = WalletInfo.CreateDeletedMarkerFile( aInfo.FileName );
			// When RefreshWalletList later sees this marker in the cloud listing, it deletes the
			// keychain's local entry files and its header.
			this.m_vFilesToPush.Add(sMarkerFilePath);
		}

		/// <summary>
		/// A MinValue time means no time was recorded, so the file system's last write time in UTC
		/// is used instead. The times are then saved with Save(false).
		/// </summary>
		private void RepairMissingModifiedTimes(List<string> vLocals) {
			foreach(var sLocal in vLocals) {
				if ( this.ModifiedTimes[ sLocal ] == DateTime.MinValue && File.Exists( sLocal ) ) {
					this.ModifiedTimes[sLocal] = File.GetLastWriteTimeUtc( sLocal );
				}
			}
			this.ModifiedTimes.Save( false );
		}

		/// <summary>
		/// Works out what must move between local storage and cloud for one keychain and fills the
		/// three queues. It starts nothing; CloudStartMergeKeychainEntries does that. It returns
		/// early, with only the container queued, when the cloud container must be pulled first.
		/// </summary>
		public void MergeKeychainFiles( KeychainInfo aInfo = null, List<string> vDeletedEntries = null ) {
			AppBase.AppBase.Singleton.Logging.Log( "Merge: Start" );
			if ( m_aCloud != null ) {
				AppBase.AppBase.Singleton.Logging.Log( "CloudState " + m_aCloud.State.ToString() );
			}
			if ( !CloudAvailable || !CloudAuthorized || m_vCloudFiles == null ) {
				AppBase.AppBase.Singleton.Logging.Log( "Merge: Skip CloudAvailable " + CloudAvailable.ToString() + " CloudAuthorized " + CloudAuthorized.ToString() + " m_vCloudFiles " + (m_vCloudFiles == null ? "null" : m_vCloudFiles.Count.ToString()) );
				return;
			}

			// Clearing here drops any queue left from an earlier merge, so each call rebuilds the
			// queues from scratch.
			m_vFilesToPull.Clear();
			m_vFilesToPush.Clear();
			m_vFilesToDelete.Clear();
			if (aInfo != null) {
				m_aCloudMergeKeychainInfo = aInfo;
			}
			else {
				aInfo = m_aCloudMergeKeychainInfo;
			}
			// A non-empty list replaces the keychain's deleted entries; otherwise the keychain's
			// own list is used, and null becomes an empty list further down.
			if ( vDeletedEntries != null && vDeletedEntries.Count > 0 ) {
				aInfo.Keychain.DeletedEntries = vDeletedEntries;
			}
			else {
				vDeletedEntries = aInfo.Keychain.DeletedEntries;
			}
			aInfo.CleanupLocalDeletedEntries();
			if ( vDeletedEntries == null ) { vDeletedEntries = new List<string>(); }
			AppBase.AppBase.Singleton.Logging.Log( "Merge: DeletedEntries count: " + ( vDeletedEntries == null ? "null" : vDeletedEntries.Count.ToString() ) );

			// Repair missing dates:
			RepairMissingModifiedTimes( aInfo.GetLocalFiles( true, true, false, false ) );

			long? nModifiedLocal = KeychainContainerFile.GetLatestLocalTimestamp( aInfo );
			long? nModifiedCloud = KeychainContainerFile.GetLatestCloudTimeStamp( aInfo, m_vCloudFiles );
			AppBase.AppBase.Singleton.Logging.Log( "Merge: Latest Local  " + nModifiedLocal.ToString() );
			AppBase.AppBase.Singleton.Logging.Log( "Merge: Latest Cloud  " + nModifiedCloud.ToString() );

			// Example: local 100 and cloud 120 queue a pull of the cloud container and return; the
			// pull handler later extracts it and calls this method again. Local 120 and cloud 100
			// extract the local container and queue it for push. Equal values only extract.
			// Without a local container, a cloud container is pulled; with neither, a new
			// container with timestamp 0 is built.
			if( nModifiedLocal.HasValue) {
				if (nModifiedCloud.HasValue && (nModifiedCloud > nModifiedLocal)) {
					// Pull newer Container from Cloud!
					m_containerfile = new KeychainContainerFile(aInfo, m_aModifiedTimes, vDeletedEntries, nModifiedCloud.Value);
					m_vFilesToPull.Add(m_containerfile.FilePath);
					return;
				}
				else {
					m_containerfile = new KeychainContainerFile(aInfo, m_aModifiedTimes, vDeletedEntries, nModifiedLocal.Value);
					m_containerfile.ExtractEntries();
					if (nModifiedCloud.HasValue && (nModifiedLocal > nModifiedCloud)) {
						// Push newer Container
						m_vFilesToPush.Add(m_containerfile.FilePath);
					}
				}
			}
			else {
				if( nModifiedCloud.HasValue) {
					m_containerfile = new KeychainContainerFile(aInfo, m_aModifiedTimes, vDeletedEntries, nModifiedCloud.Value);
					m_vFilesToPull.Add(m_containerfile.FilePath);
					return;
				}
				else {
					m_containerfile = new KeychainContainerFile(aInfo, m_aModifiedTimes, vDeletedEntries, 0);
				}
			}
			m_containerfile.DeactivateContainerOnLackOfCloudContainerfiles(m_vCloudFiles);


			string sDirectoryName = Path.GetDirectoryName( aInfo.FilePath );
			List<string> vLocals = aInfo.GetLocalFiles( true, true, false, false );

			// Cloud entry and header files whose GUID is in the deleted list are queued for cloud
			// deletion. The others are compared with the local time recorded for the same name in
			// the keychain's folder.
			foreach( CloudFile aCloudFile in GetKeychainCloudFiles( aInfo, true, true, false ) ) {
				string sGuid = WalletManager.GetEntryGuidFromFilename( aCloudFile.FileName, aInfo.WalletName );
				if ( sGuid != "" && vDeletedEntries.Contains( sGuid ) ) {
					// Cloud files has to be deleted!
					this.m_vFilesToDelete.Add(aCloudFile.FileName);
				}
				else {
					string sLocalFilePath = Path.Combine(sDirectoryName, aCloudFile.FileName);
					DateTime dtLocal = m_aModifiedTimes[sLocalFilePath];
					double nDiffCloudLocalTimeSeconds = Math.Abs((aCloudFile.Modified - dtLocal).TotalSeconds);
					// && binds tighter than ||. A file acts when the times differ by more than 17
					// seconds, or when the local copy is newer and was a quick save. Example:
					// cloud 10 s and local 20 s differ by 10, so the file is pushed only after a
					// quick save; local 40 s differs by 30 and qualifies.
					if ( nDiffCloudLocalTimeSeconds > 17 || dtLocal > aCloudFile.Modified && m_aModifiedTimes.WasLocalQuickSave(sLocalFilePath)) {
						if ( dtLocal > aCloudFile.Modified ) {
							// A newer local file is pushed only if it is newer than the version
							// the container already holds for that entry.
							if (m_containerfile.IsNewerThanContainerEntryVersion(sLocalFilePath)) {
								this.m_vFilesToPush.Add(sLocalFilePath);
							}
						}
						else if ( dtLocal < aCloudFile.Modified ) {
							this.m_vFilesToPull.Add(sLocalFilePath);
						}
					}
				}
			}
			// Local files missing from the cloud listing and not marked deleted are pushed if they
			// are newer than the container's copy.
			foreach ( string sLocalFile in vLocals ) {
				string sLocalFilename = Path.GetFileName( sLocalFile );
				string sGuid = WalletManager.GetEntryGuidFromFilename( sLocalFilename, aInfo.WalletName );
				if ( !m_vCloudFiles.ContainsKey( sLocalFilename ) && !vDeletedEntries.Contains( sGuid ) ) {
					if (m_containerfile.IsNewerThanContainerEntryVersion(sLocalFile)) {
						this.m_vFilesToPush.Add(sLocalFile);
					}
				}
			}

			// With nothing to pull, if the container passes its threshold and is written, only the
			// container is pushed. The push handler then queues the separate entry and container
			// files for deletion.
			if (this.m_vFilesToPull.Count == 0 && m_containerfile.IsThresholdExceeded() && m_containerfile.CreateFile()) {
				m_vFilesToPush.Clear();
				m_vFilesToPush.Add( m_containerfile.FilePath );
			}
		}

		/// <summary>
		/// Sum of the three queues; zero means nothing is pending.
		/// </summary>
		public int NumEntriesToSync { get {
			return m_vFilesToPull.Count + m_vFilesToPush.Count + m_vFilesToDelete.Count;
		} }
		public bool NeedsCloudSync { get {
			return NumEntriesToSync > 0;
		} }

		/// <summary>
		/// Starts one operation, in this order: the first pull, else the first push, else the first
		/// delete. Returns false without starting anything when the cloud is unauthorized, offline
		/// or unlisted, when every queue is empty, or when no keychain is set. The handlers treat
		/// false as the end of the merge.
		/// </summary>
		public bool CloudStartMergeKeychainEntries() {
			if ( !CloudAuthorized ) { return false;} 
			if (!IsOnline()) { return false; }

			if ( m_vCloudFiles == null ) { return false;}
			if ( !NeedsCloudSync ) { return false;}
			if ( m_aCloudMergeKeychainInfo == null ) { return false; }
			string sDirectoryName	= Path.GetDirectoryName( m_aCloudMergeKeychainInfo.FilePath );

			if (m_vFilesToPull.Count > 0){
				string sLocalFilename = m_vFilesToPull[0];
				m_aCloud.PullFile( Path.GetFileName( sLocalFilename ), sLocalFilename );
			}
			else if ( m_vFilesToPush.Count > 0 ) {
				AppBase.AppBase.Singleton.Logging.Log( "CloudStartMergeKeychainEntries " + m_aCloud.State.ToString() );
				string sLocalFilename = m_vFilesToPush[0];
				// The push carries the modified time recorded for the file, not its file-system
				// time.
				m_aCloud.PushFile( sLocalFilename, Path.GetFileName( sLocalFilename ), this.m_aModifiedTimes[ sLocalFilename ] );
			}
			else if (m_vFilesToDelete.Count > 0) {
				m_aCloud.DeleteFile(m_vFilesToDelete[0]);
			}
			return true;
		}

		/// <summary>
		/// Skips names already in the list, so a file that exists locally and in the cloud gives
		/// one entry. The extension test is case-sensitive, so a name ending in ".WLT" is not
		/// added.
		/// </summary>
		private void ProcessAddToCombinedList(string sFileName, List<string> listCombinedFilenames) {
			string sFilenameWithoutExt = Path.GetFileNameWithoutExtension(sFileName);
			string sSpmFilename = sFilenameWithoutExt + ".spm";
			string sWltFilename = sFilenameWithoutExt + ".wlt";
			string sEsfFilename = sFilenameWithoutExt + ".esf";
			// Only .spm, .wlt and .esf names reach the combined list. Every other extension is left
			// out.
			if (listCombinedFilenames.Contains(sFileName)) { return; }
			if (sFileName == sSpmFilename || sFileName == sWltFilename || sFileName == sEsfFilename) {
				listCombinedFilenames.Add(sFileName);
			}
		}

		/// <summary>
		/// Waits until no other refresh is running, retrying every 500 ms, then claims the static
		/// flag. It rebuilds the list from local files plus the cloud listing, sorts it and raises
		/// WalletListChanged.
		/// </summary>
		public void RefreshWalletList( bool fAfterFindAllFiles = false ) {
			bool fRepeat = false;
			do {
				lock (_locker_refresh_list) {
					if ( m_bRefreshingList ) {
						// Another thread is already in:
						fRepeat = true;
						Thread.Sleep( 500 );
						AppBase.AppBase.Singleton.Logging.Message( "*** Already in RefreshWalletList!" );
					}
					else {
						// Normal case, we are the only ones
						m_bRefreshingList = true;
						AppBase.AppBase.Singleton.Logging.Info( "*** RefreshWalletList locked." );
						fRepeat = false;
					}
				}
			}
			while( fRepeat );
			AppBase.AppBase.Singleton.Logging.Message( "*** Clear and RefreshWalletList!" );
			// Any exception below is swallowed: the list keeps whatever was added so far and no
			// change event is raised.
			m_vWalletList.Clear();
			try {
				string sMyDocs = AppBase.AppBase.Singleton.MyDocumentsPath;
				if ( m_aModifiedTimes == null ) {
					m_aModifiedTimes = new FileModifiedTimes();
				}

				List<string> vCombinedList = new List<string>();

				string[] vFilenames = Directory.GetFiles( sMyDocs );

				if ( vFilenames != null ) {
					foreach( string sFilePath in vFilenames ) {
						string sFilename = Path.GetFileName( sFilePath );
						this.ProcessAddToCombinedList(sFilename, vCombinedList);
					}
				}

				// Cloud ".esf" files are skipped, so ".esf" wallets appear only when they exist
				// locally.
				if ( m_vCloudFiles != null ) {
					foreach( CloudFile aCloudFile in m_vCloudFiles.Values ) {
						string sFilename = aCloudFile.FileName;
						string sExtension = Path.GetExtension( sFilename );
						if ( sExtension == ".esf" ) {
							continue;
						}
						ProcessAddToCombinedList(sFilename, vCombinedList);
					}
				}
				// Uses the local path when the file exists locally; otherwise uses the path it
				// would have in the documents folder, which is how cloud-only wallets get a path.
				foreach( string sFilename in vCombinedList ) {
					string sFilePath = "";
					if ( sFilePath == "" ) {
						foreach( string sLocalFilePath in vFilenames ) {
							string sLocalFilename = Path.GetFileName( sLocalFilePath );
							if( sLocalFilename == sFilename) {
								sFilePath = sLocalFilePath;
								break;
							}
						}
					}
					if ( sFilePath == "" ) {
						sFilePath = Path.Combine( AppBase.AppBase.Singleton.MyDocumentsPath, sFilename );
					}
					WalletInfo aInfo = null;
					if ( Path.GetExtension( sFilename ) == ".spm" ) {
						string sKeychainName = Path.GetFileNameWithoutExtension(sFilename);
						// keychain
						string sDeletedFilename = WalletInfo.GetDeletedMarkerFilename( sFilename );
						// A deleted marker in the cloud listing makes a local marker, removes the
						// keychain's local entry files and header, and leaves the keychain out of
						// the list.
						if (m_vCloudFiles != null && m_vCloudFiles.ContainsKey( sDeletedFilename ) &&  vFilenames != null) {
							WalletInfo.CreateDeletedMarkerFile(sFilename);
							foreach (var sLocalFilePath in vFilenames) {
								var sLocalFilename = Path.GetFileName(sLocalFilePath);
								if (this.IsKeychainEntryFile(sLocalFilename, sKeychainName)) {
									File.Delete(sLocalFilePath);
								}
							}
							File.Delete(sFilePath);
						}
						else {
							aInfo = new KeychainInfo(this, sFilePath);
						}
					}
					else {
						aInfo = new WalletInfo(this, sFilePath);
					}
					if (aInfo != null) {
						// The attached cloud file is what later sync-state checks compare against.
						if (this.m_vCloudFiles != null && this.m_vCloudFiles.ContainsKey(sFilename)) {
							aInfo.CloudFile = m_vCloudFiles[sFilename];
						}
						m_vWalletList.Add(aInfo);
					}
				}
				// Sorts by WalletName using culture-sensitive string comparison, with null entries
				// placed first.
				m_vWalletList.Sort(delegate ( WalletInfo x, WalletInfo y ) {
					if(x == null && y == null ) { return 0; }
					if(x == null) { return -1; }
					if(y == null) { return 1; }
					return x.WalletName.CompareTo(y.WalletName);
				});
				OnWalletListChanged( new WalletListChangedEventArgs( fAfterFindAllFiles ) );
			}
			catch( Exception ) {
				// ignore
			}
			// Reached after success or a swallowed exception alike, so the flag is always
			// released.
			lock ( _locker_refresh_list ) {
				m_bRefreshingList = false;
				AppBase.AppBase.Singleton.Logging.Info( "*** RefreshWalletList unlocked." );
			}
		}
		
		/// <summary>
		/// Reads the list through the global MainBase.WalletManager, not through this instance.
		/// Keeps KeychainInfo entries, plus ".esf" files when fAddESF is set.
		/// </summary>
		public List<WalletInfo> GetKeychainList(bool fAddESF) {
			List<WalletInfo> vKeychainList = new List<WalletInfo>();
			List<WalletInfo> vWalletList = MainBase.WalletManager.WalletList;
			foreach(var aWallet in vWalletList) {
				if (aWallet as KeychainInfo != null || (fAddESF && Path.GetExtension(aWallet.FileName) == ".esf")) {
					vKeychainList.Add(aWallet);
				}
			}
			return vKeychainList;
		}


		/// <summary>
		/// A null argument while a cloud is connected disconnects: stored credentials are deleted
		/// and every local ".wlt" file in the documents folder is removed. Switching services
		/// cancels the running operation, moves the event subscriptions and saves the service name
		/// ("NONE" for null). The list is refreshed in every case.
		/// </summary>
		public void ConnectCloud( ICloudService aCloud ) {
			if ( aCloud == null && m_aCloud != null ) {
				AppBase.AppBase.Singleton.Logging.Message( "WalletManager.ConnectCloud Disconnect" );
				m_aCloud.DeleteCredentials();
				string sMyDocumentsPath	= AppBase.AppBase.Singleton.MyDocumentsPath;
				string[] vFilenames = Directory.GetFiles( sMyDocumentsPath );

				foreach( string sFilename in vFilenames ) {
					if ( !sFilename.EndsWith( ".wlt" ) ) {continue;}
					File.Delete( sFilename );
				}
			}

			if ( aCloud != m_aCloud ) {
				if ( m_aCloud != null ) {
					CloudCancel();
					m_aCloud.StateChanged -= Cloud_StateChanged;
					m_aCloud.FindAllFilesCompleted -= Cloud_FindAllFilesCompleted;
					m_aCloud.PullFileCompleted -= Cloud_PullFileCompleted;
					m_aCloud.PushFileCompleted -= Cloud_PushFileCompleted;
					m_aCloud.DeleteFileCompleted -= Cloud_DeleteFileCompleted;
					m_aCloud = null;
				}

				m_aCloud = aCloud;
				// The old service's listing is dropped so no cloud state from it carries over.
				m_vCloudFiles = null;

				if ( m_aCloud != null ) {
					m_aCloud.StateChanged += Cloud_StateChanged;
					m_aCloud.FindAllFilesCompleted += Cloud_FindAllFilesCompleted;
					m_aCloud.PullFileCompleted += Cloud_PullFileCompleted;
					m_aCloud.PushFileCompleted += Cloud_PushFileCompleted;
					m_aCloud.DeleteFileCompleted += Cloud_DeleteFileCompleted;
				}
				if ( m_aCloud != null ) {
					OnCloudAuthorizedChanged( EventArgs.Empty );
					AppBase.AppBase.Singleton.Logging.Message( "WalletManager.ConnectCloud Setting Cloud Service " + m_aCloud.Name );
				}
				else {
					AppBase.AppBase.Singleton.Logging.Message( "WalletManager.ConnectCloud Setting Cloud Service NONE" );
				}
				AppBase.AppBase.Singleton.Settings.SetValue( "WalletManager_CloudService", m_aCloud != null ? m_aCloud.Name : "NONE" );
			}

			RefreshWalletList( false );
		}

		public ICloudService Cloud { get { return m_aCloud; } }
		/// <summary>
		/// True in every state except Null and Disposed, so it stays true while authorization is
		/// still running.
		/// </summary>
		public bool CloudAvailable { get {
			return m_aCloud != null && m_aCloud.State != CloudState.Null && m_aCloud.State != CloudState.Disposed;
		} }
		/// <summary>
		/// Unlike CloudAvailable, this also excludes Authorizing.
		/// </summary>
		public bool CloudAuthorized { get {
			return m_aCloud != null && m_aCloud.State != CloudState.Authorizing && m_aCloud.State != CloudState.Disposed && m_aCloud.State != CloudState.Null;
		} }
		public bool CloudHaveFileInfos { get {
			return m_vCloudFiles != null;
		} }
		/// <summary>
		/// True only if FindAllFiles was started; its results arrive in
		/// Cloud_FindAllFilesCompleted.
		/// </summary>
		public bool CloudStartFindAllFiles() {
			if ( !CloudAuthorized ) { return false;} 
			if (!IsOnline()) { return false; }

			try {
				m_aCloud.FindAllFiles();
				return true;
			}
			catch( Exception ) {
				return false;
			}
		}
		public bool CloudStartPullFile(WalletInfo aWalletInfo) {
			if ( !CloudAuthorized ) { return false;} 
			if(!IsOnline()) { return false; }

			try {
				// Stored before the call so the pull handler takes the single-wallet branch;
				// cleared again if starting throws.
				m_aCloudWalletInfo = aWalletInfo;
				m_aCloud.PullFile( Path.GetFileName( aWalletInfo.FilePath ), aWalletInfo.FilePath );
				return true;
			}
			catch( Exception ) {
				m_aCloudWalletInfo = null;
				return false;
			}
		}
		public bool CloudStartPushFile(WalletInfo aWalletInfo) {
			if ( !CloudAuthorized ) { return false; }
			if (!IsOnline()) { return false; }

			try {
				m_aCloudWalletInfo = aWalletInfo;
				m_aCloud.PushFile( aWalletInfo.FilePath, Path.GetFileName( aWalletInfo.FilePath ), this.m_aModifiedTimes[aWalletInfo.FilePath] );
				return true;
			}
			catch( Exception ) {
				m_aCloudWalletInfo = null;
				return false;
			}
		}
		/// <summary>
		/// Cancels only in the five active states listed; in any other state nothing is done.
		/// </summary>
		public void CloudCancel() {
			if ( m_aCloud != null ) {
				CloudState eState = m_aCloud.State;
				switch ( eState ) {
				case CloudState.Authorizing:
				case CloudState.Authorized:
				case CloudState.FindingAllFiles:
				case CloudState.PullingFile:
				case CloudState.PushingFile:
					m_aCloud.Cancel();
					break;
				}
			}
		}

		/// <summary>
		/// A Null state drops the cloud listing and rebuilds the list from local files alone, then
		/// tells listeners that authorization changed.
		/// </summary>
		private void Cloud_StateChanged( object sender, EventArgs e ) {
			m_fnInvoker( () => {
				if ( m_aCloud.State == CloudState.Null ) {
					m_vCloudFiles	= null;
					// wait for authorization...
					RefreshWalletList( false );
					OnCloudAuthorizedChanged( EventArgs.Empty );
				}
			});
		}
		/// <summary>
		/// Null Files leaves the previous listing in place, but the list is still refreshed and
		/// AsyncCompleted still fires. The new dictionary is shared with FileModifiedTimes.
		/// </summary>
		private void Cloud_FindAllFilesCompleted( object sender, CloudFindAllFilesAsyncCompletedEventArgs e ) {
			m_fnInvoker( () => {
				if ( e.Files != null ) {
					m_vCloudFiles = new Dictionary<string, CloudFile>();
					foreach( CloudFile aFileInfo in e.Files ) {
						m_vCloudFiles[aFileInfo.FileName] = aFileInfo;
					}
					if ( m_aModifiedTimes == null ) {
						m_aModifiedTimes = new FileModifiedTimes();
					}
					m_aModifiedTimes.CloudFiles = m_vCloudFiles;
				}
				RefreshWalletList( true );
				OnAsyncCompleted( e );
			});
		}
		/// <summary>
		/// Single-wallet pulls update the wallet's cloud file and time. Queue pulls record the
		/// time, dequeue the file, rerun the merge after a container pull and continue with the
		/// next operation.
		/// </summary>
		private void Cloud_PullFileCompleted( object sender, CloudPullFileAsyncCompletedEventArgs e ) {
			m_fnInvoker( () => {
				WalletInfo aInfo = m_aCloudWalletInfo;
				m_aCloudWalletInfo = null;
				if ( !e.Cancelled && e.Error == null ) {
					if ( aInfo != null ) {
						if ( m_vCloudFiles.ContainsKey( aInfo.FileName ) ) {
							aInfo.CloudFile	= m_vCloudFiles[aInfo.FileName];
							aInfo.ModifiedTime = aInfo.CloudFile.Modified;
							m_aModifiedTimes.Save( false ); // Don't dirty cloud service here..
						}
						OnWalletListChanged( new WalletListChangedEventArgs( false ) );
					}
					else{
						string sFilePath = this.m_vFilesToPull[0];
						// Recording the cloud's modified time as the local time makes the next
						// merge see both copies as equal.
						this.m_aModifiedTimes[ sFilePath ] = m_vCloudFiles[Path.GetFileName( sFilePath )].Modified;

						if (m_vFilesToPull.Count > 0) {
							m_vFilesToPull.RemoveAt( 0 );
						}
						if ( KeychainContainerFile.IsContainerFile( sFilePath, m_containerfile.KeychainInfo ) ) {
							m_containerfile.ExtractEntries();
							// After extraction the merge runs again and rebuilds all three queues
							// from the newly extracted entries.
							MergeKeychainFiles();
						}
					
						if ( m_vFilesToPull.Count == 0 && m_containerfile.IsThresholdExceeded() ) {
							m_containerfile.CreateFile();
							MergeKeychainFiles();
						}
						// When nothing further starts, the times are saved and
						// KeychainEntriesMerged marks the end of the merge.
						if ( !CloudStartMergeKeychainEntries() ) {
							this.m_aModifiedTimes.Save( false );
							OnKeychainEntriesMerged( EventArgs.Empty );
						}
					}
				}
				else {
					// A failed or cancelled queue pull is dropped without retry, and processing
					// moves on to the next item.
					AppBase.AppBase.Singleton.Logging.Message( "Error pulling file " + e.FileName + ": " + ( e.Cancelled ? "Cancelled" : e.Error.ToString() ) );
					if ( aInfo == null ) {
						if ( m_vFilesToPull.Count > 0 ) {
							m_vFilesToPull.RemoveAt( 0 );
						}
						if ( !CloudStartMergeKeychainEntries() ) {
							this.m_aModifiedTimes.Save( false );
							OnKeychainEntriesMerged( EventArgs.Empty );
						}
					}
				}
			OnAsyncCompleted( e );
			});
		}

		/// <summary>
		/// Stamps the entry with the NTP time so the next merge sees the local copy as newer.
		/// </summary>
		public void OnKeychainEntrySaved( string sFilePath ) {
			DateTime dtNow = Quatetec.Util.NTPServerRequest.Get();
			this.m_aModifiedTimes[ sFilePath ] = dtNow;
			this.m_aModifiedTimes.Save( false );
		}

		/// <summary>
		/// Linear, case-sensitive match on FileName; returns the position, or -1 when nothing
		/// matches.
		/// </summary>
		protected int _GetWalletFileIndex( string sFileName ) {
			int nIndex = 0;
			foreach( WalletInfo aInfo in m_vWalletList ) {
				if (aInfo.FileName == sFileName) {
					return nIndex;
				}
				nIndex++;
			}
			return -1;
		}
		/// <summary>
		/// Single-wallet pushes store the returned cloud file and its time. Queue pushes also
		/// update the cloud listing and the matching list entry, record the time, dequeue the file,
		/// and after a container push queue the older cloud files for deletion.
		/// </summary>
		private void Cloud_PushFileCompleted( object sender, CloudPushFileAsyncCompletedEventArgs e ) {
			m_fnInvoker( () => {
				WalletInfo aInfo = m_aCloudWalletInfo;
				m_aCloudWalletInfo = null;
				if ( !e.Cancelled && e.Error == null ) {
					if ( aInfo != null ) {
						if ( e.CloudFile != null ) {
							aInfo.CloudFile		= e.CloudFile;
							aInfo.ModifiedTime	= e.CloudFile.Modified;
							this.m_aModifiedTimes.Save( false ); // Don't dirty cloud service here..
							m_vCloudFiles[e.CloudFile.FileName] = e.CloudFile;
						}
						OnWalletListChanged( new WalletListChangedEventArgs( false ) );
					}
					else{
						m_vCloudFiles[e.CloudFile.FileName]	= e.CloudFile;
						int nWalletListIndex = this._GetWalletFileIndex( e.CloudFile.FileName );
						if ( nWalletListIndex >= 0 ) {
							m_vWalletList[nWalletListIndex].CloudFile = e.CloudFile;
						}
						if( m_vFilesToPush.Count > 0 ) {
							string sFilePath = this.m_vFilesToPush[0];

							// Stores the cloud's time as the local time so the next merge finds no
							// difference for this file.
							this.m_aModifiedTimes[ sFilePath ] = e.CloudFile.Modified;
							m_vCloudFiles[ e.CloudFile.FileName ] = e.CloudFile;
							m_vFilesToPush.RemoveAt( 0 );
						}
						else{
							AppBase.AppBase.Singleton.Logging.Message( "Cloud_PushFileCompleted " + e.CloudFile.FileName + " but list is empty" );
						}
						// Special case: if keychain container file is pushed, we can delete cloud files!
						if( KeychainContainerFile.IsContainerFile( e.CloudFile.FileName, this.m_aCloudMergeKeychainInfo ) ) {
							// Entry and container files other than the one just pushed are queued
							// for deletion; header files are not requested here.
							foreach( CloudFile aCloudFile in GetKeychainCloudFiles( this.m_aCloudMergeKeychainInfo, true, false, true ) ) {
								if( aCloudFile.FileName != e.CloudFile.FileName ) {
									this.m_vFilesToDelete.Add( aCloudFile.FileName );
									AppBase.AppBase.Singleton.Logging.Log( "Container pushed: Delete " + aCloudFile.FileName );
								}
							}
						}
					
						if ( !CloudStartMergeKeychainEntries() ) {
							this.m_aModifiedTimes.Save( false );
							OnKeychainEntriesMerged( EventArgs.Empty );
						}
					}
				}
				else {
					AppBase.AppBase.Singleton.Logging.Message( "Error pushing file " + ( e.CloudFile == null ? "null" : e.CloudFile.FileName ) + ": " + ( e.Cancelled ? "Cancelled" : e.Error.ToString() ) );
					// A failed queue push is dropped and the next operation starts; an already
					// empty queue is only logged.
					if ( aInfo == null ) {
						if ( m_vFilesToPush.Count > 0 ) {
							m_vFilesToPush.RemoveAt( 0 );
						}
						else {
							AppBase.AppBase.Singleton.Logging.SendToRemote( "Cloud_PushFileCompleted", "OnErrorOrCancel but list is empty" + new Dictionary<string, string>{ { "current file", e.CloudFile.FileName} }, null, false );
							AppBase.AppBase.Singleton.Logging.Message( "Cloud_PushFileCompleted_OnErrorOrCancel " + e.CloudFile.FileName + " but list is empty" );
						}
						if ( !CloudStartMergeKeychainEntries() ) {
							this.m_aModifiedTimes.Save( false );
							OnKeychainEntriesMerged( EventArgs.Empty );
						}
					}
				}
				OnAsyncCompleted( e );
			});
		}

		/// <summary>
		/// Single-wallet deletes remove the name from the listing and clear the wallet's cloud
		/// file. Queue deletes remove the head name from the listing and the queue, then continue.
		/// </summary>
		private void Cloud_DeleteFileCompleted( object sender, AsyncCompletedEventArgs e ) {
			m_fnInvoker( () => {
				WalletInfo aInfo = m_aCloudWalletInfo;
				m_aCloudWalletInfo = null;
				if ( !e.Cancelled && e.Error == null ) {
					if ( aInfo != null ) {
						if(m_vCloudFiles.ContainsKey(aInfo.FileName)) {
							m_vCloudFiles.Remove(aInfo.FileName);
							aInfo.CloudFile = null;
						}
						OnWalletListChanged( new WalletListChangedEventArgs( false ) );
					}
					else{
						if (m_vFilesToDelete.Count > 0) {
							string sFilename = Path.GetFileName(m_vFilesToDelete[0]);
							if (m_vCloudFiles.ContainsKey(sFilename)) {
								m_vCloudFiles.Remove(sFilename);
							}
							m_vFilesToDelete.RemoveAt(0);
						}

						if ( !CloudStartMergeKeychainEntries() ) {
							OnKeychainEntriesMerged( EventArgs.Empty );
						}
					}
				}
				else {
					// A failed queue delete is dropped without retry so the remaining queue still
					// runs.
					if ( aInfo == null ) {
						if ( m_vFilesToDelete.Count > 0 ) {
							m_vFilesToDelete.RemoveAt( 0 );
						}
						if ( !CloudStartMergeKeychainEntries() ) {
							OnKeychainEntriesMerged( EventArgs.Empty );
						}
					}
				}
				OnAsyncCompleted( e );
			});
		}

		/// <summary>
		/// Each raiser checks for subscribers first; they are virtual so a subclass can intercept
		/// the event.
		/// </summary>
		protected virtual void OnAsyncCompleted( AsyncCompletedEventArgs e ) {
			if ( AsyncCompleted != null ) {
				AsyncCompleted( this, e );
			}
		}
		protected virtual void OnWalletListChanged( WalletListChangedEventArgs e ) {
			if ( WalletListChanged != null ) {
				WalletListChanged( this, e );
			}
		}
		protected virtual void OnKeychainEntriesMerged( EventArgs e ) {
			if ( KeychainEntriesMerged != null ) {
				KeychainEntriesMerged( this, e );
			}
		}
		protected virtual void OnCloudAuthorizedChanged( EventArgs e ) {
			if ( CloudAuthorizedChanged != null ) {
				CloudAuthorizedChanged( this, e );
			}
		}

		/// <summary>
		/// Any wallet change saves the modified times with Save(true).
		/// </summary>
		internal void NotifyWalletInfoChanged( WalletInfo aWallet ) {
			m_aModifiedTimes.Save( true );
		}
		#region Implementation of IList<WalletInfo>

		/// <summary>
		/// ~nIndex turns BinarySearch's negative result into the sorted insertion point; when an
		/// equal entry already exists, nothing is inserted.
		/// </summary>
		private void _Insert( WalletInfo aWalletInfo ) {
			int nIndex	= m_vWalletList.BinarySearch( aWalletInfo );
			if ( nIndex < 0 ) {
				m_vWalletList.Insert( ~nIndex, aWalletInfo );
			}
		}

		public int IndexOf( WalletInfo aItem ) {
			return m_vWalletList.IndexOf( aItem );
		}
		/// <summary>
		/// Index-based insertion is refused because the list must stay sorted and is built only by
		/// this class.
		/// </summary>
		public void Insert( int nIndex, WalletInfo aItem ) {
			throw new NotSupportedException();
		}
		public void RemoveAt( int nIndex ) {
			throw new NotSupportedException();
		}

		public WalletInfo this[int nIndex] {
			get { return m_vWalletList[nIndex]; }
			set { throw new NotSupportedException(); }
		}

		public System.Collections.IEnumerator GetEnumerator() {
			return m_vWalletList.GetEnumerator();
		}
		public void Add( WalletInfo aItem ) {
			throw new NotSupportedException();
		}
		public void Clear() {
			throw new NotSupportedException();
		}
		public bool Contains( WalletInfo aItem ) {
			return m_vWalletList.Contains( aItem );
		}
		public void CopyTo( WalletInfo[] vArray, int nArrayIndex ) {
			m_vWalletList.CopyTo( vArray, nArrayIndex );
		}

		public int Count {
			get { return m_vWalletList.Count; }
		}
		public bool IsReadOnly {
			get { return true; }
		}
		/// <summary>
		/// True while any of the three queues still holds work.
		/// </summary>
		public bool KeychainEntryCloudOperationActive { get {
			return this.NeedsCloudSync;
		} }

		internal List<WalletInfo> WalletList { get {
			return m_vWalletList; 
		} }

		public FileModifiedTimes ModifiedTimes { get { return m_aModifiedTimes; } }

		public bool Remove( WalletInfo aItem ) {
			throw new NotSupportedException();
		}

		IEnumerator<WalletInfo> IEnumerable<WalletInfo>.GetEnumerator () {
			return m_vWalletList.GetEnumerator();
		}
		#endregion

		/// <summary>
		/// Returns the cached result when the last real check was less than 5 seconds ago. Example:
		/// an offline check at 0 s means a call at 3 s returns false without a new check and shows
		/// no message, even when fShowErrorMessage is set.
		/// </summary>
		public bool IsOnline(bool fShowErrorMessage = false) {
			if ((DateTime.UtcNow - m_dtLastOnlineCheck).TotalSeconds < 5) { return m_fIsOnline; }
			m_fIsOnline = OnlineStatus.IsOnline("");
			m_dtLastOnlineCheck = DateTime.UtcNow;
			if (!m_fIsOnline) {
				if (fShowErrorMessage) {
					MsgBoxImpl.ShowError(TxtImpl.Get("startactivity_networknotavailable"));
				}
			}
			return m_fIsOnline;
		}
	}
}
