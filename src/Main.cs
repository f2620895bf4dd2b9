/*
 * Keeps the application's wallet model, current wallet, wallet manager and open keychain in static
 * fields that the rest of the code shares. InitMain has to run first so that the model exists.
 * Main.OpenKeychainModel then stores the KeychainInfo, opens a KeychainWallet over its keychain
 * and builds the main state, and CloseModel drops the wallet reference.
 */
using System;

using Android.Content;

using Quatetec.SubFileSystem;
using Quatetec.SubWallet.Model;
using Quatetec.Encryption;

namespace Quatetec
{
    public class MainBase
    {
        protected static WalletModel g_aModel;
        protected static Wallet g_aWallet;
        protected static WalletManager g_aWalletManager;
		protected static KeychainInfo g_aKeychainInfo;

        public static readonly Guid WALLETTYPEGUID = new Guid("00000000-0000-0000-0000-000000000000");

        public static void InitMain()
        {
            g_aModel = new WalletModel(
                null,                   // context
                AppBase.AppBase.Singleton.AppDataPath,
                null,
                null
                );
        }

        public static WalletModel Model
        {
            get
            {
                return g_aModel;
            }
        }

        public static WalletManager WalletManager
        {
            get
            {
                return g_aWalletManager;
            }
            set
            {
                g_aWalletManager = value;
            }
        }

		public static KeychainInfo KeychainInfo
		{
			get
			{
                return g_aKeychainInfo;
            }
        }

		public static void CreateModel(SubFile aSubFile)
		{
            // The wallet is named after the sub file name without its extension.
            g_aWallet = Wallet.CreateWallet(g_aModel, aSubFile, System.IO.Path.GetFileNameWithoutExtension(aSubFile.Filename));
            g_aWallet.CreateDefaultContent();
		}

		public static bool IsKeychainOpen()
		{
			// Counts as open only when the model and keychain info exist and the keychain holds at
			// least one entry, so an empty keychain reports false.
			return Model != null && KeychainInfo != null && KeychainInfo.Keychain != null && KeychainInfo.Keychain.Entries.Count > 0;
		}

		public static void CloseModel(SubFile aSubFile, bool fExpunge)
		{
			if (g_aWallet != null)
			{
				// Folders are flushed only when a sub file is passed; KeychainInfo.Close passes
				// null.
				if (aSubFile != null)
					g_aWallet.FlushFolders();
				g_aWallet = null;
			}
		}
    }

    public class Main : MainBase
    {
        static BotWallet.MainState g_aMainState;
        static Android.App.Activity g_aStartActivity;

        public static BotWallet.MainState MainState
        {
            get
            {
                return g_aMainState;
            }
        }

        public static Android.App.Activity StartActivity
        {
            get
            {
                return g_aStartActivity;
            }
            set
            {
                g_aStartActivity = value;
                // Setting the activity also points the message box helper at it, with the app
                // caption.
                Util.MsgBoxImpl.SetContext(value, AppBase.AppBase.Singleton.Caption);
            }
        }

        /// <summary>
        /// Order matters: the keychain info is stored first, then the wallet is opened on the
        /// shared model, then the main state wraps that wallet.
        /// </summary>
        public static void OpenKeychainModel(KeychainInfo aInfo)
        {
            g_aKeychainInfo = aInfo;
            g_aWallet = KeychainWallet.OpenWallet(g_aModel, aInfo.Keychain);
            g_aMainState = new BotWallet.MainState(g_aWallet);
        }

    }
}
