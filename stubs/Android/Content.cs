// Stand-in for Android.Content (Context, shared preferences, DialogClickEventArgs) and
// Android.Content.Res (AssetManager, Resources) of the Android runtime for C#: only the members the
// project calls. Folders and Strings.xml come from Android.Host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Android.Content
{
	public enum FileCreationMode
	{
		Private = 0
	}

	public class Context
	{
		public const string ConnectivityService = "connectivity";

		/// <summary>The app's documents folder (created if missing); its ToString() is the path.</summary>
		public virtual DirectoryInfo GetExternalFilesDir(string type)
		{
			if (Host.DocumentsFolder == null)
				return null;
			string sPath = (type == null) ? Host.DocumentsFolder : Path.Combine(Host.DocumentsFolder, type);
			Directory.CreateDirectory(sPath);
			return new DirectoryInfo(sPath);
		}

		public Res.AssetManager Assets { get { return new Res.AssetManager(); } }

		public Res.Resources Resources { get { return new Res.Resources(); } }

		public string PackageName { get { return Host.PackageName; } }

		public string GetString(int resId)
		{
			// System ids such as Android.Resource.String.Ok throw KeyNotFoundException in this
			// stub, while Android returns their text.
			return Res.Resources.GetText(resId);
		}

		/// <summary>Preferences kept in shared_prefs/&lt;name&gt;.xml of the app's documents folder.</summary>
		public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
		{
			return new SharedPreferences(Path.Combine(Host.PreferencesFolder, name + ".xml"));
		}

		public object GetSystemService(string name)
		{
			if (name == ConnectivityService)
				return new Android.Net.ConnectivityManager();
			// Any other service name gives null in this stub, while Android returns the matching
			// system service for each name it defines.
			return null;
		}
	}

	public interface ISharedPreferences
	{
		string GetString(string key, string defValue);
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor Remove(string key);
		bool Commit();
	}

	public class DialogClickEventArgs : EventArgs
	{
	}

	// Every read goes to the file and every Commit rewrites it, so all instances for one name see
	// the same values, as on Android.
	internal class SharedPreferences : ISharedPreferences
	{
		internal SharedPreferences(string sFileName)
		{
			m_sFileName = sFileName;
		}

		public string GetString(string key, string defValue)
		{
			lock (g_aLock)
			{
				string sValue;
				return _Load().TryGetValue(key, out sValue) ? sValue : defValue;
			}
		}

		public ISharedPreferencesEditor Edit()
		{
			return new Editor(this);
		}

		private Dictionary<string, string> _Load()
		{
			var vValues = new Dictionary<string, string>();
			if (File.Exists(m_sFileName))
				foreach (XElement e in XDocument.Load(m_sFileName).Root.Elements("string"))
					vValues[(string)e.Attribute("name")] = e.Value;
			return vValues;
		}

		private class Editor : ISharedPreferencesEditor
		{
			internal Editor(SharedPreferences aPreferences)
			{
				m_aPreferences = aPreferences;
			}

			public ISharedPreferencesEditor PutString(string key, string value)
			{
				m_vChanges.Add(v => v[key] = value);
				return this;
			}

			public ISharedPreferencesEditor Remove(string key)
			{
				m_vChanges.Add(v => v.Remove(key));
				return this;
			}

			public bool Commit()
			{
				lock (g_aLock)
				{
					Dictionary<string, string> vValues = m_aPreferences._Load();
					foreach (Action<Dictionary<string, string>> fnChange in m_vChanges)
						fnChange(vValues);
					m_vChanges.Clear();
					Directory.CreateDirectory(Path.GetDirectoryName(m_aPreferences.m_sFileName));
					new XDocument(new XElement("map", vValues.Select(kv => new XElement("string", new XAttribute("name", kv.Key), kv.Value))))
						.Save(m_aPreferences.m_sFileName);
					// Commit always reports true in this stub, and a failed write throws instead;
					// Android's Commit returns false when the write fails.
					return true;
				}
			}

			private readonly SharedPreferences m_aPreferences;
			private readonly List<Action<Dictionary<string, string>>> m_vChanges = new List<Action<Dictionary<string, string>>>();
		}

		private static readonly object g_aLock = new object();
		private readonly string m_sFileName;
	}
}

namespace Android.Content.Res
{
	public class AssetManager
	{
		/// <summary>Opens the file from Host.AssetsFolder; throws when it is missing.</summary>
		public Stream Open(string fileName)
		{
			return File.OpenRead(Path.Combine(Host.AssetsFolder, fileName));
		}
	}

	/// <summary>
	/// The app's string resources from Host.StringsXml; ids are numbered in the file's order.
	/// </summary>
	public class Resources
	{
		public int GetIdentifier(string name, string defType, string defPackage)
		{
			// Only string ids are found in this stub and defPackage is ignored; Android also
			// resolves other resource types and looks in the named package.
			if (defType != "string")
				return 0;
			int nIndex = _Load().names.IndexOf(name);
			return nIndex < 0 ? 0 : FIRST_ID + nIndex;
		}

		internal static string GetText(int resId)
		{
			List<string> vTexts = _Load().texts;
			int nIndex = resId - FIRST_ID;
			if (nIndex < 0 || nIndex >= vTexts.Count)
				throw new KeyNotFoundException("No string resource #" + resId);
			return vTexts[nIndex];
		}

		private static (List<string> names, List<string> texts) _Load()
		{
			string sFile = Host.StringsXml;
			lock (g_vLoaded)
			{
				(List<string> names, List<string> texts) aStrings;
				if (!g_vLoaded.TryGetValue(sFile, out aStrings))
				{
					aStrings = (new List<string>(), new List<string>());
					foreach (XElement e in XDocument.Load(sFile).Root.Elements("string"))
					{
						aStrings.names.Add((string)e.Attribute("name"));
						aStrings.texts.Add(e.Value);
					}
					g_vLoaded[sFile] = aStrings;
				}
				return aStrings;
			}
		}

		private const int FIRST_ID = 0x7f0a0000;
		private static readonly Dictionary<string, (List<string> names, List<string> texts)> g_vLoaded = new Dictionary<string, (List<string>, List<string>)>();
	}
}
