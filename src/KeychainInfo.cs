/*
 * Wraps one keychain file for the wallet manager. The constructor builds a KeychainEx bound to the
 * file path. StartOpen sets and checks the password, opens the keychain, and optionally asks the
 * manager to merge keychain files. OpenModel then loads the entries and hands this object to Main,
 * which builds the wallet model. The other methods find, delete and prune the keychain's files on
 * disk, which are looked up in the keychain's directory by its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Quatetec.SubFileSystem;

namespace Quatetec
{
	public class KeychainInfo : WalletInfo
	{
		private KeychainEx m_aKeychain;

		public KeychainInfo(WalletManager aManager, string sFilePath, DateTime? tModifiedTime = null)
			: base(aManager, sFilePath, tModifiedTime)
		{
			m_aKeychain = new KeychainEx();
			m_aKeychain.Create();
			m_aKeychain.FullPath = sFilePath;
		}

		public override SubFileResult Create(string sPassword)
		{
			SubFileResult eResult = SubFileResult.UnknownError;
			m_aKeychain.SetPassword(sPassword);
			return eResult;
		}

		public override int CompareTo(Object aObject)
		{
			// Anything that is not a KeychainInfo is compared through its ToString, so a plain
			// path string can be compared directly; a null argument is neither, and calling
			// ToString on it throws.
			string sOtherFilePath = aObject is KeychainInfo ? (aObject as KeychainInfo).FilePath : aObject.ToString();
			return m_sFilePath.CompareTo(sOtherFilePath);
		}

		public override string FileName
		{
			get
			{
				return Path.GetFileName(m_sFilePath);
			}
		}

		public KeychainEx Keychain
		{
			get
			{
				return m_aKeychain;
			}
		}

		public SubFileResult StartOpen(string sPassword, bool bOnline)
		{
			m_aKeychain.SetPassword(sPassword);
			// The password is checked before Open, so a wrong key returns NoAccess_WrongKey and
			// the keychain stays unopened.
			if (!m_aKeychain.CheckPassword())
				return SubFileResult.NoAccess_WrongKey;
			m_aKeychain.Open(true, true);

			// When online, keychain files are merged right after opening; if the manager still
			// needs a cloud sync, UnknownError is returned although the keychain is already open.
			if (bOnline)
			{
				m_aManager.MergeKeychainFiles(this, null);
				if (m_aManager.NeedsCloudSync)
					return SubFileResult.UnknownError;
			}

			return SubFileResult.Success;
		}

		public override bool ChangePassword(String sNewPassword)
		{
			return true;
		}

		public void OpenModel()
		{
			// The keychain is reopened and its entries loaded before Main.OpenKeychainModel builds
			// the wallet, whose folders read entries by type from this keychain.
			m_aKeychain.Open(false, false);
			m_aKeychain.GetEntries();

			Main.OpenKeychainModel(this);
		}

		public override void Close(bool fExpunge)
		{
			if (m_aKeychain != null)
			{
				m_aKeychain.Close();
				// CloseModel gets a null sub file here, so the global wallet is dropped without
				// flushing its folders.
				MainBase.CloseModel(null, fExpunge);
			}
		}

        /// <summary>
        /// Each flag adds one group of paths, in this order: entry files, attachments, header file,
        /// container files. A wildcard like "&lt;name&gt;*.spe" also matches files of other
        /// keychains whose names merely start with this name, so each hit is checked again.
        /// </summary>
        public List<string> GetLocalFiles(bool bAddEntryFiles=false, bool bAddHeaderFile=false, bool bAddContainerFiles=false, bool bAddAttachments=false)
        {
            List<string> items = new List<string>();
            if (bAddEntryFiles)
            {
                // add entry files
                var files = Directory.EnumerateFiles(m_aKeychain.Path, m_aKeychain.Name + "*.spe");
                foreach (var sFile in files)
                {
                    if (m_aKeychain.IsKeychainEntryfile(sFile))
                        items.Add(sFile);
                }
            }

            if (bAddAttachments)
            {
                var files = Directory.EnumerateFiles(m_aKeychain.Path, m_aKeychain.Name + "*.bin");
                foreach (var sFile in files)
                {
                    if (WalletManager.IsKeychainAttachmentFile(Path.GetFileName(sFile), m_aKeychain.Name))
                        items.Add(sFile);
                }
            }

            if (bAddHeaderFile)
            {
                items.Add(this.FilePath);
            }

            if (bAddContainerFiles)
            {
                items.AddRange(KeychainContainerFile.GetLocalFiles(this));
            }

            return items;
        }

        public void DeleteLocalFiles()
        {
            // With an empty name the patterns would become "*.spe" and "*.bin" and match every
            // such file in the directory, so nothing is deleted.
            if (m_aKeychain.Name == "")
                return;

            var files = GetLocalFiles(true, true, true, true);
            foreach (var item in files)
            {
                File.Delete(item);
            }

            // The "_info.cache" file is not returned by GetLocalFiles, so it is removed on its
            // own.
            string cacheFilePath = Path.Combine(m_aKeychain.Path, m_aKeychain.Name + "_info.cache");
            if (File.Exists(cacheFilePath))
                File.Delete(cacheFilePath);
		}

		public void CleanupLocalDeletedEntries()
		{
			// Entry files whose GUID, taken from the filename with the wallet name, is in
			// DeletedEntries are removed, along with a "<guid>.bin" file beside them if one
			// exists.
			if (m_aKeychain.DeletedEntries == null)
				return;

			var entryFiles = GetLocalFiles(true);
			foreach (var file in entryFiles)
			{
				if (!m_aKeychain.IsKeychainEntryfile(file))
					continue;

				var guid = WalletManager.GetEntryGuidFromFilename(Path.GetFileName(file), WalletName);
				if (m_aKeychain.DeletedEntries.Contains(guid))
				{
					System.IO.File.Delete(file);

					var filename = guid + ".bin";
					var redundantFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file), filename);
					if (System.IO.File.Exists(redundantFile))
						System.IO.File.Delete(redundantFile);

				}
			}
		}
    }
}
