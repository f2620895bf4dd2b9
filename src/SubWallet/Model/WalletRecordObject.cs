/*
 * A row in a schema folder; the folder's schema fields drive its preview items, its default icon
 * and its search matching.
 */
using System;
using System.Collections;

using Quatetec.Csv;


namespace Quatetec.SubWallet.Model
{
//--------------------------------------------------------------------------------

/// <summary>
/// WalletObject of the type WalletObjectType.Record that is a table row.
/// </summary>
public class WalletRecordObject : WalletObject
{
    // Methods
    //----------------------------------------------------------------------------
    internal WalletRecordObject(WalletRecordFolder aFolder) : 
        base(aFolder, WalletObjectType.Record)
    {
    }

    // Overrides of WalletObject
    //----------------------------------------------------------------------------
    public override WalletPreviewItem[] GetPreviewItems()
    {
        // Without a schema there is no preview, and null is returned.
        WalletSchema aSchema = this.Folder.GetSchema();
        if(aSchema == null)
        {
            return null;
        }
        ArrayList vPreviewItems = new ArrayList(aSchema.Fields.Count);
        foreach(WalletSchemaField aField in aSchema.Fields)
        {
            // Fields with no column name and empty values are left out of the preview.
            if(aField.ColName == null || aField.ColName == "")
            {
                continue;
            }
            string sValue = this[aField.ColName];
            if(sValue == null || sValue == "")
            {
                continue;
            }

            // make sure that data fields are formatted correctly, 
            // since browsers have issues parsing random strings as dates.
            if(aField.Type == WalletFieldType.Date)
            {
                try
                {
                    DateTime aDateTime;
                    // Only the first ten characters are parsed, so anything after the date part is
                    // ignored. A shorter value makes Substring throw, which the catch swallows. If
                    // parsing fails, the raw value is kept; a parsed date is shown in the current
                    // culture's short format.
                    if (DateTime.TryParseExact(sValue.Substring(0, 10), "yyyy-MM-dd", null,
                        System.Globalization.DateTimeStyles.AssumeLocal, out aDateTime))
                    {
                        sValue = aDateTime.ToShortDateString();
                    }
                }
                catch (Exception) { }
            }

            // Fields that shouldn't be shown
            if (Array.IndexOf(new string[] { "UsernameId", "PasswordId", "Autofill", "AutofillEnabled" }, aField.ColName) == -1)
            {
                // Fields named in the exclusion list above never reach the preview, but they still
                // count for OnMatchSearchPattern.
                WalletPreviewItem aPreviewItem = new WalletPreviewItem();
                aPreviewItem.Label = aField.Caption;
                aPreviewItem.Value = sValue;
                aPreviewItem.Type = aField.Type;
                aPreviewItem.Id = aField.ColName;
                vPreviewItems.Add(aPreviewItem);
            }
        }
        return (WalletPreviewItem[])vPreviewItems.ToArray(typeof(WalletPreviewItem));
    }

    //----------------------------------------------------------------------------
    internal override void OnInitDefault()
    {
        WalletSchema aSchema = this.Folder.GetSchema();
        if(aSchema == null)
        {
            return;
        }
        // The IconName setter runs _Update, so the icon is saved at once if the object is already
        // in a collection.
        this.IconName = aSchema.RecordIconName;
    }

    //----------------------------------------------------------------------------
    internal override bool OnMatchSearchPattern(string sSearchPattern)
    {
        WalletSchema aSchema = this.Folder.GetSchema();
        if(aSchema == null)
        {
            return false;
        }
        foreach(WalletSchemaField aField in aSchema.Fields)
        {
            if(aField.Type == WalletFieldType.SubHeader)
            {
                continue;
            }
            // MatchSearchPattern lowercases only the data, so sSearchPattern is expected in
            // lowercase. The first matching field returns true.
            if(WalletModel.MatchSearchPattern(this[aField.ColName], sSearchPattern))
            {
                return true;
            }
        }
        return false;
    }
}
//--------------------------------------------------------------------------------
} // namespace
