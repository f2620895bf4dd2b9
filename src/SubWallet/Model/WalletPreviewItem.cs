/*
 * Carries one label, value, field type and id for the previews that GetPreviewItems builds. A null
 * label or value reads back as an empty string, so display code never gets null from them.
 */
using System;

namespace Quatetec.SubWallet.Model
{
//--------------------------------------------------------------------------------

/// <summary>
/// Subset of data from a WalletObject for preview slides like in HTML or Popup.
/// </summary>
public class WalletPreviewItem
{
    //----------------------------------------------------------------------------
    // Members
    private string     m_sLabel;
    private string     m_sValue;
    private WalletFieldType    m_nType;
    private string     m_sId;
    
    // Methods
    //----------------------------------------------------------------------------
    public WalletPreviewItem()
    {
    }

    //----------------------------------------------------------------------------
    public string Label
    {
        get
        {
            // Setting null is allowed; the getter turns it into an empty string.
            if(m_sLabel == null)
            {
                return string.Empty;
            }
            return m_sLabel; 
        }
        set
        {
            m_sLabel = value;
        }
    }

    //----------------------------------------------------------------------------
    public string Id
    {
        // Id can only be written; nothing here reads m_sId back.
        set
        {
            m_sId = value;
        }
    }

    
    //----------------------------------------------------------------------------
    public string Value
    {
        get 
        {
            if(m_sValue == null)
            {
                return string.Empty;
            }
            return m_sValue; 
        }
        set
        {
            m_sValue = value;
        }
    }

    //----------------------------------------------------------------------------
    public WalletFieldType Type
    {
        // Reads the default WalletFieldType value until it is set.
        get { return m_nType; }
        set
        {
            m_nType = value;
        }
    }
    //----------------------------------------------------------------------------
    public override string ToString()
    {
        // Uses the getters, so unset parts appear empty: an item with only the label "Caption"
        // gives "[Caption=]".
        return "[" + Label + "=" + Value + "]";
    }
}
//--------------------------------------------------------------------------------
} // namespace
