using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.Concurrent;

using Quatetec.Util;
using Quatetec.SubFileSystem;

#if PORTABLE
using Quatetec.Encryption.RT;
#else
using Quatetec.Encryption;
#endif

namespace Quatetec
{
    #region WalletListChangedEventArgs object
    /// <summary>
    /// Wallet list changed event
    /// </summary>
    public class WalletListChangedEventArgs : EventArgs
    {
        private bool m_fAfterFindAllFiles;

        /// <summary>
        /// Construct a wallet changed eventargs
        /// </summary>
        /// <param name="fAfterFindAllFiles">Has fileFindAllFiles finished?</param>
        public WalletListChangedEventArgs(bool fAfterFindAllFiles)
        {
            AfterFindAllFiles = fAfterFindAllFiles;
        }

        public bool AfterFindAllFiles
        {
            get
            {
                return m_fAfterFindAllFiles;
            }
            set
            {
                m_fAfterFindAllFiles = value;
            }
        }
    }
    #endregion

}
