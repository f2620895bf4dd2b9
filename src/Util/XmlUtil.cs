/*
 * Steps to the next sibling element with the same local name, skipping non-element nodes such as
 * text or comments; a differently named element or the end of the siblings gives null.
 */
using System;
using System.Xml;

namespace Quatetec.Util
{
	public static class XmlUtil
	{
		public static XmlElement NextSibling(XmlElement xmlElement)
		{
			if(xmlElement == null)
				throw new ArgumentNullException();

			var xmlNode = xmlElement.NextSibling;
			while (xmlNode != null)
			{
				if (xmlNode.NodeType == XmlNodeType.Element)
				{
					if (xmlNode.LocalName == xmlElement.LocalName)
					{
						xmlElement = xmlNode as XmlElement;
					}
					else
					{
						xmlElement = null;
					}

					break;
				}
				xmlNode = xmlNode.NextSibling;
			}

			if (xmlNode == null)
				xmlElement = null;

			return xmlElement;
		}
	}
}
