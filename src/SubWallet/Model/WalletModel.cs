using Quatetec.SubFileSystem;
using System;

namespace Quatetec.SubWallet.Model
{
//--------------------------------------------------------------------------------

/// <summary>
/// The wallet's model.
/// Contains the wallet's data and does all the logic.
/// </summary>
public class WalletModel : IDisposable
{
    // Members
    private string      m_sInstallPath;
    private string      m_sHistoryFolderPath;
    private string      m_sUserSchemasPath;
    private string      m_sUserIconsPath;

    private WalletSchemas m_aSchemas;

    // System wide latest used OID
    private static int g_nLastOID;
    
    // Methods
    //----------------------------------------------------------------------------
    /// <summary>
    /// Returns true if the provided OID equals OID of one of the meta folders.
    /// bIncludeRoot indicates whether or not the OID = 0 is also counted as meta folder.
    /// </summary>
    public static bool IsMetaFolderOID(int nOID, bool bIncludeRoot = false)
    {
        // OIDs 1, 2 and 3 are the meta folders; 0 is the root and counts only when bIncludeRoot is
        // set.
        return nOID == 1 ||
               nOID == 2 ||
               nOID == 3 ||
               (bIncludeRoot && nOID == 0);
    }
    //----------------------------------------------------------------------------
    /// <summary>
    /// Returns true if the provided folder is a subfolder of the 'My Categories' folder.
    /// </summary>
    public static bool IsCategoriesSubFolder(WalletFolder aFolder)
    {
        return aFolder.ParentOID == 3;
    }

    //----------------------------------------------------------------------------
    public WalletModel(string sInstallPath, string sHistoryFolderPath, string sUserSchemasPath, string sUserIconsPath)
    {
        m_sInstallPath = sInstallPath;
        m_sHistoryFolderPath = sHistoryFolderPath;
        m_sUserSchemasPath = sUserSchemasPath;
        m_sUserIconsPath = sUserIconsPath;
    }

    // static properties and functions
    //----------------------------------------------------------------------------
    public static bool IsFolderObjectType(WalletObjectType nObjectType)
    {
        switch (nObjectType)
        {
            case WalletObjectType.Folder:
            case WalletObjectType.Table:
            case WalletObjectType.TextNotes:
            case WalletObjectType.Links:
                return true;
            default:
            // Unknown types reach this same branch through default and are treated as non-folders.
            case WalletObjectType.Record:
            case WalletObjectType.TextNote:
            case WalletObjectType.Link:
                return false;
        }
    }

    // IDisposable
    //----------------------------------------------------------------------------
    public void Dispose()
    {
    }
    
    // properties
    //----------------------------------------------------------------------------
    public WalletSchemas Schemas
    {
        get
        {
            if(m_aSchemas == null)
            {
                // The schema collection is created on first access only.
                m_aSchemas = new WalletSchemas(m_sUserSchemasPath);
            }
            return m_aSchemas;
        }
    }
    //----------------------------------------------------------------------------
    internal string HistoryFolderPath
    {
        get { return m_sHistoryFolderPath; }
    }

    // static functions
    //----------------------------------------------------------------------------
    /// <summary>
    /// Generates a new OID based on the Quatetec file system time stamp.
    /// OIDs are unique for the life time of the application.
    /// </summary>
    internal static int GenerateOID()
    {
        int nTimeStamp = Quatetec.SubFileSystem.SubUtil.GetTimeStamp();

        // protect against multiple calls during the same time tick
        if(nTimeStamp <= g_nLastOID)
        {
            nTimeStamp = g_nLastOID + 1;
        }
        g_nLastOID = nTimeStamp;
        return nTimeStamp;
    }

    //----------------------------------------------------------------------------
    internal static int GenerateTimeStamp()
    {
        return Quatetec.SubFileSystem.SubUtil.GetTimeStamp();
    }

    //----------------------------------------------------------------------------
    internal static string GenerateGUID()
    {
        return Quatetec.SubFileSystem.SubUtil.GenerateGUID().ToString();
    }

    //----------------------------------------------------------------------------
    internal static bool MatchSearchPattern(string sData, string sSearchPattern)
    {
        if(sData == null)
        {
            return false;
        }
        // search internally for lower case data, i.e. leverage the file matches search terms
        // that contain upper/lower case characters
        sData = sData.ToLower();
        // Only sData is lowered, so sSearchPattern must already be lower case to match.
        return (sData.IndexOf(sSearchPattern) >= 0);
    }
    
    //----------------------------------------------------------------------------
}
//--------------------------------------------------------------------------------
} // namespace
