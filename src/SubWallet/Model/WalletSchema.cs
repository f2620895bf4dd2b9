/*
 * Defines wallet entry types. WalletSchema holds an entry type's names, icons and an ordered list
 * of WalletSchemaField objects; both classes read and write themselves as XML with a fixed element
 * order, so WriteXml output reads back through ReadXml. WalletSchemas builds a table keyed by
 * schema GUID in three steps: a built-in two-field schema, then schemas from an app asset (the
 * UI-language file first, otherwise the generic one), then each XML file in the user schema
 * directory. A later schema with the same GUID replaces the earlier one. For keychain schemas the
 * display names come from the text table rather than the stored strings.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace Quatetec.SubWallet.Model
{
	public class WalletSchema : ICloneable
	{
		private string m_sSchemaGUID;
		/// <summary>
		/// Set only by Load; UserSchema is true exactly when this is non-null.
		/// </summary>
		private string m_sFileName;
		private string m_sName;
		private string m_sPresetName;
		private string m_sDescription;
		private string m_sExternalNameColumn;
		private string m_sExternalNotesColumn;
		private string m_sTableIconName;
		private string m_sRecordIconName;
		/// <summary>
		/// Holds WalletSchemaField objects in file order, SubHeader entries included.
		/// </summary>
		private ArrayList m_vaFields;
		private bool m_fIsKeychainSchema;

		//
		// externe Schnittstelle
		// -------------------------------------------------------------------------------
		public WalletSchema()
		{
			m_sSchemaGUID = WalletModel.GenerateGUID();
			m_vaFields = new ArrayList();
		}
		/// <summary>
		/// _LoadSchemas passes null here; ReadXml then sets the GUID from the GUID element.
		/// </summary>
		internal WalletSchema(string sSchemaGUID)
		{
			m_sSchemaGUID = sSchemaGUID;
			m_vaFields = new ArrayList();
		}
		public object Clone()
		{
			// MemberwiseClone would share the field list, so a new list of cloned fields is built.
			// Each cloned field still keeps its reference to this schema rather than to the clone.
			WalletSchema schemaClone = (WalletSchema)this.MemberwiseClone();
			schemaClone.m_vaFields = new ArrayList();	// sonst würden die Felder verteilt werden; muß neu angelegt werden
			foreach ( WalletSchemaField field in m_vaFields )
				schemaClone.m_vaFields.Add( field.Clone() );
			return schemaClone;
		}
		public string SchemaGUID		
		{
			get { return m_sSchemaGUID; }
		}
		public bool UserSchema		
		{
			// Schemas from the app asset and the built-in schema have no file name, so they are
			// not user schemas.
			get { return m_sFileName != null; }
		}
		public string Name		
		{
			// For a keychain schema with raw name "X", the text key is "SchemaEntrytypename__X".
			// RawName still gives the stored name, which is the lookup key.
			get { return IsKeychainSchema ? Quatetec.Util.TxtImpl.Get( "SchemaEntrytypename__" + m_sName, null ) : m_sName; }
			set { m_sName = value; }
		}
		public string RawName
		{
			get { return m_sName; }
		}
		public string PresetName		
		{
			// The keychain lookup is built from the raw name, not from the stored preset name.
			get { return IsKeychainSchema ? Quatetec.Util.TxtImpl.Get( "SchemaFoldername__" + m_sName, null ) : m_sPresetName; }
		}
		public string TableIconName		
		{
			get { return m_sTableIconName; }
			set { m_sTableIconName = value; }
		}
		public string RecordIconName		
		{
			get { return m_sRecordIconName; }
			set { m_sRecordIconName = value; }
		}
		public IList Fields		
		{
			get { return m_vaFields; }
		}
		public bool IsKeychainSchema		
		{
			get { return m_fIsKeychainSchema; }
		}
		public WalletFolderInfo GetFolderInfo()
		{
			// The folder info takes the raw name, not the looked-up display name.
			return new WalletFolderInfo
				{
					Name = m_sName,
						IconName = m_sTableIconName,
						ObjectType = WalletObjectType.Table,
						SchemaGUID = m_sSchemaGUID,
						UserSchema = this.UserSchema
				};
		}

		//
		// Laden
		// -------------------------------------------------------------------------------
		public static WalletSchema Load( string sFileName )
		{
			// The generated GUID is overwritten by ReadXml with the file's GUID. The file name is
			// set before reading, so the result counts as a user schema.
			WalletSchema schema = new WalletSchema();
			schema.m_sFileName = sFileName;
			using ( Stream os = File.OpenRead( sFileName ) )
			{
				XmlTextReader xmlReader = new XmlTextReader( os );
				// Without whitespace nodes the reader sits directly on the next element, which the
				// IsStartElement checks below rely on. MoveToContent moves past the XML
				// declaration to the root.
				xmlReader.WhitespaceHandling = WhitespaceHandling.None;
				xmlReader.MoveToContent();
				schema.ReadXml( xmlReader );
				xmlReader.Close();
			}
			return schema;
		}
		internal void ReadXml( XmlReader aXmlReader )
		{
			// GUID and Name are required; the other elements are optional but must come in this
			// sequence. An element out of place is not consumed, so the next required read throws
			// XmlException.
			aXmlReader.ReadStartElement( "WalletSchema" );
			m_sSchemaGUID = aXmlReader.ReadElementString( "GUID" );
			// Preset and PluralName are accepted and discarded; WriteXml never writes them.
			if ( aXmlReader.IsStartElement( "Preset" ) )
				aXmlReader.Skip();	// alte Version
			m_sName = aXmlReader.ReadElementString( "Name" );
			if ( aXmlReader.IsStartElement( "PresetName" ) )
				m_sPresetName = aXmlReader.ReadElementString();
			if ( aXmlReader.IsStartElement( "PluralName" ) )
				aXmlReader.Skip();	// alte Version
			if ( aXmlReader.IsStartElement( "Description" ) )
				m_sDescription = aXmlReader.ReadElementString();
			if ( aXmlReader.IsStartElement( "ExternalNameColumn" ) )
				m_sExternalNameColumn = aXmlReader.ReadElementString();
			if ( aXmlReader.IsStartElement( "ExternalNotesColumn" ) )
				m_sExternalNotesColumn = aXmlReader.ReadElementString();
			if ( aXmlReader.IsStartElement( "TableIconName" ) )
				m_sTableIconName = aXmlReader.ReadElementString();
			if ( aXmlReader.IsStartElement( "RecordIconName" ) )
				m_sRecordIconName = aXmlReader.ReadElementString();
			if ( aXmlReader.IsStartElement( "IsKeychainSchema" ) )
				m_fIsKeychainSchema = aXmlReader.ReadElementContentAsBoolean();
			// At this point the reader should be on Fields. An empty <Fields/> is skipped and the
			// field list stays empty.
			if ( aXmlReader.IsEmptyElement )
				aXmlReader.Skip();
			else
			{
				aXmlReader.ReadStartElement( "Fields" );
				// SubHeader and Field elements may mix in any order; the loop stops at the first
				// other node, normally the end of Fields.
				while ( true )
				{
					if ( aXmlReader.IsStartElement( "SubHeader" ) )
					{
						// A SubHeader holds only a Caption. It becomes a field of type SubHeader
						// with no ColName.
						aXmlReader.ReadStartElement();
						string caption = aXmlReader.ReadElementString( "Caption" );
						aXmlReader.ReadEndElement();
						WalletSchemaField newField = new WalletSchemaField(this);
						newField.Type = WalletFieldType.SubHeader;
						newField.Caption = caption;
						m_vaFields.Add( newField );
					}
					else if ( aXmlReader.IsStartElement( "Field" ) )
					{
						WalletSchemaField newField = new WalletSchemaField(this);
						newField.ReadXml( aXmlReader );
						m_vaFields.Add( newField );
					}
					else
						break;
				}
				aXmlReader.ReadEndElement();
			}
			aXmlReader.ReadEndElement();
		}
		internal void WriteXml( XmlWriter aXmlWriter )
		{
			// Optional values that are null are left out. IsKeychainSchema is written only when
			// true, so its absence reads back as false. Fields is always written, possibly empty,
			// which ReadXml accepts.
			aXmlWriter.WriteStartElement( "WalletSchema" );
			aXmlWriter.WriteElementString( "GUID", m_sSchemaGUID );
			aXmlWriter.WriteElementString( "Name", m_sName );
			if ( m_sPresetName != null )
				aXmlWriter.WriteElementString( "PresetName", m_sPresetName );
			if ( m_sDescription != null )
				aXmlWriter.WriteElementString( "Description", m_sDescription );
			if ( m_sExternalNameColumn != null )
				aXmlWriter.WriteElementString( "ExternalNameColumn", m_sExternalNameColumn );
			if ( m_sExternalNotesColumn != null )
				aXmlWriter.WriteElementString( "ExternalNotesColumn", m_sExternalNotesColumn );
			if ( m_sTableIconName != null )
				aXmlWriter.WriteElementString( "TableIconName", m_sTableIconName );
			if ( m_sRecordIconName != null )
				aXmlWriter.WriteElementString( "RecordIconName", m_sRecordIconName );
			if ( m_fIsKeychainSchema )
				aXmlWriter.WriteElementString( "IsKeychainSchema", XmlConvert.ToString( m_fIsKeychainSchema ) );
			aXmlWriter.WriteStartElement( "Fields" );
			foreach ( WalletSchemaField field in m_vaFields )
			{
				if ( field.Type == WalletFieldType.SubHeader )
				{
					aXmlWriter.WriteStartElement( "SubHeader" );
					aXmlWriter.WriteElementString( "Caption", field.Caption );
					aXmlWriter.WriteEndElement();
				}
				else
					field.WriteXml( aXmlWriter );
			}
			aXmlWriter.WriteEndElement();
			aXmlWriter.WriteEndElement();
		}
		public override string ToString()
		{
			// Goes through Name, so keychain schemas show the looked-up text.
			return Name;
		}
	}

	public class WalletSchemaField : ICloneable
	{
		private string m_sColName;
		private string m_sCaption;
		private string m_sDescription;
		private WalletFieldType m_nType;
		private bool m_fMandatory;
		/// <summary>
		/// Stays true unless a Visible element says otherwise.
		/// </summary>
		private bool m_fVisible = true;
		private int m_nMinLength;
		private int m_nMaxLength;
		private int m_nMaxDecimalPlaces;
		private WalletFieldCase m_nCase;
		private string m_sCharset;
		private ArrayList m_vsChoices;

		/// <summary>
		/// The owning schema; Caption checks its IsKeychainSchema flag.
		/// </summary>
		private WalletSchema m_aSchema;

		public WalletSchemaField( WalletSchema aSchema )
		{
			// 2048 is the same default that ReadXml assumes and that WriteXml leaves out.
			m_nMaxLength = 2048;
			m_aSchema = aSchema;
		}

		//
		// externe Schnittstelle
		// -------------------------------------------------------------------------------
		public object Clone()
		{
			// The choices list is copied so that edits on the clone don't change the original's
			// list.
			WalletSchemaField schemaFieldClone = (WalletSchemaField)this.MemberwiseClone();
			if ( m_vsChoices != null )
				schemaFieldClone.m_vsChoices = (ArrayList)m_vsChoices.Clone();
			return schemaFieldClone;
		}
		public string ColName		
		{
			get { return m_sColName; }
			set { m_sColName = value; }
		}
		public string Caption		
		{
			// For a keychain schema the caption comes from the text key "SchemaFieldname__" plus
			// ColName, and the stored caption is ignored. The setter always stores m_sCaption.
			get { return m_aSchema.IsKeychainSchema ? Quatetec.Util.TxtImpl.Get( "SchemaFieldname__" + ColName, null ) : m_sCaption; }
			set { m_sCaption = value; }
		}
		public WalletFieldType Type		
		{
			get { return m_nType; }
			set { m_nType = value; }
		}
		public bool Mandatory		
		{
			get { return m_fMandatory; }
		}
		public bool Visible		
		{
			get { return m_fVisible; }
		}
		public int MinLength		
		{
			get { return m_nMinLength; }
		}
		public int MaxLength		
		{
			get { return m_nMaxLength; }
		}
		public WalletFieldCase Case		
		{
			get { return m_nCase; }
		}
		public string Charset		
		{
			get { return m_sCharset; }
		}
		public string[] Choices		
		{
			get 
			{ 
				// Builds a new array on each call; fields without choices give an empty array, not
				// null.
				if ( m_vsChoices != null ) 
					return (string[])m_vsChoices.ToArray( typeof(string) ); 
				else
					return new string[0];
			}
		}
		
		//
		// Serialization
		// -------------------------------------------------------------------------------
		internal void ReadXml( XmlReader aXmlReader )
		{
			// ColName, Caption and Type are required, in that order. The type then decides which
			// optional elements are looked for, so an element that its type doesn't use (say
			// Charset under Number) is not consumed, and the final ReadEndElement throws.
			aXmlReader.ReadStartElement( "Field" );
			m_sColName = aXmlReader.ReadElementString( "ColName" );
			m_sCaption = aXmlReader.ReadElementString( "Caption" );
			// Type strings that _ParseType doesn't know are read as Text.
			m_nType = _ParseType( aXmlReader.ReadElementString( "Type" ) );
			if ( aXmlReader.IsStartElement( "Description" ) )
				m_sDescription = aXmlReader.ReadElementString();
			if ( aXmlReader.IsStartElement( "Mandatory" ) )
				m_fMandatory = XmlConvert.ToBoolean( aXmlReader.ReadElementString() );
			if ( aXmlReader.IsStartElement( "Visible" ) )
				m_fVisible = XmlConvert.ToBoolean( aXmlReader.ReadElementString() );
			if (    m_nType == WalletFieldType.Text 
				 || m_nType == WalletFieldType.Password 
				 || m_nType == WalletFieldType.Number
				 || m_nType == WalletFieldType.Decimal
				 || m_nType == WalletFieldType.Token
				 || m_nType == WalletFieldType.Multiline
				 || m_nType == WalletFieldType.URL
				 || m_nType == WalletFieldType.EMail
				 || m_nType == WalletFieldType.Phone
			   )
			{
				// The limits are reset to their defaults before the optional elements, so a
				// missing MinLength or MaxLength reads as 0 or 2048.
				m_nMinLength = 0;
				m_nMaxLength = 2048;
				if ( aXmlReader.IsStartElement( "MinLength" ) )
					m_nMinLength = XmlConvert.ToInt32( aXmlReader.ReadElementString() );
				if ( aXmlReader.IsStartElement( "MaxLength" ) )
					m_nMaxLength = XmlConvert.ToInt32( aXmlReader.ReadElementString() );
			}
			if ( m_nType == WalletFieldType.Decimal )
			{
				// Decimal fields default to 2 places when the element is missing.
				m_nMaxDecimalPlaces = 2;
				if ( aXmlReader.IsStartElement( "MaxDecimalPlaces" ) )
					m_nMaxDecimalPlaces = XmlConvert.ToInt32( aXmlReader.ReadElementString() );
			}
			if (    m_nType == WalletFieldType.Text 
				 || m_nType == WalletFieldType.Password 
				 || m_nType == WalletFieldType.Token
				 || m_nType == WalletFieldType.Multiline
				 || m_nType == WalletFieldType.URL
				 || m_nType == WalletFieldType.EMail
				 || m_nType == WalletFieldType.Phone
			   )
			{
				if ( aXmlReader.IsStartElement( "Charset" ) )
					m_sCharset = aXmlReader.ReadElementString();
			}
			// Case is only looked for on Text, Token and Multiline fields.
			if ( m_nType == WalletFieldType.Text || m_nType == WalletFieldType.Token || m_nType == WalletFieldType.Multiline )
			{
				if ( aXmlReader.IsStartElement( "Case" ) )
					m_nCase = _ParseCase( aXmlReader.ReadElementString() );
			}
			if ( m_nType == WalletFieldType.Choice )
			{
				m_vsChoices = new ArrayList();
				// A Choices element is required for Choice fields; ReadStartElement throws without
				// it.
				aXmlReader.ReadStartElement( "Choices" );
				while ( aXmlReader.IsStartElement( "Choice" ) )
					m_vsChoices.Add( aXmlReader.ReadElementString() );
				aXmlReader.ReadEndElement();
			}
			aXmlReader.ReadEndElement();
		}
		internal void WriteXml( XmlWriter aXmlWriter )
		{
			aXmlWriter.WriteStartElement( "Field" );
			aXmlWriter.WriteElementString( "ColName", m_sColName );
			aXmlWriter.WriteElementString( "Caption", m_sCaption );
			aXmlWriter.WriteElementString( "Type", _GetTypeString( m_nType ) );
			if ( m_sDescription != null )
				aXmlWriter.WriteElementString( "Description", m_sDescription );
			// Mandatory and Visible are always written. Values equal to a ReadXml default are
			// omitted: for example, MaxLength 2048 is not written and reads back as 2048.
			aXmlWriter.WriteElementString( "Mandatory", XmlConvert.ToString( m_fMandatory ) );
			aXmlWriter.WriteElementString( "Visible", XmlConvert.ToString( m_fVisible ) );
			// Length limits are written for the same types ReadXml reads them for.
			if (    m_nType == WalletFieldType.Text 
				 || m_nType == WalletFieldType.Password 
				 || m_nType == WalletFieldType.Number
				 || m_nType == WalletFieldType.Decimal
				 || m_nType == WalletFieldType.Token
				 || m_nType == WalletFieldType.Multiline
				 || m_nType == WalletFieldType.URL
				 || m_nType == WalletFieldType.EMail
				 || m_nType == WalletFieldType.Phone
			   )
			{
				if ( m_nMinLength != 0 )
					aXmlWriter.WriteElementString( "MinLength", XmlConvert.ToString( m_nMinLength ) );
				if ( m_nMaxLength != 2048 )
					aXmlWriter.WriteElementString( "MaxLength", XmlConvert.ToString( m_nMaxLength ) );
			}
			if ( m_nType == WalletFieldType.Decimal )
			{
				if ( m_nMaxDecimalPlaces != 2 )
					aXmlWriter.WriteElementString( "MaxDecimalPlaces", XmlConvert.ToString( m_nMaxDecimalPlaces ) );
			}
			if (    m_nType == WalletFieldType.Text 
				 || m_nType == WalletFieldType.Password 
				 || m_nType == WalletFieldType.Token
				 || m_nType == WalletFieldType.Multiline
				 || m_nType == WalletFieldType.URL
				 || m_nType == WalletFieldType.EMail
				 || m_nType == WalletFieldType.Phone
			   )
			{
				if ( m_sCharset != null )
					aXmlWriter.WriteElementString( "Charset", m_sCharset );
			}
			if ( m_nType == WalletFieldType.Text || m_nType == WalletFieldType.Token || m_nType == WalletFieldType.Multiline )
			{
				if ( m_nCase != WalletFieldCase.Normal )
					aXmlWriter.WriteElementString( "Case", _GetCaseString( m_nCase ) );
			}
			if ( m_nType == WalletFieldType.Choice )
			{
				aXmlWriter.WriteStartElement( "Choices" );
				foreach ( string sChoice in m_vsChoices )
					aXmlWriter.WriteElementString( "Choice", sChoice );
				aXmlWriter.WriteEndElement();
			}
			aXmlWriter.WriteEndElement();
		}
		/// <summary>
		/// Matches exactly and is case-sensitive; any other string, null included, gives Text.
		/// </summary>
		private static WalletFieldType _ParseType( string sType )
		{
			switch ( sType )
			{	
				case "Text":		return WalletFieldType.Text;
				case "Password":	return WalletFieldType.Password;
				case "Number":		return WalletFieldType.Number;
				case "Decimal":		return WalletFieldType.Decimal;
				case "Choice":		return WalletFieldType.Choice;
				case "Date":		return WalletFieldType.Date;
				case "SubHeader":	return WalletFieldType.SubHeader;
				case "Token":		return WalletFieldType.Token;
				case "Multiline":	return WalletFieldType.Multiline;
				case "URL":		return WalletFieldType.URL;
				case "Phone":		return WalletFieldType.Phone;
				case "EMail":		return WalletFieldType.EMail;
			}
			return WalletFieldType.Text;
		}
		/// <summary>
		/// Inverse of _ParseType, so each of the twelve listed types round-trips; values not listed
		/// are written as "Text".
		/// </summary>
		private static string _GetTypeString( WalletFieldType nType )
		{
			switch ( nType )
			{
				case WalletFieldType.Text:		return "Text";
				case WalletFieldType.Password:	return "Password";
				case WalletFieldType.Number:	return "Number";
				case WalletFieldType.Decimal:	return "Decimal";
				case WalletFieldType.Choice:	return "Choice";
				case WalletFieldType.Date:		return "Date";
				case WalletFieldType.SubHeader:	return "SubHeader";
				case WalletFieldType.Token:		return "Token";
				case WalletFieldType.Multiline: return "Multiline";
				case WalletFieldType.URL:	return "URL";
				case WalletFieldType.Phone:	return "Phone";
				case WalletFieldType.EMail:	return "EMail";
			}
			return "Text";
		}
		/// <summary>
		/// Unknown strings, null included, give Normal.
		/// </summary>
		private static WalletFieldCase _ParseCase( string sCase )
		{
			switch ( sCase )
			{
				case "Normal":		return WalletFieldCase.Normal;
				case "UpperCase":	return WalletFieldCase.UpperCase;
				case "LowerCase":	return WalletFieldCase.LowerCase;
				case "TitleCase":	return WalletFieldCase.TitleCase;
				case "SentenceCase":return WalletFieldCase.SentenceCase;
			}
			return WalletFieldCase.Normal;
		}
		private static string _GetCaseString( WalletFieldCase nCase )
		{
			switch ( nCase )
			{
				case WalletFieldCase.Normal: 	return "Normal";
				case WalletFieldCase.UpperCase: return "UpperCase";
				case WalletFieldCase.LowerCase: return "LowerCase";
				case WalletFieldCase.TitleCase: return "TitleCase";
				case WalletFieldCase.SentenceCase: return "SentenceCase";
			}
			return "Normal";
		}		
	}

	public class WalletSchemas : ICollection
	{
		private string m_sUserSchemasPath;
		/// <summary>
		/// Keyed by SchemaGUID. _AddSchema uses the indexer, so a duplicate GUID replaces the entry
		/// instead of throwing.
		/// </summary>
		private Hashtable m_vaSchemas = new Hashtable();
		
		internal WalletSchemas( string sUserSchemasPath )
		{
			m_sUserSchemasPath = sUserSchemasPath;

			// parameterlose Standardeintragstyp-Dummy
			WalletSchema schemaMinimal = new WalletSchema( "00000000-0000-0000-0000-000000000001" );
			// The schema name and the Password field caption come from the same text key.
			schemaMinimal.Name = Quatetec.Util.TxtImpl.Get( "WalletSchemas_Password", null );
			schemaMinimal.TableIconName = "Passwords.ico";
			schemaMinimal.RecordIconName = "Password.ico";
			WalletSchemaField schemaMinimalUserId = new WalletSchemaField(schemaMinimal);
			schemaMinimalUserId.ColName = "UserID";
			schemaMinimalUserId.Caption = Quatetec.Util.TxtImpl.Get( "WalletSchemas_User", null );
			WalletSchemaField schemaMinimalPassword = new WalletSchemaField(schemaMinimal);
			schemaMinimalPassword.ColName = "Password";
			schemaMinimalPassword.Caption = Quatetec.Util.TxtImpl.Get( "WalletSchemas_Password", null );
			schemaMinimalPassword.Type = WalletFieldType.Password;
			schemaMinimal.Fields.Add( schemaMinimalUserId );
			schemaMinimal.Fields.Add( schemaMinimalPassword );
			_AddSchema( schemaMinimal );

			// Schemata aus dem App-Asset laden
			string sLanguage = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
			// With a UI language of "de", this looks for "Schemas.de.xml". Schemas.xml is tried
			// only when OpenAsset returns null, not when the language file fails to parse.
			string sLanguageFileName = "Schemas."+sLanguage+".xml";
			Stream os = AppBase.AppBase.Singleton.OpenAsset( sLanguageFileName );
			if ( os != null )
				_LoadSchemas( os ); // fliegt zu
			else
			{
				os = AppBase.AppBase.Singleton.OpenAsset( "Schemas.xml" );
				if ( os != null )
					_LoadSchemas( os );
			}

			// Schemata aus dem User-Verzeichnis laden
			string[] vsFileNames = null;
			// Any error while checking or listing the directory leaves vsFileNames null, so no
			// user schemas are loaded.
			try
			{
				if ( m_sUserSchemasPath != null && m_sUserSchemasPath != "" && Directory.Exists( m_sUserSchemasPath ) )
					vsFileNames = Directory.GetFiles( m_sUserSchemasPath, "*.xml" );
			}
			catch { }
			if ( vsFileNames != null )
				for ( int nIndex = 0; nIndex < vsFileNames.Length; ++nIndex )
				{
					// Each file is loaded on its own, so a file that fails is skipped without
					// stopping the others. Files later in GetFiles order win on equal GUIDs.
					try
					{
						WalletSchema aSchema = WalletSchema.Load( vsFileNames[nIndex] );
						_AddSchema( aSchema );
					}
					catch {}
				}			
		}
		//
		// interner Container
		// -------------------------------------------------------------------------------
		public WalletSchema GetSchema( string sSchemaGUID )
		{
			// An unknown GUID gives null; a null GUID makes the Hashtable throw
			// ArgumentNullException.
			return (WalletSchema)m_vaSchemas[sSchemaGUID];
		}
		public WalletSchema[] GetSchemas()
		{
			// The array follows Hashtable order, not load order.
			WalletSchema[] aSchemas = new WalletSchema[m_vaSchemas.Count];
			m_vaSchemas.Values.CopyTo( aSchemas, 0 );
			return aSchemas;
		}

		//
		// Interne Implementierung
		// -------------------------------------------------------------------------------
		private int _LoadSchemas( Stream aStream )
		{
			// Returns how many schemas were added. On an XML error the error is logged and the
			// count so far is returned, and schemas read before the error stay in the table.
			int nSchemasLoaded = 0;

			try
			{
				XmlTextReader xmlReader = new XmlTextReader( aStream );
				xmlReader.WhitespaceHandling = WhitespaceHandling.None;
				xmlReader.MoveToContent();
				xmlReader.ReadStartElement( "WalletSchemas" );
				while ( xmlReader.IsStartElement( "WalletSchema" ) )
				{
					// No file name is set, so asset schemas are not user schemas. ReadXml replaces
					// the null GUID.
					WalletSchema aSchema = new WalletSchema(null);
					aSchema.ReadXml( xmlReader );
					// Adding only after ReadXml succeeds keeps a half-read schema out of the
					// table.
					_AddSchema( aSchema );
					++nSchemasLoaded;
				}
				xmlReader.ReadEndElement();
				xmlReader.Close();
		}
			catch ( Exception e )
			{
				AppBase.AppBase.Singleton.Logging.Exception( e, "_LoadSchemas", true );
			}
			finally
			{
				// The stream is closed whether reading succeeded or failed.
				aStream.Close();
				aStream = null;
			}
				return nSchemasLoaded;
		}
		private void _AddSchema( WalletSchema aSchema )
		{
				m_vaSchemas[aSchema.SchemaGUID] = aSchema;
			}

		//
		// ICollection
		// -------------------------------------------------------------------------------
		int ICollection.Count	// Count
		{
			get { return m_vaSchemas.Count; }
		}
		void ICollection.CopyTo( Array vArray, int nIndex )
		{
			// Copies the schema objects, not the GUID keys.
			m_vaSchemas.Values.CopyTo( vArray, nIndex );
		}
		object ICollection.SyncRoot
		{
			get { return m_vaSchemas.SyncRoot; }
		}
		bool ICollection.IsSynchronized
		{
			get { return m_vaSchemas.IsSynchronized; }
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{	
			// Enumerates the values, so foreach over the collection yields WalletSchema objects.
			return m_vaSchemas.Values.GetEnumerator();
		}
	}
}
