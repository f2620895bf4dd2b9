/*
 * A folder for schema-driven records: its table columns and the default name of new records come
 * from the schema that GetSchema returns, and its objects are WalletRecordObject instances.
 */
using System;

using Quatetec.Csv;


namespace Quatetec.SubWallet.Model
{
//--------------------------------------------------------------------------------

/// <summary>
/// WalletFolder specialized to host WalletRecordObjects.
/// </summary>
public class WalletRecordFolder : WalletFolder
{
    // Methods
    //----------------------------------------------------------------------------
    public WalletRecordFolder(Wallet aWallet, WalletFolderInfo aFolderInfo) : 
        base(aWallet, aFolderInfo)
    {
    }

    //----------------------------------------------------------------------------
    public WalletRecordFolder(Wallet aWallet, CsvRecord aFolderRecord) : 
        base(aWallet, aFolderRecord)
    {
    }
    // Overrides and functions of WalletFolder
    //----------------------------------------------------------------------------
    protected override void OnInitTableSchema(CsvTable aCsvTable)
    {
        // initialize according to schema
		WalletSchema aSchema = this.GetSchema();
        if(aSchema == null)
        {
            // Without a schema, no columns are added here.
            return;
        }
		foreach(WalletSchemaField aField in aSchema.Fields)
        {
            // SubHeader fields get no column, so they hold no data.
            if(aField.Type == WalletFieldType.SubHeader)
            {
                continue;
            }
            aCsvTable.AddColumn(aField.ColName);
		}
    }

    //----------------------------------------------------------------------------
    protected override string OnGetDefaultObjectName()
    {
		WalletSchema aSchema = this.GetSchema();
		if(aSchema != null)
        {
		    return aSchema.Name;
		}
        // Without a schema, the base class's default name is used.
        return base.OnGetDefaultObjectName();
    }

    //----------------------------------------------------------------------------
    protected override WalletObject OnCreateObject()
    {
        return new WalletRecordObject(this);
    }
}
//--------------------------------------------------------------------------------
} // namespace
