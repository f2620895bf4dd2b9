/*
 * Reads delimited records from a TextReader through a 16K character buffer and fills a
 * caller-supplied CsvRecord's value array in place. ReadRecord picks one of two parsers from the
 * CsvFile setting: quoted comma-and-quote text, or unit and record separator characters. It counts
 * each read that yields at least one value. Both parsers share the buffer cursor through _ReadChar
 * and _PeekChar, which refill from the reader on demand and return -1 at end of input. Values
 * beyond the record's array length are counted but dropped, and unused slots are set to empty.
 */
using System;
using System.IO;
using System.Text;

namespace Quatetec.Csv
{
	public class CsvReader : IDisposable
	{
		private CsvFile m_aCsvFile;
		private TextReader m_aTextReader;
		private int m_nRecordNumber;

		/// <summary>
		/// Position of the next unread character; m_nEndOffset marks the end of valid data in the
		/// buffer.
		/// </summary>
		private int m_nReadOffset;
		private int m_nEndOffset;
		private char[] m_vchReadBuffer;
		/// <summary>
		/// Set once the reader returns no characters, so later refills stop calling the reader.
		/// </summary>
		private bool m_fEndOfFile;

		public CsvReader(CsvFile aCsvFile, TextReader aTextReader)
		{
			m_aCsvFile = aCsvFile;
			m_aTextReader = aTextReader;

			m_vchReadBuffer = new char[0x4000];
		}

		void IDisposable.Dispose()
		{
			Close();
		}

		public void Close()
		{
			if (m_aTextReader != null)
			{
				m_aTextReader.Close();
				m_aTextReader = null;
			}
		}

		/// <summary>
		/// Returns how many values the record held, which can exceed the record's NumValues, or 0
		/// at end of input.
		/// </summary>
		public int ReadRecord(CsvRecord aRecord)
		{
			if (aRecord == null)
			{
				throw new ArgumentNullException();
			}

			int res;

			if (m_aCsvFile.Asv)
			{
				res = _ReadRecordAsv(aRecord);
			}
			else
			{
				res = _ReadRecordCsv(aRecord);
			}

			if (res > 0)
			{
				m_nRecordNumber++;
			}

			return res;
		}

		private int _ReadRecordCsv(CsvRecord aCsvRecord)
		{
			int ch;

			// Leading CR and LF characters are consumed, so blank lines never produce a record;
			// end of input here returns 0.
			while (true)
			{
				ch = _PeekChar();

				if (ch < 0)
				{
					return 0;
				}

				if (ch != '\r' && ch != '\n')
				{
					break;
				}

				m_nReadOffset++;
			}

			StringBuilder sbValue = new StringBuilder(0x400);
			ParseState ps = ParseState.StartValue;

			string[] vsValues = aCsvRecord.GetInternalValuesArray();
			int cColumns = vsValues.Length;
			int iColumn = 0;

			char chComma = m_aCsvFile.Comma;
			char chQuote = m_aCsvFile.Quote;

			while (ps != ParseState.Done)
			{
				ch = _ReadChar();

				// A lone CR and a CRLF pair both become LF, so either line ending ends a record.
				if (ch == '\r')
				{
					if (_PeekChar() == '\n')
					{
						m_nReadOffset++;
					}

					ch = '\n';
				}

				switch (ps)
				{
				case ParseState.StartValue:
					if (ch == chQuote)
					{
						ps = ParseState.QuotedValue;
					}
					else if (ch == chComma)
					{
						// For example, "a,,b" read into a 2-value record stores "a" and "", counts
						// "b" without storing it, and returns 3.
						if (iColumn < cColumns)
						{
							vsValues[iColumn] = string.Empty;
						}

						iColumn++;
					}
					else if (ch == '\n' || ch == -1)
					{
						if (iColumn < cColumns)
						{
							vsValues[iColumn] = string.Empty;
						}

						iColumn++;

						ps = ParseState.Done;
					}
					else
					{
						sbValue.Append((char)ch);
						ps = ParseState.VanillaValue;
					}
					break;

				case ParseState.VanillaValue:
					if (ch == chComma)
					{
						if (iColumn < cColumns)
						{
							vsValues[iColumn] = sbValue.ToString();
						}

						iColumn++;
						sbValue.Length = 0;

						ps = ParseState.StartValue;
					}
					else if (ch == '\n' || ch == -1)
					{
						if (iColumn < cColumns)
						{
							vsValues[iColumn] = sbValue.ToString();
						}

						iColumn++;
						sbValue.Length = 0;

						ps = ParseState.Done;
					}
					else
					{
						sbValue.Append((char)ch);
					}
					break;

				case ParseState.QuotedValue:

					if (ch == chQuote)
					{
						ps = ParseState.QuoteInQuotedValue;
					}
					else if (ch == -1)
					{
						// End of input inside an open quote is a format error.
						throw new FormatException();
					}
					else
					{
						// Line breaks inside quoted values are stored as Environment.NewLine.
						if (ch == '\n')
						{
							sbValue.Append(Environment.NewLine);
						}
						else
						{
							sbValue.Append((char)ch);
						}
					}
					break;

				// A doubled quote is a literal quote, and a quote followed by a separator closes
				// the value. Any other character after a closing quote throws.
				case ParseState.QuoteInQuotedValue:
					if (ch == chQuote)
					{
						sbValue.Append((char)ch);
						ps = ParseState.QuotedValue;
					}
					else if (ch == chComma)
					{
						if (iColumn < cColumns)
						{
							vsValues[iColumn] = sbValue.ToString();
						}

						iColumn++;
						sbValue.Length = 0;

						ps = ParseState.StartValue;
					}
					else if (ch == '\n' || ch == -1)
					{
						if (iColumn < cColumns)
						{
							vsValues[iColumn] = sbValue.ToString();
						}

						iColumn++;
						sbValue.Length = 0;

						ps = ParseState.Done;
					}
					else
					{
						throw new FormatException();
					}
					break;
				}
			}

			// The count of values seen is kept before the remaining slots are cleared, so stale
			// values from an earlier record never survive.
			int res = iColumn;

			while (iColumn < cColumns)
			{
				vsValues[iColumn++] = string.Empty;
			}

			return res;
		}

