namespace Quatetec.Csv {
	/// <summary>
	/// Separator settings for delimited text: the defaults are semicolon and double quote.
	/// </summary>
	public class CsvFile {

		//
		// interne Daten
		// --------------------------------------------------------------------------
		private char m_chComma;
		private char m_chQuote;
		private char [] m_vchSpecialChars;	// hier muß das gleiche drin sein wie in m_chComma und m_chQuote
		private bool m_fAsv;

		//
		// Konstruktion
		// --------------------------------------------------------------------------
		public CsvFile() {
			m_chComma = ';';
			m_chQuote = '"';
			// The characters that force a value into quotes; must hold the comma and the quote
			// characters as well as CR and LF.
			m_vchSpecialChars = new char[] { ';', '"', '\r', '\n' };
		}

		//
		// Interne Schnittstelle
		// --------------------------------------------------------------------------
		internal char[] GetInternalSpecialCharsArray() { return m_vchSpecialChars; }

		//
		// Externe Schnittstelle
		// --------------------------------------------------------------------------
		public char Comma { get { return m_chComma; } }
		public char Quote { get { return m_chQuote; } }
		public bool Asv { get { return m_fAsv; } set { m_fAsv = value; } }

	}	// end of class CsvFile
} // end of namespace
