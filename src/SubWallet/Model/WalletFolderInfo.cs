/*
 * Describes a folder to be created: name, icon, type, schema and placement. It also lists the
 * folder kinds a wallet offers, starting with the plain folder and the text-notes folder, followed
 * by one entry per schema.
 */
using System.Collections;

using Quatetec;
using Quatetec.Util;
using Quatetec.Csv;


namespace Quatetec.SubWallet.Model
{
    public class WalletFolderInfo
    {
        public string           Name;
        public string           IconName;
        public WalletObjectType ObjectType;
        public string           SchemaGUID;
        public bool             UserSchema;
        public int              OID;
        public int              ParentOID;


        public WalletFolderInfo ()
        {
            // -1 for OID makes WalletFolder generate a new OID. -1 for ParentOID means no parent
            // until a caller sets one.
            this.OID = -1;
            this.ParentOID = -1;
        }



        public override string ToString ()
        {
            string s = this.Name;

            // An unnamed info displays as the localized generic folder name.
            if (s == null || s == "")
            {
                s = TxtImpl.Get("WalletFolderInfo_Folder");
            }

            return s;
        }


        public static WalletFolderInfo[] GetAllFolderInfos (Wallet aWallet)
        {
            ArrayList aList = new ArrayList ();

            WalletFolderInfo aFolderInfo = null;  

            // Standard folder info
            aFolderInfo = new WalletFolderInfo ();
            aFolderInfo.Name = TxtImpl.Get("WalletFolderInfo_Folder");
            aFolderInfo.IconName = null;
            aFolderInfo.ObjectType = WalletObjectType.Folder;
            aFolderInfo.SchemaGUID = null;
            aList.Add (aFolderInfo);

            // Standard notes folder info
            aFolderInfo = new WalletFolderInfo ();
            aFolderInfo.Name = TxtImpl.Get("WalletFolderInfo_TextNotes");
            aFolderInfo.IconName = null;
            aFolderInfo.ObjectType = WalletObjectType.TextNotes;
            aFolderInfo.SchemaGUID = null;
            aList.Add (aFolderInfo);

            // Schema folder info
            foreach (WalletSchema aSchema in aWallet.GetAllSchemas ())
            {
                aList.Add (aSchema.GetFolderInfo ());
            }
        
            return (WalletFolderInfo[]) aList.ToArray(typeof(WalletFolderInfo));
        }
    }
}
