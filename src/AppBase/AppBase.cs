/*
 * Holds the per-process application object: the constructor reads name, version and location from
 * the executing assembly, and settings, logging and storage paths are built lazily on first
 * access. Platform subclasses supply assets, settings storage and folder lookups through the
 * abstract members. They must call _LoadManifest after construction, because Settings and Logging
 * read m_aManifest and throw a NullReferenceException while it is null. AppDataPath and Logging
 * depend on each other: the first Logging access reads AppDataPath, and a failed AppDataPath
 * lookup logs through Logging.
 */
using System;
using System.IO;
using System.Reflection;
// Microsoft
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
// Quatetec
using Quatetec.Util;

namespace Quatetec.AppBase
{
    public abstract class AppBase
    {
        protected AppBase()
        {
            // GetExecutingAssembly returns the assembly containing this class, so caption, version
            // and path come from that assembly and not necessarily from the entry program.
            m_aAssembly = Assembly.GetExecutingAssembly();
            m_aAssemblyName = m_aAssembly.GetName();
            // The caption is the assembly's simple name only until _LoadManifest replaces it with
            // the manifest's full name.
            m_sCaption = m_aAssemblyName.Name;
            string sLocation = m_aAssembly.Location;
            // Location is empty for assemblies loaded from a byte array; in that case m_sAppPath
            // and m_sAppExeName stay null.
            if ((sLocation != null) && (sLocation != ""))
            {
                m_sAppPath = Path.GetDirectoryName(sLocation);
                m_sAppExeName = Path.GetFileName(sLocation);
            }
        }

        /// <summary>
        /// Null until a platform subclass assigns g_aSingleton; AppManifest.AppInstallationGUID
        /// reaches settings through this property.
        /// </summary>
        public static App Singleton { get { return g_aSingleton; } }

        public string Caption { get { return m_sCaption; } }

        public string AppBuild { get { return m_aAssemblyName.Version.ToString(); } }

        public string AppDataPath
        {
            get
            {
                // An empty or null result is logged and null is returned; "" is kept, so later reads
                // return "" without another lookup.
                if (m_sAppDataPath == null)
                {
                    try
                    {
                        m_sAppDataPath = _GetAppDataPath(Environment.SpecialFolder.ApplicationData) ?? "";
                        if ((m_sAppDataPath == null) || (m_sAppDataPath == ""))
                        {
                            // Logging itself builds its file path from AppDataPath, so this call
                            // re-enters this getter before the log object exists and gets "".
                            Logging.Message("No AppDataPath!");
                            return null;
                        }

                        // The directory is created only on a successful lookup. Any exception here
                        // is swallowed, and the path already stored is still returned.
                        if (!Directory.Exists(m_sAppDataPath))
                            Directory.CreateDirectory(m_sAppDataPath);
                    }
                    catch (Exception) { }
                }
                return m_sAppDataPath;
            }
        }

        public string MyDocumentsPath
        {
            get
            {
                // A null lookup is stored as "", so the platform lookup is not repeated and
                // callers get "" rather than null.
                if (m_sMyDocumentsPath == null)
                {
                    m_sMyDocumentsPath = _GetMyDocumentsPath();
                    if (m_sMyDocumentsPath == null)
                        m_sMyDocumentsPath = "";
                }
                return m_sMyDocumentsPath;
            }
        }

        public AppManifest Manifest { get { return m_aManifest; } }

        public AppSettings Settings
        {
            get
            {
                if (m_aSettings == null)
                    m_aSettings = CreateSettings(m_aManifest.AppPublisher, m_aManifest.AppBaseName, "Settings.xml");
                return m_aSettings;
            }
        }

        public AppLogging Logging
        {
            get
            {
                if (m_aLogging == null)
                    m_aLogging = new AppLogging(AppDataPath, m_aManifest.AppBaseName);
                return m_aLogging;
            }
        }

        public enum Feature
        {
            CreateKeychain,
            DeleteKeychain,
            DeleteKeychainFromCloud,
            RenameKeychain,
            ChangeKeychainPassword,
            ConnectCloud,
            ManualPushKeychain,
            ManualPullKeychain,
            CreateFolder,
            DeleteFolder,
            RenameFolder,
            EditEntry,
            DeleteEntry,
            CreateEntry
        };

        public abstract Stream OpenAsset(string sAssetName);

        public abstract AppSettings CreateSettings(string sPublisher, string sBaseName, string sFileName);

        protected abstract string _GetAppDataPath(Environment.SpecialFolder nSpecialFolder);

        protected abstract string _GetMyDocumentsPath();

        protected void _LoadManifest()
        {
            m_aManifest = new AppManifest();
            // LoadManifestXml returns false for a missing asset, malformed XML or a hash mismatch;
            // startup then throws instead of running without a manifest.
            if (!m_aManifest.LoadManifestXml(this))
                throw new ApplicationException("Failed to load Manifest.xml!");
            m_sCaption = m_aManifest.AppFullName;
            m_fAppRoaming = m_aManifest.AppRoaming;
            m_fAppU3 = false;
        }

        /// <summary>
        /// Whitelist check: only the four listed features return true. For example, CreateEntry is
        /// allowed and CreateFolder is not. The array is rebuilt on each call.
        /// </summary>
        public static bool IsFeatureAllowed(Feature feature)
        {
            Boolean fAllowed = Array.IndexOf(new[]
            {
                Feature.ConnectCloud,
                Feature.EditEntry,
                Feature.DeleteEntry,
                Feature.CreateEntry
            },
            feature) >= 0;
            return fAllowed;
        }

        protected static App g_aSingleton;
        protected Assembly m_aAssembly;
        protected AssemblyName m_aAssemblyName;
        protected string m_sCaption;
        protected string m_sAppPath;
        protected string m_sAppExeName;
        private  Boolean m_fAppRoaming = false;
        private  Boolean m_fAppU3 = false;
        private  string m_sAppDataPath;
        private string m_sMyDocumentsPath;
        protected AppManifest m_aManifest;
        private AppSettings m_aSettings;
        private AppLogging m_aLogging;
        private String m_sLanguage = "";
    }
}
