/*
 * Loads the application's description from the Manifest.xml asset. LoadManifestXml opens the asset
 * through the app, reads fields in a fixed element order, checks a digest of the values read
 * against the trailing Hash element, and then turns the escaped \r and \n in AppAbout into real
 * line breaks. Optional elements come back null when absent; a missing mandatory element aborts
 * the load. AppProdId and AppInstallationGUID derive values afterwards, and AppInstallationGUID
 * persists a generated GUID in settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Quatetec.AppBase
{
    public sealed class AppManifest
    {
        public string                       AppProductID;
        public string                       AppFullName;
        public string                       AppExeName;
        public string                       AppIcon;
        public string                       AppLogo;
        public string                       AppPublisher;
        public string                       AppBaseName;
        public string                       AppVersion;
        public string                       AppCopyright;
        public string                       AppAbout;
        public string                       AppBranding;
        public string                       AppProductLink;
        public string                       AppShopLink;
        public string                       AppShopLinkHeadingText;
        public string                       AppShopLinkBodyText;
        public string                       AppUpdateLink;
        public bool                         AppRoaming;
        public Dictionary<string, string>   AppParameters;

        public AppManifest()
        {
            AppParameters = new Dictionary<string, string>();
        }

        /// <summary>
        /// Returns false rather than throwing on a missing asset or any read failure. The finally
        /// block closes reader and stream on both paths, and the AppAbout fixup runs only after a
        /// successful read.
        /// </summary>
        internal bool LoadManifestXml(AppBase aApp)
        {
            // Salt placeholder
            byte[] vbMD5Salt = new byte[16] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            Stream aStream = aApp.OpenAsset("Manifest.xml");
            if (aStream == null)
                return false;

            AppXmlReader aXmlReader = new AppXmlReader(aStream, vbMD5Salt);
            try
            {
                ReadManifestXml(aXmlReader);
                // Must follow ReadManifestXml and precede ReadEndElement: the digest covers only
                // the elements read so far, and the Hash element sits just before the closing
                // Manifest tag.
                aXmlReader.EnforceHash();
                aXmlReader.ReadEndElement();
            }
            catch
            {
                return false;
            }
            finally
            {
                aXmlReader.Close();
                aStream.Close();
            }

            // AppAbout is mandatory and a localized section replaces it only with non-null text,
            // so it is not null here.
            AppAbout = AppAbout.Replace("\\r", "\r");
            AppAbout = AppAbout.Replace("\\n", "\n");
            return true;
        }

        public string LanguageId { get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower(); } }

        internal void ReadManifestXml(AppXmlReader aXmlReader)
        {
            // Elements must appear in exactly this order. ReadElementString only checks the
            // current element, so an element out of place reads as missing and later reads fail.
            aXmlReader.ReadStartElement("Manifest");
            AppProductID = aXmlReader.ReadElementString("AppProductID", true);
            AppFullName = aXmlReader.ReadElementString("AppFullName", true);
            AppExeName = aXmlReader.ReadElementString("AppExeName", true);
            AppIcon = aXmlReader.ReadElementString("AppIcon", false);
            AppLogo = aXmlReader.ReadElementString("AppLogo", false);
            AppPublisher = aXmlReader.ReadElementString("AppPublisher", true);
            AppBaseName = aXmlReader.ReadElementString("AppBaseName", true);
            AppVersion = aXmlReader.ReadElementString("AppVersion", true);
            AppCopyright = aXmlReader.ReadElementString("AppCopyright", true);
            // For example, "(c) 2010-{{year}}" gets the current year at load time; the replacement
            // happens after reading, so the digest covers the raw text.
            AppCopyright = AppCopyright.Replace("{{year}}", DateTime.Now.Year.ToString());
            AppAbout = aXmlReader.ReadElementString("AppAbout", true);
            AppBranding = aXmlReader.ReadElementString("AppBranding", false);
            AppProductLink = aXmlReader.ReadElementString("AppProductLink", false);
            AppShopLink = aXmlReader.ReadElementString("AppShopLink", false);
            AppShopLinkHeadingText = aXmlReader.ReadElementString("AppShopLinkHeadingText", false);
            AppShopLinkBodyText = aXmlReader.ReadElementString("AppShopLinkBodyText", false);
            AppUpdateLink = aXmlReader.ReadElementString("AppUpdateLink", false);
            // A missing element yields false. A present one must be an XML boolean such as true,
            // false, 1 or 0, or the load fails.
            AppRoaming = aXmlReader.ReadElementBool("AppRoaming", false);

            while (aXmlReader.IsStartElement("AppParameter"))
            {
                aXmlReader.ReadStartElement();
                String sName = aXmlReader.ReadElementString("Name", true);
                String sValue = aXmlReader.ReadElementString("Value", true);
                aXmlReader.ReadEndElement();
                // Dictionary.Add throws on a repeated Name, which fails the whole load.
                AppParameters.Add(sName, sValue);
            }

            // Compared by exact, case-sensitive match against a two-letter code such as "de", so a
            // Lang attribute of "de-DE" or "DE" never matches.
            String sCurrentLangId = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Later matching sections override earlier ones; a match also replaces the default shop
            // texts with null when that section omits them, while an omitted AppAbout keeps its text.
            while (aXmlReader.IsStartElement( "Localized" ))
            {
                String sLang = aXmlReader.GetAttribute( "Lang" );
                aXmlReader.ReadStartElement();
                String sAppAbout = aXmlReader.ReadElementString("AppAbout", false);
                String sAppShopLinkHeadingText = aXmlReader.ReadElementString("AppShopLinkHeadingText", false);
                String sAppShopLinkBodyText = aXmlReader.ReadElementString("AppShopLinkBodyText", false);
                aXmlReader.ReadEndElement();
                if (sLang == sCurrentLangId)
                {
                    AppAbout = sAppAbout ?? AppAbout;
                    AppShopLinkHeadingText = sAppShopLinkHeadingText;
                    AppShopLinkBodyText = sAppShopLinkBodyText;
                }
            }
        }

        public String AppProdId
        {
            get
            {
                if (_appProdId == null)
                {
                    // Built once from the manifest version. For example, AppVersion "3.1" gives
                    // "SMP3.1ANDROID"; a null AppVersion leaves the middle empty.
                    _appProdId = "SMP" + AppVersion + "ANDROID";
                }
                return _appProdId;
            }
        }

        public String AppInstallationGUID
        {
            get
            {
                // Reads through the static singleton, so an App must exist. A missing or empty
                // value is replaced by a new GUID that is saved, so later calls return the same
                // value.
                string sGuid = AppBase.Singleton.Settings.GetValue("guid");
                if ((sGuid == null) || (sGuid == ""))
                {
                    sGuid = Guid.NewGuid().ToString();
                    AppBase.Singleton.Settings.SetValue("guid", sGuid);
                }
                return sGuid;
            }
        }

        private string _appProdId = null;

    }
}
