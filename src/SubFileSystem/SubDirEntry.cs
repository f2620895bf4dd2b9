using System;
using System.IO;

namespace Quatetec.SubFileSystem
{
	/// <summary>
	/// One named stream of a container. Its data lives in memory; the container writes it to disk.
	/// </summary>
	public class SubDirEntry
	{
		private string m_sName;
		private SubDirEntryFlags m_nFlags;
		private byte[] m_vbData;

		internal SubDirEntry(string sName, SubDirEntryFlags nFlags, byte[] vbData)
		{
			m_sName = sName;
			m_nFlags = nFlags;
			m_vbData = vbData;
		}

		internal string Name { get { return m_sName; } }
		internal SubDirEntryFlags Flags { get { return m_nFlags; } }
		internal byte[] Data { get { return m_vbData; } }

		/// <summary>
		/// A read-only stream over the current data.
		/// </summary>
		public Stream OpenRead()
		{
			return new MemoryStream(m_vbData, false);
		}

		/// <summary>
		/// An empty stream; what is written replaces the entry's data when the stream is closed.
		/// </summary>
		public Stream OpenWrite()
		{
			return new EntryWriteStream(this);
		}

		/// <summary>
		/// Hands its content to the entry on the first Close/Dispose; later ones do nothing.
		/// </summary>
		private class EntryWriteStream : MemoryStream
		{
			private SubDirEntry m_aEntry;

			public EntryWriteStream(SubDirEntry aEntry)
			{
				m_aEntry = aEntry;
			}

			protected override void Dispose(bool fDisposing)
			{
				if (m_aEntry != null)
				{
					m_aEntry.m_vbData = this.ToArray();
					m_aEntry = null;
				}
				base.Dispose(fDisposing);
			}
		}
	}
}
