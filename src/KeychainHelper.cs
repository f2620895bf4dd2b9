/*
 * Locates the app's documents folder, creating it when needed, and keeps the default keychain name
 * as the whole text of LocalConfig.cfg there.
 */
using Quatetec.Util;
using System.IO;

namespace Quatetec
{
    public class KeychainHelper
    {
        string m_sMyDocumentsPath;
        public string MyDocumentsPath
        {
            get
            {
                // A non-empty path is fetched once and then cached.
                if (m_sMyDocumentsPath == null)
                {
                    m_sMyDocumentsPath = _GetMyDocumentsPath();
                    // An empty path is not cached, so later calls ask for the path again.
                    if ((m_sMyDocumentsPath == null) || (m_sMyDocumentsPath == ""))
                    {
                        m_sMyDocumentsPath = null;
                        return null;
                    }
                    if (!Directory.Exists(m_sMyDocumentsPath))
                    {
                        Directory.CreateDirectory(m_sMyDocumentsPath);
                    }
                }
                Directory.CreateDirectory(m_sMyDocumentsPath); // ensure the directory always exists
                return m_sMyDocumentsPath;
            }
        }

        string _GetMyDocumentsPath()
        {
            return AppBase.AppBase.Singleton.MyDocumentsPath;
        }

        /// <summary>
        /// When MyDocumentsPath is null, Path.Combine throws ArgumentNullException.
        /// </summary>
        string ConfigFilePath { get { return Path.Combine(MyDocumentsPath, "LocalConfig.cfg"); } }

        public string GetDefaultKeychainName()
        {
            if (!File.Exists(ConfigFilePath))
            {
                // No config file means no default name.
                return "";
            }
            return File.ReadAllText(ConfigFilePath);
        }

        public void SetDefaultKeychainName(string sKeychainName)
        {
            // Overwrites the whole file, and GetDefaultKeychainName returns exactly this text.
            File.WriteAllText(ConfigFilePath, sKeychainName);
        }

    }
}
