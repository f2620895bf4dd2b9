/*
 * Holds a fixed-length array of string values that can be reached by index or, when built for a
 * CsvTable, by column name resolved through that table. The reader and writer use
 * GetInternalValuesArray to fill or read this same array directly, so their changes show through
 * the indexers.
 */
using System;

namespace Quatetec.Csv
{
	public class CsvRecord
	{
		private CsvTable m_aTable;
		private string[] m_vsValues;

		public CsvRecord(int nNumValues)
		{
			if (nNumValues <= 0)
			{
				throw new ArgumentOutOfRangeException();
			}

			m_vsValues = new string[nNumValues];
		}

		/// <summary>
		/// The array is sized from the table's column count at construction; columns added to the
		/// table afterwards are not covered by it.
		/// </summary>
		protected internal CsvRecord(CsvTable aTable)
		{
			m_aTable = aTable;
			m_vsValues = new string[m_aTable.ColumnCount];
		}

		public int NumValues
		{
			get { return m_vsValues.Length; }
		}

		public string this[int nIndex]
		{
			get
			{
				if (nIndex < 0 || nIndex >= m_vsValues.Length)
				{
					throw new ArgumentOutOfRangeException();
				}

				return m_vsValues[nIndex];
			}
			set
			{
				if (nIndex < 0 || nIndex >= m_vsValues.Length)
				{
					throw new ArgumentOutOfRangeException();
				}

				m_vsValues[nIndex] = value;
			}
		}

		public string this[string sColumnName]
		{
			get
			{
				if (sColumnName == null)
				{
					throw new ArgumentNullException();
				}

				if (sColumnName == string.Empty)
				{
					throw new ArgumentException();
				}

				if (m_aTable == null)
				{
					throw new InvalidOperationException();
				}

				int iColumn = m_aTable.IndexOfColumn(sColumnName);

				// Unknown names and columns past the array return null rather than throwing; the
				// setter silently ignores them.
				if (iColumn < 0 || iColumn >= m_vsValues.Length)
				{
					return null;
				}

				return m_vsValues[iColumn];
			}
			set
			{
				if (sColumnName == null)
				{
					throw new ArgumentNullException();
				}

				if (sColumnName == string.Empty)
				{
					throw new ArgumentException();
				}

				if (m_aTable == null)
				{
					throw new InvalidOperationException();
				}

				int iColumn = m_aTable.IndexOfColumn(sColumnName);

				if (iColumn >= 0 && iColumn < m_vsValues.Length)
				{
					m_vsValues[iColumn] = value;
				}
			}
		}

		internal string[] GetInternalValuesArray()
		{
			return m_vsValues;
		}
	}
}
