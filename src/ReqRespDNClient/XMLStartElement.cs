/*
 * Scopes one named element of an XMLArchive inside a using block. Writing, it emits the start tag
 * and, on Dispose, the end tag; reading, it jumps to the start tag, then on Dispose to the closing
 * tag, skipping unread contents.
 */
using System;
using System.Collections.Generic;

namespace ReqRespDNClient
{
	#region XMLStartElement

	public class XMLStartElement : IDisposable
	{
		private eXMLArchiveMode m_mode;
		private string m_elemName;
		private XMLArchive m_pArch;
		private KeyValuePair<int, UInt32> m_elemInfo;

		public XMLStartElement(XMLArchive arch, string elemName)
		{
			m_pArch = arch;
			m_elemName = elemName;
			m_mode = arch.GetMode();
			if (m_mode == eXMLArchiveMode.xamWRITE)
			{
				arch.StartElement(elemName);
			}
			else
			{
				m_elemInfo = arch.SetParseLocationByElement(elemName);
			}
		}

		~XMLStartElement()
		{
		}

		public void Dispose()
		{
			if (m_mode == eXMLArchiveMode.xamWRITE)
			{
				m_pArch.EndElement(m_elemName);
			}
			else
			{
				m_pArch.SetParseLocation(m_elemInfo.Key);
			}
		}

		/// <summary>
		/// Gives the ver attribute read at construction, or 0 when writing or when the element was
		/// not found.
		/// </summary>
		public UInt32 GetVersion()
		{
			return m_elemInfo.Value;
		}
	}

	#endregion XMLStartElement
}
