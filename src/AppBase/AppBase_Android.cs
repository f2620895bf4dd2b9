/*
 * Android implementation of the application object and its settings store. CreateAppSingleton
 * builds the single App from an Android Context and loads the manifest immediately, so manifest,
 * settings and logging are usable once it returns. The data path and the documents path both
 * resolve to the app's external files directory, and settings go to a private shared-preferences
 * file.
 */
using System;
using System.IO;

//Android
using Android.Content;

//Quatetec
using Quatetec.Util;
using Quatetec.AppBase;



namespace Quatetec.AppBase
{
    public class App : AppBase
    {
        public static App CreateAppSingleton(Context aContext)
        {
            // A later call returns the existing instance and ignores the Context it is given.
            if ( g_aSingleton == null )
            {
                g_aSingleton = new App(aContext);
                g_aSingleton._LoadManifest();
            }

            return g_aSingleton;
        }
        
        private App(Context aAndroidContext)
        {
            m_aAndroidContext = aAndroidContext;
        }

        protected override string _GetAppDataPath(Environment.SpecialFolder nSpecialFolder)
        {
            // Use "MyDocuments" for User Storage
            return _GetMyDocumentsPath();
        }

        protected override string _GetMyDocumentsPath()
        {
            // GetExternalFilesDir(null) can return null when external storage is unavailable; the
            // ?. passes that null on, and the base getters store it as "".
            return m_aAndroidContext.GetExternalFilesDir(null)?.ToString();
        }

        public override Stream OpenAsset(string sAssetName)
        {
            // A missing asset makes Open throw; that becomes null, which LoadManifestXml treats as
            // a load failure.
            try { return m_aAndroidContext.Assets.Open(sAssetName); }
            catch { return null; }
        }
        
        public override AppSettings CreateSettings(string sPublisher, string sBaseName, string sFileName)
        {
            // Publisher, base name and file name are ignored: all values go to the preferences
            // file named "App".
            return new AppSettingsAndroid(m_aAndroidContext);
        }
        
        private Context m_aAndroidContext;
    }

    class AppSettingsAndroid : AppSettings
    {
        public AppSettingsAndroid(Context aContext)
        {
            m_vPreferences = aContext.GetSharedPreferences("App", FileCreationMode.Private);
        }

        protected override string OnGetValue(string sValueName)
        {
            return m_vPreferences.GetString(sValueName, null);
        }

        protected override void OnSetValue(string sValueName, string sValue)
        {
            // Commit writes synchronously, and each set or delete commits on its own.
            ISharedPreferencesEditor aEditor = m_vPreferences.Edit();
            aEditor.PutString(sValueName, sValue);
            aEditor.Commit();
        }

        protected override void OnDeleteValue(string sValueName)
        {
            ISharedPreferencesEditor aEditor = m_vPreferences.Edit();
            aEditor.Remove(sValueName);
            aEditor.Commit();
        }

        private ISharedPreferences m_vPreferences;
    }
}
