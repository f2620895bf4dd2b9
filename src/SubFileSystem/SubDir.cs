using System;
using System.Collections.Generic;

namespace Quatetec.SubFileSystem
{
	/// <summary>
	/// The directory of named streams of a container, kept in memory. Names are case-sensitive.
	/// </summary>
	public class SubDir
	{
		private Dictionary<string, SubDirEntry> m_vaEntries;

		internal SubDir()
		{
			m_vaEntries = new Dictionary<string, SubDirEntry>(StringComparer.Ordinal);
		}

		internal ICollection<SubDirEntry> Entries
		{
			get { return m_vaEntries.Values; }
		}

		/// <summary>
		/// The entry of that name, or null when there is none.
		/// </summary>
		public SubDirEntry GetEntry(string sName)
		{
			SubDirEntry aEntry;
			m_vaEntries.TryGetValue(sName, out aEntry);
			return aEntry;
		}

		/// <summary>
		/// Creates an empty entry; an entry of the same name is replaced.
		/// </summary>
		public SubDirEntry CreateEntry(string sName, SubDirEntryFlags nFlags)
		{
			SubDirEntry aEntry = new SubDirEntry(sName, nFlags, new byte[0]);
			m_vaEntries[sName] = aEntry;
			return aEntry;
		}

		/// <summary>
		/// Removes the entry of that name; nothing happens when there is none.
		/// </summary>
		public void DeleteEntry(string sName)
		{
			m_vaEntries.Remove(sName);
		}
	}
}
