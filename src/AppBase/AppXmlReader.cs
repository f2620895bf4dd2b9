/*
 * Wraps an XmlTextReader to read Manifest.xml element by element, feeding each element's name and
 * text into a salted digest as it is read. Callers read elements in document order and then call
 * EnforceHash, which finalizes the digest and compares its Base64 form with the text of the next
 * element, Hash. Only values read through ReadElementString, and so through ReadElementBool, enter
 * the digest; tags and attributes such as Lang do not.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;

using Quatetec.Util;

namespace Quatetec.AppBase
{
    internal class AppXmlReader
    {
        internal AppXmlReader(Stream aStream, byte[] vbHashSalt)
        {
            try
            {
                m_aXmlReader = new XmlTextReader(aStream);
                // A null XmlResolver stops the reader from fetching external entities or DTDs.
                m_aXmlReader.XmlResolver = null;
                m_aMD = new Hash();

                // The salt enters the digest first, so a stored hash matches only when it was
                // computed with the same salt bytes ahead of the elements.
                m_aMD.HashCore(vbHashSalt); // Pre-Salt

                // Don't Preserve Sig Bloc Whitspace
                m_aXmlReader.WhitespaceHandling = WhitespaceHandling.None;

                // Positions the reader on the root element so the first
                // ReadStartElement("Manifest") finds it.
                m_aXmlReader.MoveToContent();
            }
            catch
            {
                // The reader is closed before rethrowing, so a failed constructor leaves no open
                // XmlTextReader behind.
                Close();
                throw;
            }
        }

        internal void Close()
        {
            if (m_aXmlReader != null)
            {
                m_aXmlReader.Close();
                m_aXmlReader = null;
            }
        }
        #region Accessors

        internal string GetAttribute(string sAttrName)
        {
            return m_aXmlReader.GetAttribute(sAttrName);
        }

        internal bool IsStartElement(string sElementName)
        {
            return m_aXmlReader.IsStartElement(sElementName);
        }

        internal void ReadStartElement(string sElementName)
        {
            m_aXmlReader.ReadStartElement(sElementName);
        }

        internal void ReadStartElement()
        {
            m_aXmlReader.ReadStartElement();
        }

        internal void ReadEndElement()
        {
            m_aXmlReader.ReadEndElement();
        }

        internal string ReadElementString(string sElementName, bool fMandatory)
        {
            string sText = null;
            if (m_aXmlReader.IsStartElement(sElementName))
            {
                sText = m_aXmlReader.ReadElementString();

                // Name and text are hashed as UTF-16 bytes, name first. For example,
                // <AppVersion>3.1</AppVersion> adds the bytes of "AppVersion" and then of "3.1".
                // Absent optional elements add nothing.
                m_aMD.HashCore(System.Text.Encoding.Unicode.GetBytes(sElementName));
                m_aMD.HashCore(System.Text.Encoding.Unicode.GetBytes(sText));
            }
            else if (fMandatory)
            {
                throw new XmlException("AppXmlReader: Mandatory element missing!");
            }
            return sText;
        }

        internal bool ReadElementBool(string sElementName, bool fMandatory)
        {
            string sValue = ReadElementString(sElementName, fMandatory);
            return (sValue != null) && XmlConvert.ToBoolean(sValue);
        }

        //
        // Hash of the XML file
        //
        internal string ComputeHash()
        {
            // HashFinal ends the digest, so ComputeHash belongs after the last hashed element has
            // been read.
            byte[] vbMD5Hash = m_aMD.HashFinal();
            return Convert.ToBase64String(vbMD5Hash, 0, vbMD5Hash.Length);
        }

        internal string ReadHash()
        {
            // Throws XmlException unless the current element is Hash, so a file without it fails
            // to load.
            return m_aXmlReader.ReadElementString("Hash");


        }

        internal void EnforceHash()
        {
            string sHash = ComputeHash();
            string sXmlHash = ReadHash();
            if (sHash != sXmlHash)
                throw new XmlException("AppXmlReader: Hash mismatch!");
        }
        #endregion Accessors

        #region Private Data
        private Hash m_aMD;
        private XmlTextReader m_aXmlReader;
        #endregion
    }
}