		/// <summary>
		/// Character 0x1F separates values and 0x1E ends the record. CR, LF and CRLF inside values
		/// become Environment.NewLine. Unlike CSV, no blank lines are skipped.
		/// </summary>
		private int _ReadRecordAsv(CsvRecord aRecord)
		{
			int ch;

			ch = _PeekChar();

			if (ch < 0)
			{
				return 0;
			}

			StringBuilder sbValue = new StringBuilder(0x400);

			string[] vsValues = aRecord.GetInternalValuesArray();
			int cColumns = vsValues.Length;
			int iColumn = 0;
			bool fLastCharWasCR = false;

			while (true)
			{
				ch = _ReadChar();

				if (ch == '\r')
				{
					sbValue.Append(Environment.NewLine);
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
						sbValue.Append(Environment.NewLine);
					}
				}
				else if (ch == '\u001F' || ch == '\u001E' || ch == -1)
				{
					fLastCharWasCR = false;

					if (iColumn < cColumns)
					{
						vsValues[iColumn] = sbValue.ToString();
					}

					iColumn++;
					sbValue.Length = 0;

					if (ch == '\u001E')
					{
						break;
					}

					// End of input also closes the record, so a final record without 0x1E is still
					// returned.
					if (ch == -1)
					{
						break;
					}
				}
				else
				{
					fLastCharWasCR = false;
					sbValue.Append((char)ch);
				}
			}

			int res = iColumn;

			while (iColumn < cColumns)
			{
				vsValues[iColumn++] = string.Empty;
			}

			return res;
		}

		private int _ReadChar()
		{
			if (m_nReadOffset < m_nEndOffset)
			{
				return m_vchReadBuffer[m_nReadOffset++];
			}

			if (!_FillReadBuffer())
			{
				return -1;
			}

			return m_vchReadBuffer[m_nReadOffset++];
		}

		private int _PeekChar()
		{
			if (m_nReadOffset < m_nEndOffset)
			{
				return m_vchReadBuffer[m_nReadOffset];
			}

			if (!_FillReadBuffer())
			{
				return -1;
			}

			return m_vchReadBuffer[m_nReadOffset];
		}

		/// <summary>
		/// Called only when the buffer is exhausted; it restarts the cursor at the front of freshly
		/// read data.
		/// </summary>
		private bool _FillReadBuffer()
		{
			if (m_fEndOfFile)
			{
				return false;
			}

			m_nReadOffset = 0;
			m_nEndOffset = m_aTextReader.Read(m_vchReadBuffer, 0, 0x4000);

			if (m_nEndOffset == 0)
			{
				m_fEndOfFile = true;
				return false;
			}

			return true;
		}

		private enum ParseState
		{
			StartValue,
			QuotedValue,
			QuoteInQuotedValue,
			VanillaValue,
			Done
		}
	}
}
