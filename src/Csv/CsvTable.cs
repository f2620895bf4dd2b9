/*
 * Keeps an ordered list of column names so a record can map a name to its position.
 */
using System;
using System.Collections;

namespace Quatetec.Csv
{
	public class CsvTable
	{
		private ArrayList m_vsColumns;

		public CsvTable()
		{
			m_vsColumns = new ArrayList();
		}

		public void AddColumn(string sColumnName)
		{
			if (sColumnName == null)
			{
				throw new ArgumentNullException();
			}

			m_vsColumns.Add(sColumnName);
		}

		/// <summary>
		/// Linear case-insensitive search; with duplicate names the first match wins, and -1 means
		/// absent.
		/// </summary>
		public int IndexOfColumn(string sColumnName)
		{
			int cColumns = m_vsColumns.Count;

			for (int iColumn = 0; iColumn < cColumns; iColumn++)
			{
				if (string.Compare(sColumnName, (string)m_vsColumns[iColumn], true) == 0)
				{
					return iColumn;
				}
			}

			return -1;
		}

		public int ColumnCount
		{
			get { return m_vsColumns.Count; }
		}
	}
}
