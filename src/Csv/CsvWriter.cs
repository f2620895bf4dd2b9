/*
 * Writes CsvRecord values to a TextWriter through a 16K character buffer, either as quoted CSV or
 * as separator-delimited ASV, depending on the CsvFile setting. Characters stay in the buffer
 * until it fills or Flush or Close is called. Close flushes before closing the writer.
 */
using System;
using System.IO;

namespace Quatetec.Csv
{
	public class CsvWriter : IDisposable
	{
		private CsvFile m_aCsvFile;
		private TextWriter m_aTextWriter;
		private int m_nRecordNumber;

		/// <summary>
		/// Number of characters waiting in the buffer.
		/// </summary>
		private int m_nWriteOffset;
		private char[] m_vchWriteBuffer;

		public CsvWriter(CsvFile aCsvFile, TextWriter aTextWriter)
		{
			m_aCsvFile = aCsvFile;
			m_aTextWriter = aTextWriter;
			m_vchWriteBuffer = new char[0x4000];
		}

		void IDisposable.Dispose()
		{
			Close();
		}

		/// <summary>
		/// Without Flush or Close, characters still in the buffer are never written.
		/// </summary>
		public void Flush()
		{
			if (m_nWriteOffset > 0)
			{
				m_aTextWriter.Write(m_vchWriteBuffer, 0, m_nWriteOffset);
				m_nWriteOffset = 0;
			}
		}

		public void Close()
		{
			Flush();

			if (m_aTextWriter != null)
			{
				m_aTextWriter.Close();
				m_aTextWriter = null;
			}
		}

		public void WriteRecord(CsvRecord aRecord)
		{
			if (aRecord == null)
			{
				throw new ArgumentNullException();
			}

			m_nRecordNumber++;

			if (m_aCsvFile.Asv)
			{
				_WriteRecordAsv(aRecord);
			}
			else
			{
				_WriteRecordCsv(aRecord);
			}
		}

		private void _WriteRecordCsv(CsvRecord aRecord)
		{
			char chComma = m_aCsvFile.Comma;
			char chQuote = m_aCsvFile.Quote;
			char[] vchSpecial = m_aCsvFile.GetInternalSpecialCharsArray();

			for (int i = 0, c = aRecord.NumValues; i < c; i++)
			{
				if (i > 0)
				{
					_WriteChar(chComma);
				}

				string sValue = aRecord[i];

				if (sValue != null)
				{
					int l = sValue.Length;
					// A value is quoted when it starts or ends with a space or holds any of the
					// file's special characters. A null value writes nothing, the same as an
					// unquoted empty value.
					bool fQuote = sValue.StartsWith(" ") || sValue.EndsWith(" ") || sValue.IndexOfAny(vchSpecial) >= 0;

					if (fQuote)
					{
						_WriteChar(chQuote);
					}

					for (int j = 0; j < l; j++)
					{
						char ch = sValue[j];

						// CR and CRLF inside a value become LF; for example, "a\r\nb" writes a,
						// LF, b.
						if (ch == '\r')
						{
							ch = '\n';

							if (j + 1 < l && sValue[j + 1] == '\n')
							{
								j++;
							}
						}

						if (ch == chQuote)
						{
							_WriteChar(chQuote);
							_WriteChar(chQuote);
						}
						else
						{
							_WriteChar(ch);
						}
					}

					if (fQuote)
					{
						_WriteChar(chQuote);
					}
				}
			}

			// Each CSV record ends with CRLF.
			_WriteChar('\r');
			_WriteChar('\n');
		}

		private void _WriteRecordAsv(CsvRecord aRecord)
		{
			string[] vsValues = aRecord.GetInternalValuesArray();
			int cColumns = vsValues.Length;
			int iColumn = 0;

			// Line breaks inside values are written as CRLF, 0x1F goes between values, and 0x1E
			// follows the last value.
			while (true)
			{
				string sValue = vsValues[iColumn];

				if (sValue != null)
				{
					int l = sValue.Length;
					bool fLastCharWasCR = false;

					for (int i = 0; i < l; i++)
					{
						char ch = sValue[i];

						if (ch == '\r')
						{
							_WriteChar('\r');
							_WriteChar('\n');
							fLastCharWasCR = true;
						}
						else if (ch == '\n')
						{
							if (fLastCharWasCR)
							{
								fLastCharWasCR = false;
							}
							else
							{
								_WriteChar('\r');
								_WriteChar('\n');
							}
						}
						else
						{
							_WriteChar(ch);
							fLastCharWasCR = false;
						}
					}
				}

				if (++iColumn == cColumns)
				{
					_WriteChar('\u001E');
					break;
				}
				else
				{
					_WriteChar('\u001F');
				}
			}
		}

		private void _WriteChar(char ch)
		{
			m_vchWriteBuffer[m_nWriteOffset++] = ch;

			// A full buffer is written out at once, so the offset never passes the buffer's
			// capacity.
			if (m_nWriteOffset == 0x4000)
			{
				m_aTextWriter.Write(m_vchWriteBuffer);
				m_nWriteOffset = 0;
			}
		}
	}
}
