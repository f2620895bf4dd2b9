using System;
using System.IO;

using Quatetec.Util;
using Quatetec.SubFileSystem;

namespace Quatetec
{
    #region WalletInfo object
    /// <summary>
    /// Information about a wallet: File path, physical file name, and wallet name.
    /// </summary>
    public class WalletInfo : IComparable
    {
        #region Fields

        /// <summary>
        /// WalletManager object responsible for the wallet file
        /// </summary>
        protected WalletManager m_aManager;

        /// <summary>
        /// File path of the wallet file
        /// </summary>
        protected string m_sFilePath;

        /// <summary>
        /// Last modification time of the wallet file from file system
        /// </summary>
        protected DateTime m_tModifiedTime;

        /// <summary>
        /// CloudFile object
        /// </summary>
        protected CloudFile m_aCloudFile;

        /// <summary>
        /// Security flags information for the wallet
        /// </summary>
        private SubFileSecurityFlags m_nSecFlags;

        /// <summary>
        /// GUID for the wallet file
        /// </summary>
        private Guid m_tFileGuid;

        /// <summary>
        /// Our own SubFile interface object, used for synching wallets
        /// </summary>
        private SubFile m_aSubFile;
        #endregion

        #region Object construction
        /// <summary>
        /// WalletInfo object constructor
        /// </summary>
        /// <param name="aManager">WalletManager object responsible for the wallet</param>
        /// <param name="sFilePath">Absolute file path to the wallet file. Can be null if not known yet.</param>
        /// <param name="tModifiedTime">Algoritmically created datetime that defines which file is newer when comparing two.</param>
        internal WalletInfo(WalletManager aManager, string sFilePath, DateTime? tModifiedTime = null)
        {
            m_aManager = aManager;
            m_sFilePath = sFilePath;

            // A time is recorded only when given; otherwise ModifiedTime depends on an entry the
            // manager already holds for this path.
            if (tModifiedTime != null)
                m_aManager.ModifiedTimes[m_sFilePath] = (DateTime)tModifiedTime;
        }
        #endregion


        #region Accessors

        /// <summary>
        /// Physical file name of the wallet file
        /// </summary>
        public virtual string FileName
        {
            get
            {
                return Path.GetFileName(m_sFilePath);
            }
        }

        /// <summary>
        /// Absolute file path to the wallet file
        /// </summary>
        public string FilePath
        {
            get
            {
                return m_sFilePath;
            }
            internal set
            {
                m_sFilePath = value;
            }
        }

        /// <summary>
        /// Wallet Name aka File name without extension
        /// </summary>
        public string WalletName
        {
            get
            {
                if (m_sFilePath != null && m_sFilePath != "")
                {
                    string sExtension = Path.GetExtension(m_sFilePath).ToLower();

                    // Only the wallet, keychain and ".esf" extensions are stripped, compared
                    // case-insensitively; any other file keeps its full name.
                    if (sExtension == ".wlt" || sExtension == ".spm" || sExtension == ".esf")
                        return Path.GetFileNameWithoutExtension(m_sFilePath);

                    return Path.GetFileName(m_sFilePath);
                }

                return null;
            }
        }

        /// <summary>
        /// Algoritmically created datetime that defines which file is newer when comparing two
        /// </summary>
        public DateTime ModifiedTime
        {
            get
            {
                // The time lives in the manager's table keyed by file path, not in this object;
                // changing FilePath makes this getter look up a different entry, and a path with
                // no entry throws.
                return m_aManager.ModifiedTimes[m_sFilePath];
            }
            set
            {
                // Times are normalised to UTC before storing, so values from different time zones
                // compare correctly in SyncState.
                DateTime tUTC = value.ToUniversalTime();

                // Only a changed UTC value is stored and announced, so setting the same time again
                // raises no change notification.
                if (tUTC != ModifiedTime)
                {
                    m_aManager.ModifiedTimes[m_sFilePath] = tUTC;
                    m_aManager.NotifyWalletInfoChanged(this);
                }
            }
        }

