/*
 * Tracks per-file modification times in a JSON store and packs a keychain's entry files into one
 * timestamped container file, from which they can be restored. FileModifiedTimes keeps a
 * dictionary of FileModifiedTimeInfo keyed by bare file name. It loads that dictionary from
 * FileModifiedTimes.json on construction, and Save writes it back after a change.
 * KeychainContainerFile reads those times to decide which entry files are newer than the
 * container's copy and which stored entries ExtractEntries should write out, and it records new
 * times as it extracts. After a successful CreateFile or ExtractEntries, every other local
 * container file of the same keychain is deleted.
 */
using Quatetec.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Quatetec
{
    /// <summary>
    /// One tracked file: its path, the last recorded modification time, and the time that value
    /// replaced, which the setter of FileModifiedTimes shifts in on each change.
    /// </summary>
    internal class FileModifiedTimeInfo
    {
        public DateTime Modified;
        public DateTime PrevLocalModified;
        public string FilePath;
        public string Key { get { return FileModifiedTimes.GetKey(FilePath); } }
        public string FileName { get { return Path.GetFileName(FilePath); } }
        /// <summary>
        /// True when the latest recorded time is later than the previous one by more than 0 and at
        /// most 34 seconds; e.g. 10:00:00 then 10:00:20 gives 20 and true, while 10:00:40 gives 40
        /// and false. With PrevLocalModified still MinValue the difference is far larger, so a
        /// first recording gives false.
        /// </summary>
        public bool WasLocalQuickSave { get { double Diff = (Modified - PrevLocalModified).TotalSeconds; return ((Diff > 0) && (Diff <= 34)); } }

        public FileModifiedTimeInfo(string sFilePath)
        {
            FilePath = sFilePath;
            // MinValue marks that no time has been recorded yet.
            Modified = DateTime.MinValue;
            PrevLocalModified = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Cache of modification times keyed by file name, with dirty tracking so Save only writes
    /// after a change unless forced.
    /// </summary>
    public class FileModifiedTimes
    {
        /// <summary>
        /// Keyed by GetKey, i.e. the file name only, so two paths with the same file name share one
        /// entry.
        /// </summary>
        private Dictionary<string, FileModifiedTimeInfo> m_vModifiedTimes;
        /// <summary>
        /// Set through CloudFiles; Save looks up file names in it.
        /// </summary>
        private Dictionary<string, CloudFile> m_vCloudFiles = null;
        /// <summary>
        /// Set by the indexer setter when a value actually changes; cleared only after a successful
        /// write in Save.
        /// </summary>
        private bool m_fDirty;

        public Dictionary<string, CloudFile> CloudFiles { set { m_vCloudFiles = value; } }

        public FileModifiedTimes()
        {
            m_vModifiedTimes = new Dictionary<string, FileModifiedTimeInfo>();
            m_vCloudFiles = null;
            // Loading here means a new instance starts with the times last saved to StoragePath.
            Load();
        }

        public static string GetKey(string sFilePath)
        {
            // Path.GetFileName drops every directory part, so the key is the bare file name; the
            // Replace only affects backslashes left in it, which happens where backslash is not a
            // directory separator.
            return Path.GetFileName(sFilePath).Replace("\\", "/");
        }

        /// <summary>
        /// The getter returns MinValue for a file that does not exist on disk, even if a time is
        /// stored; the setter stores a value whether or not the file exists.
        /// </summary>
        public DateTime this[string sFilePath]
        {
            get
            {
                DateTime dtResult = DateTime.MinValue;
                if (File.Exists(sFilePath))
                {
                    // this special casing is required for entry files downloaded from the cloud. 
                    // They are replaced whenever they are new. However, they do not appear to be since they are marked with the timestamp of download
                    // so we can't do an inequality comparison with the cloud, since the latter would always appear to be older
                    // this special casing re-establishes the correct timestamp of the downloaded and extracted file.
                    {
                        string sKey = GetKey(sFilePath);
                        List<string> vEntryExtensions = new List<string> { "entries" };
                        string sExt = Path.GetExtension(sKey);
                        // Trim removes the leading dot, so the extension '.entries' compares as
                        // 'entries'.
                        if (vEntryExtensions.Contains(sExt.Trim('.')))
                        {
                            long? nTimeStamp = TimeHelper.GetTimestampFromFilename(sKey);
                            if (nTimeStamp.HasValue)
                            {
                                return TimeHelper.GetDateTime(nTimeStamp.Value, false);
                            }
                        }
                    }

                    // Reached for other extensions or when no timestamp could be taken from the
                    // name; an unknown key yields MinValue.
                    string sKey2 = GetKey(sFilePath);
                    if (m_vModifiedTimes.ContainsKey(sKey2))
                    {
                        dtResult = m_vModifiedTimes[sKey2].Modified;
                    }
                    else
                    {
                        dtResult = DateTime.MinValue;
                    }
                }
                return dtResult;
            }
            set
            {
                string sKey = GetKey(sFilePath);
                // The value is turned into JsonParser's string form and back, and that
                // round-tripped dtModified is what gets stored and compared.
                string sModified = JsonParser.DateTimeToString(value, true);
                DateTime dtModified = JsonParser.StringToDateTime(sModified);
                FileModifiedTimeInfo aInfo;
                bool fDirty = false;
                {
                    if (!m_vModifiedTimes.ContainsKey(sKey))
                    {
                        aInfo = new FileModifiedTimeInfo(sFilePath);
                        m_vModifiedTimes[sKey] = aInfo;
                        aInfo.Modified = dtModified;
                        fDirty = true;
                    }
                    else
                    {
                        aInfo = m_vModifiedTimes[sKey];
                        // This compares against the round-tripped value, so a value differing
                        // only in precision does not count as a change.
                        if (aInfo.Modified != dtModified)
                        {
                            // The replaced time is kept for WasLocalQuickSave.
                            aInfo.PrevLocalModified = aInfo.Modified;
                            aInfo.Modified = dtModified;
                            fDirty = true;
                        }
                    }
                }
                if (fDirty)
                {
                    m_fDirty = true;
                }
            }
        }

        /// <summary>
        /// An unknown file gives false rather than throwing.
        /// </summary>
        public bool WasLocalQuickSave(string sFilePath)
        {
            string sKey = GetKey(sFilePath);
            if (!m_vModifiedTimes.ContainsKey(sKey))
                return false;
            return m_vModifiedTimes[sKey].WasLocalQuickSave;
        }

        private string StoragePath
        {
            get
            {
                return Path.Combine(AppBase.AppBase.Singleton.MyDocumentsPath, "FileModifiedTimes.json");
            }
        }

        /// <summary>
        /// Drops entries whose file no longer exists. Keys are collected first because removing
        /// from a Dictionary while enumerating it throws.
        /// </summary>
        public void CleanUp()
        {
            List<string> vKeysToBeRemoved = new List<string>();
            foreach (KeyValuePair<string, FileModifiedTimeInfo> aPair in m_vModifiedTimes)
            {
                string sKey = aPair.Key;
                if (!File.Exists(aPair.Value.FilePath))
                {
                    vKeysToBeRemoved.Add(sKey);
                }
            }
            foreach (string sKey in vKeysToBeRemoved)
            {
                m_vModifiedTimes.Remove(sKey);
            }
        }

        public void Save(bool fForce = false)
        {
            // Nothing is written unless forced or a time changed since the last successful save.
            if ((!fForce) && (!m_fDirty))
                return;
            // Entries for missing files are removed from memory as well, not only left out of the
            // output.
            CleanUp();
            List<FileModifiedTimeInfo> vInfos = new List<FileModifiedTimeInfo>();
            foreach (KeyValuePair<string, FileModifiedTimeInfo> aPair in m_vModifiedTimes)
            {
                FileModifiedTimeInfo aInfo = aPair.Value;
                if (File.Exists(aInfo.FilePath))
                {
                    vInfos.Add(aInfo);
                }
            }


            JsonValue[] vArr = new JsonValue[vInfos.Count];
            int nIndex = 0;

            foreach (FileModifiedTimeInfo info in vInfos)
            {
                if (File.Exists(info.FilePath) || ((m_vCloudFiles != null) && m_vCloudFiles.ContainsKey(info.FileName)))
                {
                    JsonValue entry = new JsonValue(JsonType.JSON_OBJECT);
                    // Paths are stored with forward slashes; Load turns them back into the
                    // platform's separator.
                    entry["path"] = new JsonValue(JsonType.JSON_STRING, info.FilePath.Replace("\\", "/"));
                    entry["modified"] = new JsonValue(info.Modified);
                    entry["prevlocal_modified"] = new JsonValue(info.PrevLocalModified);
                    vArr[nIndex] = entry;
                    nIndex++;
                }
            }

            JsonValue content = new JsonValue(JsonType.JSON_ARRAY, vArr);
            try
            {
                string sOut = content.ToString();
                File.WriteAllText(StoragePath, sOut);
                // Dirty is cleared only on success, so after a failed write the next unforced Save
                // tries again.
                m_fDirty = false;
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(e, "FileModifiedTimes.Save", true);
            }
        }

        /// <summary>
        /// Replaces the in-memory times with those in StoragePath. A missing file leaves the
        /// current contents untouched, and any exception is logged, not thrown.
        /// </summary>
        public void Load()
        {
            try
            {

                if (File.Exists(StoragePath))
                {
                    string sContent = "";
                    int nTry = 0;
                    // Up to three read attempts; if all fail, sContent stays empty and that is
                    // only logged below before parsing goes on.
                    do
                    {
                        try
                        {
                            sContent = File.ReadAllText(StoragePath);
                            break;
                        }
                        catch (Exception)
                        {
                            nTry++;
                            // nothing to do here;
                        }
                    }
                    while (nTry < 3);
                    if (sContent == "")
                    {
                        AppBase.AppBase.Singleton.Logging.Message("FileModifiedTimes.Load, Cannot read file " + StoragePath);
                    }
                    JsonValue result = JsonValue.Parse(sContent);
                    {
                        // If Parse throws, the outer catch runs before this Clear, so the previous
                        // times stay in place.
                        m_vModifiedTimes.Clear();
                        JsonValue[] vArr = result.ValueAsArray;
                        if (vArr == null)
                        {
                            AppBase.AppBase.Singleton.Logging.Message("Error loading modifiedtimes. No Array");
                            // The dictionary is already empty at this point.
                            return;
                        }
                        for (int i = 0; i < vArr.Length; i++)
                        {
                            IDictionary<string, JsonValue> aObj = vArr[i].ValueAsObject;
                            string sFilePath = aObj["path"].ValueAsString;
                            sFilePath = sFilePath.Replace('/', Path.DirectorySeparatorChar);
                            string sKey = GetKey(sFilePath);
                            // For duplicate keys the first record in the array wins.
                            if (!m_vModifiedTimes.ContainsKey(sKey))
                            {
                                FileModifiedTimeInfo aInfo = new FileModifiedTimeInfo(sFilePath);
                                aInfo.Modified = aObj["modified"].ValueAsDateTime;
                                aInfo.PrevLocalModified = aObj["prevlocal_modified"].ValueAsDateTime;
                                // aInfo.Key equals sKey, since both come from GetKey on the same
                                // path.
                                m_vModifiedTimes[aInfo.Key] = aInfo;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(e, "FileModifiedTimes.Load", true);
            }
        }
    }

    /// <summary>
    /// This class encapsulates one initialisation file representing a single state of the keychain. In fact, the initialization file
    /// is just one part of the overall keychain which consists of the keychain-file, the initialisation file and a set entry files.
    /// The initialisation file consists of general information about the state of the keychain, like the names of the various files, their time-stamps 
    /// etc pp.
    /// </summary>
    class KeychainContainerFile
    {
        /// <summary>
        /// Header record for one stored entry: file name, byte size and the modification time it
        /// had when the container was written.
        /// </summary>
        private class KeychainContainerFileEntry
        {
            private string m_sFilename;
            private int m_size;
            private DateTime m_dtModied;
            public DateTime Modified { get { return m_dtModied; } }
            public KeychainContainerFileEntry(string sFilename, int size, DateTime dtModied)
            {
                m_sFilename = sFilename;
                m_size = size;
                m_dtModied = dtModied;
            }

            public override string ToString()
            {
                return m_sFilename + " [" + m_size + "] " + m_dtModied;
            }
        }

        /// <summary>
        /// Keychain this container belongs to; its FilePath gives the directory and its WalletName
        /// the file-name prefix.
        /// </summary>
        private KeychainInfo m_aInfo;
        private string m_sFileName;
        /// <summary>
        /// Shared times store, read to compare ages and written when entries are extracted.
        /// </summary>
        private FileModifiedTimes m_aModifiedTimes;
        /// <summary>
        /// GUIDs of deleted entries, which ExtractEntries never writes out; may be null.
        /// </summary>
        private List<string> m_vDeletedEntries;
        /// <summary>
        /// Maps file name to header record; null until ExtractEntries or CreateFile succeeds, and
        /// set back to null when either fails.
        /// </summary>
        private Dictionary<string, KeychainContainerFileEntry> m_vEntries;
        // determines how many entries have to be changed until a new init file should be written
        private int m_iCreationThreshold;
        // time-since epoch in seconds of UTC of the creation of this initialization file
        private long m_tsCreated;

        /// <summary>
        /// With tsCreated 0 no file name is set, so FilePath stays null until CreateFile runs; a
        /// non-zero value names an existing container.
        /// </summary>
        public KeychainContainerFile(KeychainInfo aInfo, FileModifiedTimes aModifiedTimes, List<string> vDeletedEntries = null, long tsCreated = 0)
        {
            m_aInfo = aInfo;
            m_aModifiedTimes = aModifiedTimes;
            m_vDeletedEntries = vDeletedEntries;
            m_tsCreated = tsCreated;
            AppBase.AppBase.Singleton.Logging.Log("Container: CTOR DeletedEntries count: " + ((m_vDeletedEntries == null) ? "null" : m_vDeletedEntries.Count.ToString()));
            m_vEntries = null;
            m_iCreationThreshold = 10;
            if (m_tsCreated != 0)
            {
                m_sFileName = KeychainContainerFile.GetFileName(m_aInfo.WalletName, m_tsCreated);
            }
        }

        /// <summary>
        /// Builds '&lt;name&gt;_&lt;time&gt;.entries'; GetTimestampFromFilename parses this back
        /// only when the time string is 10 characters long.
        /// </summary>
        public static string GetFileName(string sName, long ts)
        {
            return sName + "_" + TimeHelper.GetString(ts, false) + ".entries";
        }

        public string FileName { get { return m_sFileName; } }

        public string FilePath
        {
            get
            {
                if (FileName == null)
                {
                    return null;
                }
                // Containers live in the same directory as the keychain file.
                return Path.Combine(Path.GetDirectoryName(m_aInfo.FilePath), FileName);
            }
        }
        // a container is deactivated if no container entries file is present in the cloud at all, i.e. especially for new keychains
        public void DeactivateContainerOnLackOfCloudContainerfiles(Dictionary<string, CloudFile> vCloudFiles)
        {
            // Cloud keys are file names, so only the extension is checked.
            bool fContainerFileExsits = false;
            foreach (string sTheFileName in vCloudFiles.Keys)
            {
                if (Path.GetExtension(sTheFileName) == ".entries")
                {
                    fContainerFileExsits = true;
                    break;
                }
            }
            if (!fContainerFileExsits)
            {
                // -1 makes IsThresholdExceeded always false. CreateFile's count check also
                // compares against it, and no count is below -1.
                m_iCreationThreshold = -1;  // do not ever create a container
            }
        }

        /// <summary>
        /// Get the Wallet that contains the ContainerFile
        /// </summary>
        internal KeychainInfo KeychainInfo { get { return m_aInfo; } }

        /// <summary>
        /// Writes nValue as four bytes, least significant first, into vb[nOffset] to vb[nOffset +
        /// 3]; e.g. 300 gives 2C 01 00 00.
        /// </summary>
        public static void ConvertToBytes(byte[] vb, int nOffset, int nValue)
        {
            vb[nOffset++] = (byte)(nValue);
            nValue >>= 8;
            vb[nOffset++] = (byte)(nValue);
            nValue >>= 8;
            vb[nOffset++] = (byte)(nValue);
            nValue >>= 8;
            vb[nOffset] = (byte)(nValue);
        }

        /// <summary>
        /// Detects whether an entry file is newer than the one
        /// referenced in the init-file.
        /// </summary>
        public bool IsNewerThanContainerEntryVersion(string sEntryFilePath)
        {
            // Container records are keyed by bare file name, so the directory plays no part.
            string sEntryFileName = Path.GetFileName(sEntryFilePath);
            // With no container records, or none for this file, the file counts as newer.
            if (m_vEntries == null)
                return true;
            if (!m_vEntries.ContainsKey(sEntryFileName))
                return true;
            // For .entries files the times store returns the time embedded in the name; otherwise
            // it returns the stored time, or MinValue for a missing file.
            DateTime dtLocal = m_aModifiedTimes[sEntryFilePath];
            DateTime dtContainer = m_vEntries[sEntryFileName].Modified;
            double d = (dtLocal - dtContainer).TotalSeconds;
            // Only a strictly later time counts: local 12:00:05 against container 12:00:00 gives 5
            // seconds and true, and equal times give false.
            return d > 0;
        }

        /// <summary>
        /// Parses '&lt;keychain&gt;_&lt;10 digits&gt;.entries'. Returns null for a wrong extension,
        /// prefix, length or a non-numeric time, and 0 when another underscore follows the prefix.
        /// </summary>
        public static long? GetTimestampFromFilename(string sFileName, string sKeychainName)
        {
            string sExtension = Path.GetExtension(sFileName);
            if (sExtension != ".entries")
            {
                return null;
            }
            if (!sFileName.StartsWith(sKeychainName + "_"))
            {
                return null;
            }
            // The last underscore must be the one right after the name; for name 'Home',
            // 'Home_a_b.entries' has its last underscore at index 6, not 4, and yields 0.
            if (sFileName.LastIndexOf('_') != sKeychainName.Length)
            {
                return 0; 
            }
            int nLenTime = 10;      // time is denoted in 10 characters. Not sure how far this extends into the future
            // For name 'Home' this is 4 + 1 + 10 + 1 + 7 = 23 characters.
            int nLenName = sKeychainName.Length + 1 + nLenTime + 1 + "entries".Length; // <name>_<time>.entries
            if (sFileName.Length != nLenName)
            {
                return null;
            }
            string sTime = sFileName.Substring(sKeychainName.Length + 1, nLenTime);
            long nTimestamp = 0;
            if (!long.TryParse(sTime, out nTimestamp))
            {
                return null;
            }
            return nTimestamp;
        }


        /// <summary>
        /// With no keychain only the extension is checked. Otherwise the name must also parse, and
        /// a result of 0 still counts because only HasValue is tested.
        /// </summary>
        public static bool IsContainerFile(string sFilePath, KeychainInfo aInfo)
        {
            bool fResult;
            string sExtension = Path.GetExtension(sFilePath);
            fResult = (sExtension == ".entries");
            if (aInfo == null)
            {
                return fResult;
            }
            if (!fResult)
            {
                return false;
            }
            string sFileName = Path.GetFileName(sFilePath);
            return KeychainContainerFile.GetTimestampFromFilename(sFileName, aInfo.WalletName).HasValue;
        }

        /// <summary>
        /// Returns the largest timestamp among the names that parse, skipping names that give null;
        /// returns null when none parse.
        /// </summary>
        private static long? GetLatestTimestamp(KeychainInfo aInfo, List<string> list)
        {
            long? nLatestTimestamp=null;
            foreach (string sTheFilePath in list)
            {
                long? nTime = GetTimestampFromFilename(Path.GetFileName(sTheFilePath), aInfo.WalletName);
                if (nTime.HasValue)
                {
                    if (!nLatestTimestamp.HasValue || (nTime.Value > nLatestTimestamp.Value))
                    {
                        nLatestTimestamp = nTime.Value;
                    }
                }
            }
            return nLatestTimestamp;
        }

        public static List<string> GetLocalFiles(KeychainInfo aInfo)
        {
            // The wildcard checks only prefix and extension; IsContainerFile then applies the full
            // name layout.
            IEnumerable<string> vRawFiles = Directory.EnumerateFiles(Path.GetDirectoryName(aInfo.FilePath), aInfo.WalletName + @"_*.entries");
            List<string> vFiles = new List<string>();
            foreach (string sTheFilePath in vRawFiles)
            {
                bool fAddFile = KeychainContainerFile.IsContainerFile(sTheFilePath, aInfo);
                if (fAddFile)
                {
                    vFiles.Add(sTheFilePath);
                }
            }
            return vFiles;
        }

        public static long? GetLatestLocalTimestamp(KeychainInfo aInfo)
        {
            // No IsContainerFile filter is applied here, because GetLatestTimestamp parses every
            // name and skips those that do not fit.
            IEnumerable<string> vRawFiles = Directory.EnumerateFiles(Path.GetDirectoryName(aInfo.FilePath), aInfo.WalletName + @"_*.entries");
            List<string> vFiles = new List<string>();
            vFiles.AddRange(vRawFiles);
            return GetLatestTimestamp(aInfo, vFiles);
        }

        public static long? GetLatestCloudTimeStamp(KeychainInfo aInfo, Dictionary<string, CloudFile> vCloudFiles)
        {
            // Cloud keys are used directly as file names.
            return KeychainContainerFile.GetLatestTimestamp(aInfo, vCloudFiles.Keys.ToList());
        }

        /// <summary>
        /// Never true for a deactivated container (-1). Before any extraction or creation, it
        /// compares the number of local entry files with the threshold. After that, it counts files
        /// newer than the container's record, so with threshold 10, ten changed files call for a
        /// new container.
        /// </summary>
        public bool IsThresholdExceeded()
        {
            if (m_iCreationThreshold == -1)
            {
                return false;
            }
            int nModifiedYet = 0;
            List<string> vCurrentFiles = m_aInfo.GetLocalFiles(true, false, false, false);
            if (m_vEntries == null)
            {
                return (vCurrentFiles.Count >= m_iCreationThreshold);
            }
            foreach (string sTheEntryFile in vCurrentFiles)
            {
                if (IsNewerThanContainerEntryVersion(sTheEntryFile))
                {
                    nModifiedYet++;
                }
            }
            AppBase.AppBase.Singleton.Logging.Log("Container: IsThresholdExceeded modified: " + nModifiedYet);
            return (nModifiedYet >= m_iCreationThreshold);
        }
        /// <summary>
        /// extract the entries from the container and restore the contained files in their respective locations
        /// thus, after a keychain container has been extracted, all local files and folders that are referenced by this keychain's
        /// init file are guaranteed to be up to date.
        /// </summary>
        public bool ExtractEntries()
        {
            AppBase.AppBase.Singleton.Logging.Log("Container: Extract for: "+ m_aInfo.FilePath);
            // FilePath is null without a timestamp, and File.Exists gives false for null, so such
            // an instance returns false here. This check runs before the cached-result check, so a
            // container that has vanished also clears earlier records.
            if (!File.Exists(FilePath))
            {
                m_vEntries = null;
                return false;
            }
            AppBase.AppBase.Singleton.Logging.Log("Container: Extract DeletedEntries count: " + ((m_vDeletedEntries == null) ? "null" : m_vDeletedEntries.Count.ToString()));
            // Entries are extracted only once per instance; a call after a successful one just
            // reports success.
            if (m_vEntries != null)
            {
                return true;
            }
            // Records are rebuilt from the header; every failure path below sets them back to
            // null.
            m_vEntries = new Dictionary<string, KeychainContainerFileEntry>();
            int nextracted = 0;
            int ntotal = -1;
            try
            {
                using BinaryReader br = new BinaryReader(new FileStream(FilePath, FileMode.Open));
                // the first 4 bytes denote the size of the initialization header in bytes (structured as a JSON object)
                byte[] vInitSize = br.ReadBytes(4);
                // Layout: this length, then the UTF-8 JSON header, then every entry's bytes back
                // to back in header order.
                int nInitSize = BitConverter.ToInt32(vInitSize, 0);
                byte[] vInitHeader = br.ReadBytes(nInitSize);
                string sInitHeader = System.Text.Encoding.UTF8.GetString(vInitHeader);
                JsonValue result = JsonValue.Parse(sInitHeader);
                JsonValue[] vArr = result.ValueAsArray;
                if (vArr == null)
                {
                    AppBase.AppBase.Singleton.Logging.Message("Error loading init file header. No Array");
                    m_vEntries = null;
                    return false;
                }
                ntotal = vArr.Length;
                // Offset of the first entry's bytes. Each iteration adds the entry's size,
                // including for skipped entries, so later offsets stay aligned.
                int nOffset = 4 + nInitSize;
                for (int i = 0; i < vArr.Length; i++)
                {
                    IDictionary<string, JsonValue> aObj = vArr[i].ValueAsObject;
                    // this is a known entry file
                    string sEntryFileName = aObj["filename"].ValueAsString;
                    int nEntrySize = (int)aObj["size"].ValueAsNumber;
                    DateTime dtModified = aObj["modified"].ValueAsDateTime;
                    // Only bare names are accepted, so the Path.Combine below stays in the
                    // keychain's directory; a rejected entry still advances the offset.
                    if (!IsPlainFileName(sEntryFileName))
                    {
                        AppBase.AppBase.Singleton.Logging.Message("Container: skipping entry with invalid file name " + i);
                        nOffset += nEntrySize;
                        continue;
                    }
                    string sEntryFilePath = Path.Combine(Path.GetDirectoryName(m_aInfo.FilePath), sEntryFileName);
                    string sEntryGuid = WalletManager.GetEntryGuidFromFilename(sEntryFileName, m_aInfo.WalletName);
                    // Recorded even when the file is not written, so
                    // IsNewerThanContainerEntryVersion knows every entry in the container.
                    m_vEntries[sEntryFileName] = new KeychainContainerFileEntry(sEntryFileName, nEntrySize, dtModified);
                    // only write the entries to their respective files, if the entry file does not exist
                    // or if the modfied time is newer
                    // a deleted entries' file does not get deleted, but it does not get written any more either
                    bool isEntryDeleted = (m_vDeletedEntries != null) && m_vDeletedEntries.Contains(sEntryGuid);
                    // The local time is MinValue for a missing file, so any container time is
                    // newer; e.g. local 10:00 and container 10:05 means the file is overwritten.
                    bool fModified = m_aModifiedTimes[sEntryFilePath] < dtModified;
                    if (!isEntryDeleted &&
                        (!File.Exists(sEntryFilePath) || fModified))
                    {
                        {
                            int nTries = 0;
                            do
                            {
                                try
                                {
                                    // Seeking each time ties the read position to nOffset, so a
                                    // retry starts again from the entry's beginning.
                                    br.BaseStream.Seek(nOffset, SeekOrigin.Begin);
                                    byte[] vEntryData = br.ReadBytes(nEntrySize);
                                    File.WriteAllBytes(sEntryFilePath, vEntryData);
                                    // Recording the container's time makes local and container
                                    // equal, so a later extract skips this file until either side
                                    // changes.
                                    m_aModifiedTimes[sEntryFilePath] = dtModified;
                                    nextracted++;
                                    break;
                                }
                                catch (Exception e)
                                {
                                    AppBase.AppBase.Singleton.Logging.Exception(e, "extracting entry " + i + " Errorcount " + nTries, true);
                                    nTries++;
                                }
                            } while (nTries < 3);
                        }
                    }
                    // Advances past this entry's bytes whether it was written, skipped or failed
                    // three times.
                    nOffset += nEntrySize;
                }
                br.Close();
            }
            catch (Exception e)
            {
                // Any read or parse error abandons the whole extraction.
                AppBase.AppBase.Singleton.Logging.Exception(e, "Cannot read or open init file.", true);
                m_vEntries = null;
                return false;
            }
            if (nextracted > 0)
            {
                // Times are persisted only when something was written.
                m_aModifiedTimes.Save();
            }
            // Leaves only this container among the keychain's local container files.
            DeleteOldFiles(FilePath);
            AppBase.AppBase.Singleton.Logging.Log("Container: Extracted  extracted: " + nextracted + " / " + ntotal);
            return true;
        }

        /// <summary>
        /// Packs the current local entry files into a new container named after the current time
        /// and removes older containers. Returns false when there are too few files or a write
        /// fails.
        /// </summary>
        public bool CreateFile()
        {
            AppBase.AppBase.Singleton.Logging.Log("Create Init-File for: " + m_aInfo.FilePath);
            AppBase.AppBase.Singleton.Logging.Log("Container: CreateFile");
            // Records are reset before the threshold check, so a false return below leaves an
            // empty record set rather than the previous one.
            m_vEntries = new Dictionary<string, KeychainContainerFileEntry>();
            string sOut = @"{}";

            List<string> vCurrentFiles = m_aInfo.GetLocalFiles(true, false, false, false);
            // Fewer files than the threshold means no container is written; e.g. 9 files against
            // 10 returns false.
            if (vCurrentFiles.Count < m_iCreationThreshold)
            {
                return false;
            }
            JsonValue[] vArr = new JsonValue[vCurrentFiles.Count];
            int nIndex = 0;
            foreach (string sTheFilePath in vCurrentFiles)
            {
                string sFileName = Path.GetFileName(sTheFilePath);
                long nSize = new FileInfo(sTheFilePath).Length;
                // The header time comes from the times store, the same value
                // IsNewerThanContainerEntryVersion later compares against.
                DateTime time = m_aModifiedTimes[sTheFilePath];
                JsonValue entry = new JsonValue(JsonType.JSON_OBJECT);
                entry["filename"] = new JsonValue(JsonType.JSON_STRING, sFileName);
                entry["size"] = new JsonValue(JsonType.JSON_NUMBER, nSize);
                entry["modified"] = new JsonValue(m_aModifiedTimes[sTheFilePath]);
                vArr[nIndex] = entry;
                m_vEntries[sFileName] = new KeychainContainerFileEntry(sFileName, (int)nSize, time);
                nIndex++;
            }

            JsonValue content = new JsonValue(JsonType.JSON_ARRAY, vArr);
            try
            {

                sOut = content.ToString();
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(e, "ContainerFile.Create", true);
                m_vEntries = null;
                return false;
            }

            // determine a file name matching the current time
            DateTime dtNow = NTPServerRequest.Get();
            m_tsCreated = TimeHelper.GetTimestamp(dtNow, false);
            m_sFileName = GetFileName(m_aInfo.WalletName, m_tsCreated);
            AppBase.AppBase.Singleton.Logging.Log("Container: CreateFile " + m_sFileName);
            string sDir = Path.GetDirectoryName(m_aInfo.FilePath);
            // From here on, sDir holds the full container path, not a directory.
            sDir = Path.Combine(sDir, FileName);
            BinaryWriter bw = null;
            try
            {
                bw = new BinaryWriter(new FileStream(sDir, FileMode.Create));
                byte[] vTxtOut = Encoding.UTF8.GetBytes(sOut);
                int nSize = vTxtOut.Length;
                byte[] vSize = new byte[4];
                // This is the same four-byte length prefix that ExtractEntries reads first.
                KeychainContainerFile.ConvertToBytes(vSize, 0, nSize);

                bw.Write(vSize);
                bw.Write(vTxtOut);
                int nOffset = 4 + nSize;
                // Bodies are written in the same order as the header, so ExtractEntries can find
                // each one by adding up sizes.
                foreach (string sTheFilePath in vCurrentFiles)
                {
                    int nTries = 0;
                    do
                    {
                        try
                        {
                            byte[] vData = File.ReadAllBytes(sTheFilePath);
                            // Seeking to nOffset makes a retry write at the same position again.
                            bw.Seek(nOffset, SeekOrigin.Begin);

                            bw.Write(vData);
                            nOffset += vData.Length;
                            break;
                        }
                        catch (IOException e)
                        {
                            AppBase.AppBase.Singleton.Logging.Exception(e, "Read/Write entry " + nTries, true);
                            nTries++;
                        }
                    }
                    while (nTries < 3);
                    if (nTries == 3)
                    {
                        // Three failed attempts abort the whole file; the handler below deletes
                        // the partial container.
                        throw new IOException("Cannot read entry " + sTheFilePath);
                    }
                }
                bw.Close();
            }
            catch (IOException e)
            {
                // Only IOException reaches this handler; the partial file is deleted only if the
                // writer was created.
                AppBase.AppBase.Singleton.Logging.Exception(e, "Cannot write init file.", true);
                if (bw != null)
                {
                    bw.Close();
                    File.Delete(sDir);
                }
                m_vEntries = null;
                return false;
            }
            // Removes all other local containers of this keychain and keeps the one just written.
            DeleteOldFiles(sDir);
            AppBase.AppBase.Singleton.Logging.Log("Container: Done with  "+vCurrentFiles.Count+" entries");  
            return true;
        }

        /// <summary>
        /// Rejects empty names, '.', '..', anything with a slash or backslash, rooted names, and
        /// names that Path.GetFileName would shorten.
        /// </summary>
        private static bool IsPlainFileName(string sFileName)
        {
            if (string.IsNullOrEmpty(sFileName) || (sFileName == ".") || (sFileName == ".."))
            {
                return false;
            }
            if (sFileName.IndexOf('/') >= 0 || sFileName.IndexOf('\\') >= 0 || Path.IsPathRooted(sFileName))
            {
                return false;
            }
            return Path.GetFileName(sFileName) == sFileName;
        }

        /// <summary>
        /// Uses exact string comparison; callers pass a path built with Path.Combine from the same
        /// directory that GetLocalFiles enumerates.
        /// </summary>
        private void DeleteOldFiles(string sCurrentNotToDelete)
        {
            foreach (string sTheFilePath in KeychainContainerFile.GetLocalFiles(m_aInfo))
            {
                if (sTheFilePath != sCurrentNotToDelete)
                {
                    File.Delete(sTheFilePath);
                }
            }
        }
    }
}
