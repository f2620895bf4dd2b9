/*
 * Tracks where a wallet browser currently is: the wallet, the folder being shown, the selected
 * object and the folder info being prepared for a new subfolder. Navigate and NavigateUp change
 * the folder and drop the selected object and its sibling list. SelectObject then takes a snapshot
 * of the folder's objects, and the previous/next members step through that snapshot. SelectObject,
 * AddObject and each step that changes the selection call Wallet.Visit on the object that is
 * reached. NewFolder prepares the info that AddFolder later turns into a folder.
 */
using System;
using Quatetec.SubWallet.Model;

namespace Quatetec.BotWallet
{
	public class MainState
	{
		private Wallet m_aCurrentWallet;
		private WalletFolder m_aCurrentFolder;
		private WalletObject m_aCurrentObject;
		/// <summary>
		/// Snapshot of the current folder's objects, taken in SelectObject. Prev/next stepping uses
		/// it; it stays null after a folder change until the next SelectObject.
		/// </summary>
		private WalletObject[] m_vCurrentObjectSiblings;
		private WalletFolderInfo m_aCurrentSubFolderInfo;
		private IWalletObject m_aContextObject;
		
		public MainState( Wallet aWallet )
		{
			m_aCurrentWallet = aWallet;
			m_aCurrentFolder = aWallet.RootFolder;
			m_aCurrentObject = null;
			m_vCurrentObjectSiblings = null;
			m_aCurrentSubFolderInfo = null;
			m_aContextObject = null;
		}
		
		public Wallet CurrentWallet 
		{
			get { return m_aCurrentWallet; }
		}
		public WalletFolder CurrentFolder 
		{
			get { return m_aCurrentFolder; }
		}
		public WalletObject CurrentObject
		{
			get { return m_aCurrentObject; }
		}
		public WalletFolderInfo CurrentSubFolderInfo
		{
			get { return m_aCurrentSubFolderInfo; }
		}
		public IWalletObject ContextObject
		{
			get { return m_aContextObject; }
			set { m_aContextObject = value; }
		}
		public WalletFolder GetParentFolder()
		{
			WalletFolder aParentFolder = null;
			// Folders with OID 1, 2 or 3 get the wallet's root folder as parent without asking the
			// folder itself. Every other folder uses GetParent, and NavigateUp treats a null
			// result as no move.
			switch ( m_aCurrentFolder.OID )
			{
				case 1:
				case 2:
				case 3:
					aParentFolder = m_aCurrentWallet.RootFolder;
					break;
				default:
					aParentFolder = m_aCurrentFolder.GetParent();
					break;
			}
			return aParentFolder;
		}
		public bool NavigateUp()
		{
			WalletFolder aParentFolder = GetParentFolder();
			return aParentFolder != null && Navigate( aParentFolder );
		}
		public bool Navigate( WalletFolder aFolder )
		{
			// This is a reference comparison. Navigating to the folder already shown returns false
			// and keeps the selection.
			if ( aFolder != m_aCurrentFolder )
			{
				m_aCurrentFolder = aFolder;
				m_aCurrentObject = null;
				m_vCurrentObjectSiblings = null;
				return true;
			}
			return false;
		}
		public void SelectObject( WalletObject aObject )
		{
			m_aCurrentObject = aObject;
			// The sibling array is fixed at this moment. Objects added afterwards are not reached
			// by prev/next until the next SelectObject.
			m_vCurrentObjectSiblings = m_aCurrentFolder.GetAllObjects( true );
			m_aCurrentWallet.Visit( aObject );
		}
		public WalletObject NewObject()
		{
			// The new object becomes current, but the sibling snapshot is left as it was.
			m_aCurrentObject = m_aCurrentFolder.CreateObject();
			return m_aCurrentObject;
		}
		public void AddObject( WalletObject aObject )
		{
			// The object is inserted into its own Folder, which need not be the current folder.
			aObject.Folder.Objects.InsertObject( aObject );
			m_aCurrentWallet.Visit( aObject );
		}
		public WalletFolderInfo NewFolder()
		{
			// Only the info is prepared here, with the current folder as parent. AddFolder must be
			// called with it to create the folder.
			m_aCurrentSubFolderInfo = new WalletFolderInfo();
			m_aCurrentSubFolderInfo.ParentOID = m_aCurrentFolder.OID;
			return m_aCurrentSubFolderInfo;
		}
		public WalletFolder AddFolder( WalletFolderInfo aFolderInfo )
		{
			// FlushFolders follows Create so that the new folder goes through the wallet's folder
			// flush before it is returned.
			WalletFolder aFolder = m_aCurrentWallet.Folders.Create( aFolderInfo );
			m_aCurrentWallet.FlushFolders();
			return aFolder;
		}

		public bool HasPrevObject
		{
			// An index above 0 is needed. With siblings [a, b, c] and b current, the index is 1,
			// so there is a previous object (a); with a current, the index is 0 and there is none.
			get { return m_aCurrentObject != null && m_vCurrentObjectSiblings != null && Array.IndexOf( m_vCurrentObjectSiblings, m_aCurrentObject ) > 0; }
		}
		public void SelectPrevObject()
		{
			if ( m_aCurrentObject != null && m_vCurrentObjectSiblings != null )
			{
				int nCurrentIndex = Array.IndexOf( m_vCurrentObjectSiblings, m_aCurrentObject );
				if ( nCurrentIndex > 0 && nCurrentIndex < m_vCurrentObjectSiblings.Length )
				{
					m_aCurrentObject = m_vCurrentObjectSiblings[nCurrentIndex-1];
					m_aCurrentWallet.Visit( m_aCurrentObject );
				}
			}
		}
		public bool HasNextObject
		{
			get 
			{ 
				if ( m_aCurrentObject != null && m_vCurrentObjectSiblings != null )
				{
					int nCurrentIndex = Array.IndexOf( m_vCurrentObjectSiblings, m_aCurrentObject );
					// With three siblings, index 2 fails 2 < 2, so the last object has no next. An
					// object missing from the snapshot gives -1 and also returns false.
					return nCurrentIndex >= 0 && nCurrentIndex < m_vCurrentObjectSiblings.Length-1;
				}
				else
					return false;
			}
		}
		public void SelectNextObject()
		{
			if ( m_aCurrentObject != null && m_vCurrentObjectSiblings != null )
			{
				int nCurrentIndex = Array.IndexOf( m_vCurrentObjectSiblings, m_aCurrentObject );
				if ( nCurrentIndex < m_vCurrentObjectSiblings.Length-1 )
				{
					m_aCurrentObject = m_vCurrentObjectSiblings[nCurrentIndex+1];
					m_aCurrentWallet.Visit( m_aCurrentObject );
				}
			}
		}
	}
}