        /// <summary>
        /// Does the wallet file exist?
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                try
                {
                    // Any exception from the file check is treated as the file being absent.
                    return (m_sFilePath != null && m_sFilePath != "" && File.Exists(m_sFilePath));
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks if the wallet is of the type wallet or keychain
        /// </summary>
        public bool IsWalletOrKeychain
        {
            get
            {
                return (this.IsWallet || this.IsKeychain);
            }
        }

        /// <summary>
        /// Checks if the wallet is of the type wallet
        /// </summary>
        public bool IsWallet
        {
            get
            {
                // Unlike WalletName, this compares the extension case-sensitively, so ".WLT" is
                // not treated as a wallet.
                return m_sFilePath != null && m_sFilePath != "" && Path.GetExtension(m_sFilePath) == ".wlt";
            }
        }

        /// <summary>
        /// Checks if the wallet is of the type keychain
        /// </summary>
        public bool IsKeychain
        {
            get
            {
                return m_sFilePath != null && m_sFilePath != "" && Path.GetExtension(m_sFilePath) == ".spm";
            }
        }

        public static string GetDeletedMarkerFilename(string sFileName)
        {
            // Only the extension is replaced, so "Home.wlt" gives "Home.deleted"; files differing
            // only in extension share one marker name.
            return Path.GetFileNameWithoutExtension(sFileName) + ".deleted";
        }

        public static string CreateDeletedMarkerFile(string sFileName)
        {
            string sMarkerFilename = GetDeletedMarkerFilename(sFileName);
            // The deletion time comes from a network time request in UTC, not the device clock.
            string sUTCNow = NTPServerRequest.Get().ToString("yyyy-MM-ddTHH:mm:ssZ");
            string sMarkerFileFullPath = Path.Combine(Quatetec.AppBase.AppBase.Singleton.MyDocumentsPath, sMarkerFilename);

            // An existing marker is never overwritten, so the first recorded deletion time is
            // kept.
            if (!File.Exists(sMarkerFileFullPath))
                File.WriteAllText(sMarkerFileFullPath, "{ \"deleted_at\" : \"" + sUTCNow + "\" }");

            return sMarkerFileFullPath;
        }


        /// <summary>
        /// Check the wallet file for errors
        /// </summary>
        public SubFileResult Check()
        {
            return (SubFileResult)(-1);
        }

        /// <summary>
        /// Create a wallet file
        /// </summary>
        /// <param name="sPassword">Password for the new wallet file</param>
        public virtual SubFileResult Create(string sPassword)
        {
            SubFile aSubFile = new SubFile();

            SubFileResult nResult = aSubFile.Create(
                m_sFilePath,
                512,
                sPassword,
                SubFileSecurityFlags.None,
                MainBase.WALLETTYPEGUID,
                0,
                SubFileCipher.AESwithHamacSHA256);

            // On success the container stays open and is kept for later Close and ChangePassword
            // calls; on failure it is closed at once so no handle is left.
            if (nResult == SubFileResult.Success)
            {
                m_nSecFlags = aSubFile.SecurityFlags;
                m_tFileGuid = aSubFile.FileGuid;
                m_aSubFile = aSubFile;
                MainBase.CreateModel(aSubFile);
            }
            else
                aSubFile.Close();

            return nResult;
        }

        /// <summary>
        /// Open the wallet file
        /// </summary>
        /// <param name="sPassword">Password for the wallet file</param>
        /// <param name="xResult">Potential exception corresponding to error code</param>
        public virtual SubFileResult Open(string sPassword, out Exception xResult)
        {
            xResult = null;

            return (SubFileResult)(-1);
        }

        /// <summary>
        /// Close the wallet file
        /// </summary>
        /// <param name="fExpunge">Run file system expunge cleanup routine?</param>
        public virtual void Close(bool fExpunge)
        {
            if (m_aSubFile != null)
            {
                // The model is closed while the container is still open, before the container
                // itself is closed.
                MainBase.CloseModel(m_aSubFile, fExpunge);

                // The modification time is stamped only when the container closes successfully,
                // using the network time so local and cloud times are comparable.
                if (m_aSubFile.Close() == SubFileCloseResult.Success)
                    this.ModifiedTime = NTPServerRequest.Get();

                m_aSubFile = null;
            }

            // Security flags and file GUID are cleared even when no container was open, so a
            // closed wallet never keeps stale values.
            m_nSecFlags = SubFileSecurityFlags.None;
            m_tFileGuid = Guid.Empty;
        }

        /// <summary>
        /// Change the password for the wallet file
        /// </summary>
        /// <param name="sNewPassword">The new password for the wallet file</param>
        public virtual bool ChangePassword(string sNewPassword)
        {
            if (m_aSubFile != null)
            {
                SubFileResult nResult = m_aSubFile.ChangePassword(sNewPassword, SubFileSecurityFlags.None, 0);
                // Security flags are refreshed even when the password change fails, so they always
                // reflect the container's current state.
                m_nSecFlags = m_aSubFile.SecurityFlags;

                return (nResult == SubFileResult.Success);
            }

            // Without an open container there is nothing to re-key, so the call reports failure.
            return false;
        }

        /// <summary>
        /// Remote file system object for this wallet: Object that stores checksums and stuff
        /// </summary>
        public CloudFile CloudFile
        {
            get
            {
                return m_aCloudFile;
            }
            set
            {
                m_aCloudFile = value;
            }
        }

        /// <summary>
        /// The wallet's synchronization state
        /// </summary>
        public WalletSyncState SyncState
        {
            get
            {
                WalletSyncState state = WalletSyncState.Unknown;

                // A missing cloud takes precedence, then missing cloud file information; only
                // after both checks are local and cloud copies compared.
                if (!m_aManager.CloudAvailable)
                    return WalletSyncState.NoCloud;

                if (!m_aManager.CloudHaveFileInfos)
                    return WalletSyncState.Unknown;

                bool bLocalAvailable = this.IsAvailable;

                if (m_aCloudFile != null)
                {
                    if (bLocalAvailable)
                    {
                        DateTime localModified = this.ModifiedTime;
                        DateTime cloudModified = m_aCloudFile.Modified;

                        // A local copy whose time is within 17 seconds of the cloud copy, in
                        // either direction, counts as in sync; only a larger gap decides which
                        // side is outdated. Example: local 10:00:00, cloud 10:00:15 gives InSync,
                        // cloud 10:00:20 gives LocalOutdated.
                        if (Math.Abs((cloudModified - localModified).TotalSeconds) <= 17)
                            state = WalletSyncState.InSync;
                        else if (localModified < cloudModified)
                            state = WalletSyncState.LocalOutdated;
                        else if (localModified > cloudModified)
                            state = WalletSyncState.RemoteOutdated;
                    }
                    else
                        state = WalletSyncState.RemoteOnly;
                }
                else
                {
                    // With neither a local nor a cloud copy the state stays Unknown.
                    if (bLocalAvailable)
                        state = WalletSyncState.LocalOnly;
                }

                return state;
            }
        }

        /// <summary>
        /// WalletInfo to string conversion
        /// </summary>
        public override string ToString()
        {
            string sName = WalletName;

            // A missing or empty path gives an empty string rather than null.
            if (sName == null)
                return "";
            else
                return sName;
        }
        #endregion

        #region IComparable interface implementation

        /// <summary>
        /// Compares WalletInfo objects to WalletInfo objects
        /// </summary>
        public virtual int CompareTo(object aObject)
        {
            // The cast throws if the argument is not a WalletInfo.
            WalletInfo compareWallet = (WalletInfo)aObject;

            // Wallets and keychains sort before all other files; within each group names sort
            // case-insensitively.
            if (IsWalletOrKeychain && !compareWallet.IsWalletOrKeychain)
                return -1;
            else if (!IsWalletOrKeychain && compareWallet.IsWalletOrKeychain)
                return 1;

            return string.Compare(this.WalletName, compareWallet.WalletName, StringComparison.InvariantCultureIgnoreCase);
        }
        #endregion
    }
    #endregion
}
