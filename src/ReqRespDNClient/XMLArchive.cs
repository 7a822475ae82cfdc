/*
 * Serializes values into a flat XML text buffer and reads them back by string search rather than
 * with an XML parser. In write mode, StartElement/EndElement and the WriteToArchive overloads
 * append lines of the form <name t="type">value</name> to m_xml, and GetXML wraps the result in a
 * header and checksum element. In read mode, SetXML loads the text, and each ReadFromArchive looks
 * for the next matching tag at or after m_parseLocation, which GetValue moves past each value it
 * reads. Values must therefore be read in the order they were written. XMLStartElement scopes
 * nested objects by moving the parse location to an element's start tag and, when disposed, to its
 * end tag.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace ReqRespDNClient
{
	#region XMLArchive
	//----------------------------------------------------------------------
	// XMLArchive
	//
	// Create and read RS archives written in XML.
	//
	//----------------------------------------------------------------------
	public class XMLArchive
	{
		#region Defines
		// Increment this number for each future version of the archive that's released
		private  const string CDATA_START = "<![CDATA[";
		private  const string CDATA_END = "]]>";
		/// <summary>
		/// These two lengths must match CDATA_START and CDATA_END, because GetValue uses them both
		/// to compare and to trim.
		/// </summary>
		private  const int CDATA_START_LEN = 9;
		private  const int CDATA_END_LEN = 3;
		/// <summary>
		/// Written into every start tag as ver="4" and parsed back by SetParseLocationByElement.
		/// </summary>
		private const uint gXMLArchiveVersion = 4;
		#endregion Defines

		// Data
		private eXMLArchiveMode m_archMode;
		/// <summary>
		/// Index in m_xml where the next tag search begins; SetXML sets it to 0 and the read calls
		/// move it forward.
		/// </summary>
		private uint m_parseLocation;
		private System.Text.StringBuilder m_xml = new System.Text.StringBuilder();

		#region Constructors
		public XMLArchive(eXMLArchiveMode archMode)
		{
			m_archMode = archMode;
			m_parseLocation = 0;

			// Capacity is reserved only for writing, since SetXML replaces the buffer when
			// reading.
			if (archMode == eXMLArchiveMode.xamWRITE)
			{
				// 16k should cover most all XML we send plus a little
				m_xml.EnsureCapacity(16384);
			}
		}
		#endregion Constructors

		#region Public Methods

		public eXMLArchiveMode GetMode()
		{
			return m_archMode;
		}

		/// <summary>
		/// The wrapper is built on each call and never stored in m_xml; text passed back through
		/// SetXML still reads correctly because lookups search by substring and step over the
		/// header.
		/// </summary>
		public string GetXML()
		{
			// No CRC check in this version
			return "<?xml version=\"1.0\"?><checksum value=\"NOCRC\">\r\n" + m_xml.ToString() + "</checksum>";
		}

		/// <summary>
		/// The parse location is reset even when null or empty input is rejected, and in that case
		/// the previous buffer is kept.
		/// </summary>
		public bool SetXML(string xml)
		{
			m_parseLocation = 0;

			if (xml == null)
				return false;

			if (xml.Length == 0)
				return false;

			m_xml = new StringBuilder();
			m_xml.Append(xml);
			return true;
		}

		public void StartElement(string elementName)
		{
			// Example: StartElement("Obj-ids") appends <Obj-ids ver="4"> followed by CRLF.
			m_xml.AppendFormat("<{0} ver=\"{1}\">\r\n", elementName, gXMLArchiveVersion);
		}

		public void EndElement(string elementName)
		{
			m_xml.AppendFormat("</{0}>\r\n", elementName);
		}

		/// <summary>
		/// Searches from the current parse location and, on a hit, moves the parse location to the
		/// start tag. It returns the index of the closing tag, or -1, together with the version. If
		/// the element is absent it returns (-1, 0) and leaves the location where it was.
		/// </summary>
		public KeyValuePair<int, UInt32> SetParseLocationByElement(string elementName)
		{
			int newLocation = -1;
			UInt32 uiVersion = 0;
			string tag = string.Format("<{0} ver=", elementName);

			int location = Find(tag, -1);
			if (-1 != location)
			{
				m_parseLocation = (uint)location;
				string tagEnd = string.Format("</{0}>", elementName);
				// This search starts at the start tag, because m_parseLocation was set to that tag
				// just above.
				newLocation = Find(tagEnd, -1);

				// Read version off of tag.  Better be a short value
				string verinfo = m_xml.ToString().Substring(location + tag.Length + 1).Split(new[] { '"', ' ' })[0];
				uiVersion = UInt32.Parse(verinfo);

				return new KeyValuePair<int, UInt32>(newLocation, uiVersion);
			}

			return new KeyValuePair<int, UInt32>(newLocation, uiVersion);
		}

		/// <summary>
		/// A -1 from a failed lookup is ignored, so the location stays where it was.
		/// </summary>
		public void SetParseLocation(int newLocation)
		{
			if (-1 != newLocation)
			{
				m_parseLocation = (uint)newLocation;
			}
		}

		public void SwitchMode(eXMLArchiveMode mode)
		{
			m_archMode = mode;
		}

		/// <summary>
		/// Example for name "ids" and {5,7}: &lt;Obj-ids ver="4"&gt;, &lt;ids_count
		/// t="DWORD"&gt;2&lt;/ids_count&gt;, &lt;ids t="DWORD"&gt;5&lt;/ids&gt;, &lt;ids
		/// t="DWORD"&gt;7&lt;/ids&gt;, &lt;/Obj-ids&gt;.
		/// </summary>
		public void WriteToArchive(string name, UInt32[] val)
		{
			using (new XMLStartElement(this, $"Obj-{name}"))
			{
				WriteToArchive($"{name}_count", (UInt32)val.GetLength(0));
				foreach (UInt32 item in val)
				{
					WriteToArchive(name, item);
				}
			}
		}

		public void WriteToArchive(string name, string[] val)
		{
			using (new XMLStartElement(this, $"Obj-{name}"))
			{
				WriteToArchive($"{name}_count", (UInt32)val.GetLength(0));
				foreach (string item in val)
				{
					WriteToArchive(name, item);
				}
			}
		}

		public void WriteToArchive(string name, UInt32 val)
		{
			string buf = "";
			BuildValueFromPieces(ref buf, name, "DWORD", val.ToString());
			AppendElement(buf);
		}

		public void WriteToArchive(string name, double val)
		{
			string buf = "";
			// ToString follows the current culture, so a decimal comma is turned into a period
			// (1,5 becomes 1.5) to match the InvariantCulture parse on the read side.
			BuildValueFromPieces(ref buf, name, "double", val.ToString().Replace(',', '.'));
			AppendElement(buf);
		}

		public void WriteToArchive(string name, string val)
		{
			string buf = "";
			BuildValueFromPieces(ref buf, name, "string", XMLEscape(val));
			AppendElement(buf);
		}

		public void WriteToArchive(string name, int val)
		{
			string buf = "";
			BuildValueFromPieces(ref buf, name, "int", val.ToString());
			AppendElement(buf);
		}

		public void WriteToArchive(string name, Int64 val)
		{
			string buf = "";
			BuildValueFromPieces(ref buf, name, "__int64", val.ToString());
			AppendElement(buf);
		}

		/// <summary>
		/// The value is written exactly as given, with no escaping, under a type name the caller
		/// chooses.
		/// </summary>
		public void WriteToArchive(string name, string val, string forcedType)
		{
			string buf = "";
			BuildValueFromPieces(ref buf, name, forcedType, val);
			AppendElement(buf);
		}

		public void WriteToArchive(string name, Dictionary<string, string> val)
		{
			using (new XMLStartElement(this, $"Obj-{name}"))
			{
				// Count is written with t="int", but the reader asks for DWORD; GetValue accepts
				// that because DWORD is one of its integer names.
				WriteToArchive($"{name}_count", val.Count);

				foreach (string key in val.Keys)
				{
					WriteToArchive("first", key);
					WriteToArchive("second", val[key]);
				}
			}
		}

		public bool ReadFromArchive(string name, ref UInt16 val, UInt16 defaultVal)
		{
			bool bFound = false;
			string strVal = GetValue(name, "WORD", ref bFound);
			if (!bFound)
			{
				val = defaultVal;
			}
			else
			{
				// Parse Value
				val = UInt16.Parse("0" + strVal);
			}
			return bFound;
		}

		public bool ReadFromArchive(string name, ref UInt32 val, UInt32 defaultVal)
		{
			bool bFound = false;
			string strVal = GetValue(name, "DWORD", ref bFound);
			if (!bFound)
			{
				val = defaultVal;
				// Unlike the other scalar readers, this overload logs a missing element.
				Request.RecordErrMsg("ReadFromArchive(UInt32)", $"XML element {name} not found so returning default value {defaultVal}");
			}
			else
			{
				if (strVal.Length == 0)
				{
					Request.RecordErrMsg("ReadFromArchive(UInt32)", $"Got back empty value for XML element {name}");
				}
				// Parse Value
				val = UInt32.Parse("0" + strVal);
			}
			return bFound;
		}

		public bool ReadFromArchive(string name, ref int val, int defaultVal)
		{
			bool bFound = false;
			// Tries the "long" type name first and falls back to "int" if that lookup fails.
			string strVal = GetValue(name, "long", ref bFound);
			if (!bFound)
			{
				strVal = GetValue(name, "int", ref bFound);
			}
			if (!bFound)
			{
				val = defaultVal;
			}
			else
			{
				// Parse Value
				UInt32 newValue = strVal.StartsWith('-') ? unchecked((UInt32)Int32.Parse(strVal)) : UInt32.Parse("0" + strVal);  // signed, or the unsigned form
				val = BitConverter.ToInt32(BitConverter.GetBytes(newValue), 0);
			}
			return bFound;
		}

		public bool ReadFromArchive(string name, ref bool val, bool defaultVal)
		{
			bool bFound = false;
			string strVal = GetValue(name, "bool", ref bFound);
			if (!bFound)
			{
				val = defaultVal;
			}
			else
			{
				// Parse Value
				int iVal = int.Parse("0" + strVal);

				if (iVal == 0)
					val = false;
				else
					val = true;
			}
			return bFound;
		}

		public bool ReadFromArchive(string name, ref double val, double defaultVal)
		{
			bool bFound = false;
			string strVal = GetValue(name, "double", ref bFound);
			if (!bFound)
			{
				val = defaultVal;
			}
			else
			{
				// Parse Value
				// NOTE: Don't accidentally truncate type here
				val = Convert.ToDouble(strVal, System.Globalization.CultureInfo.InvariantCulture);
			}
			return bFound;
		}

		public bool ReadFromArchive(string name, ref Int64 val, Int64 defaultVal)
		{
			bool bFound = false;
			string strVal = GetValue(name, "__int64", ref bFound);
			if (!bFound)
			{
				val = defaultVal;
			}
			else
			{
				// Parse Value
				val = Convert.ToInt64(strVal.StartsWith('-') ? strVal : "0" + strVal);
			}

			return bFound;
		}

		public bool ReadFromArchive(string name, ref string val, string defaultVal)
		{
			bool bFound = false;
			string strVal = GetValue(name, "string", ref bFound);
			if (!bFound)
			{
				val = defaultVal;
			}
			else
			{
				// Parse Value
				val = XMLUnescape(strVal);
			}

			return bFound;
		}

		public bool ReadFromArchive(string name, ref eMonitorStatus val, eMonitorStatus defaultVal)
		{
			bool bFound = false;
			string strVal = GetValue(name, "eMonitorStatus", ref bFound);
			if (!bFound)
			{
				val = defaultVal;
			}
			else
			{
				// Parse Value
				val = (eMonitorStatus)Convert.ToInt32("0" + strVal);
			}

			return bFound;
		}

		/// <summary>
		/// val must already exist. Pairs are read in the order written and added or overwritten by
		/// key, so for a repeated key the later value wins.
		/// </summary>
		public bool ReadFromArchive(string name, ref Dictionary<string, string> val)
		{
			using (new XMLStartElement(this, $"Obj-{name}"))
			{
				UInt32 mapCount = 0;
				string key = "";
				string value = "";
				ReadFromArchive($"{name}_count", ref mapCount, 0);
				for (UInt32 i = 0; i < mapCount; i++)
				{
					ReadFromArchive("first", ref key, "");
					ReadFromArchive("second", ref value, "");
					val[key] = value;
				}
			}

			return true;
		}

		/// <summary>
		/// Items are appended to the caller's list, not written over its existing contents.
		/// </summary>
		public bool ReadFromArchive(string name, ref List<string> val)
		{
			using (new XMLStartElement(this, $"Obj-{name}"))
			{
				UInt32 mapCount = 0;
				string item = "";
				ReadFromArchive($"{name}_count", ref mapCount, 0);
				for (UInt32 i = 0; i < mapCount; i++)
				{
					ReadFromArchive(name, ref item, "");
					val.Add(item);
				}
			}

			return true;
		}


		/// <summary>
		/// Reads from arch rather than from this instance and replaces v with a new list. Under
		/// listName it expects a count element, then one Obj-Item dictionary per entry, each
		/// holding Item_count and its first/second pairs.
		/// </summary>
		public void GetNameValueArray(ref XMLArchive arch, string listName, ref List<Dictionary<string, string>> v)
		{
			using (new XMLStartElement(arch, listName))
			{
				v = new List<Dictionary<string, string>>();

				UInt32 cnt = 0;
				arch.ReadFromArchive("count", ref cnt, 0);
				for (UInt32 i = 0; i < cnt; i++)
				{
					Dictionary<string, string> nameValuePair = new Dictionary<string, string>();
					arch.ReadFromArchive("Item", ref nameValuePair);
					v.Add(nameValuePair);
				}
			}
		}
		#endregion Public Methods

		#region Private Methods

		private void AppendElement(string elementXML)
		{
			m_xml.Append(elementXML);
		}

		/// <summary>
		/// A startOverride of -1 means the search starts at m_parseLocation. A miss is logged and
		/// returned as -1.
		/// </summary>
		private int Find(string searchString, int startOverride)
		{
			int startIndex = (int)m_parseLocation;
			if (-1 != startOverride)
			{
				startIndex = startOverride;
			}

			int foundIndex = m_xml.ToString().IndexOf(searchString, startIndex);
			if (-1 == foundIndex)
			{
				Request.RecordErrMsg("XMLArchive.Find", $"Element {searchString} not found from index {startIndex} within '{m_xml.ToString()}'");
			}
			return foundIndex;
		}

		private void BuildBufferFromPieces(ref string output, string start, string middle, string end)
		{
			output = start + middle + end;
		}

		/// <summary>
		/// Example: ("id", "DWORD", "5") produces &lt;id t="DWORD"&gt;5&lt;/id&gt; followed by
		/// CRLF.
		/// </summary>
		private void BuildValueFromPieces(ref string output, string name, string typeName, string value)
		{
			output = $"<{name} t=\"{typeName}\">{value}</{name}>\r\n";
		}

		private string XMLEscape(string s)
		{
			string escaped = "";
			if (s != null) escaped = s;
			// & is replaced first so that the ampersands added by the later entity replacements
			// are not escaped a second time.
			escaped = escaped.Replace("&", "&amp;");
			escaped = escaped.Replace("<", "&lt;");
			escaped = escaped.Replace(">", "&gt;");
			escaped = escaped.Replace("\'", "&#39;");
			escaped = escaped.Replace("\"", "&quot;");
			return escaped;
		}

		private string XMLUnescape(string val)
		{
			string unescapedValue = "";
			if (val != null) unescapedValue = val;

			// Make sure we decode this correctly
			unescapedValue = unescapedValue.Replace("&lt;", "<");
			unescapedValue = unescapedValue.Replace("&gt;", ">");
			// Both &apos; and &#39; are accepted, although XMLEscape writes only &#39;.
			unescapedValue = unescapedValue.Replace("&apos;", "\'");
			unescapedValue = unescapedValue.Replace("&#39;", "\'");
			unescapedValue = unescapedValue.Replace("&quot;", "\"");
			// &amp; is decoded last so that stored "&amp;lt;" becomes the literal "&lt;" and not
			// "<".
			unescapedValue = unescapedValue.Replace("&amp;", "&");

			return unescapedValue;
		}

		/// <summary>
		/// Finds &lt;name t=" starting at the parse location and checks the stored type against
		/// valType. It then finds the closing tag, moves the parse location past it and returns the
		/// raw text between the tags. Any CDATA wrapper is stripped, while entity unescaping is
		/// left to the callers.
		/// </summary>
		private string GetValue(string name, string valType, ref bool bFound)
		{
			bFound = false;
			string str = "";
			BuildBufferFromPieces(ref str, "<", name, " t=\"");

			int location = Find(str, -1);
			if (-1 == location)
			{
				Request.RecordErrMsg("XMLArchive.GetValue", $"Couldn't find start of element {name} using '{str}'");
				return "";
			}

			string arcBuf = m_xml.ToString();
			// Only valType.Length characters after t=" are compared.
			if (String.Compare(arcBuf, location + str.Length, valType, 0, valType.Length) != 0)
			{
				bool bAcceptableTypeMismatch = false;

				// See if what we found is an acceptable equal type (ex. int != long)
				if (valType== "int" || valType== "DWORD" || valType== "size_t" || valType== "long" || valType== "__int64" || valType== "WORD" || valType== "uint")
					bAcceptableTypeMismatch = true;

				if (!bAcceptableTypeMismatch)
				{
					string foundType = arcBuf.Substring((location + str.Length), valType.Length);
					Request.RecordErrMsg("XMLArchive.GetValue", $"Can't convert XMLArchive type {valType} to {foundType} for element {name}");
					return "";
				}
			}

			bFound = true;
			string endBuf = "";
			BuildBufferFromPieces(ref endBuf, "</", name, ">");

			int endLocation = Find(endBuf, location);

			if ((-1 == endLocation) || (endLocation <= location))
			{
				bFound = false;
				Request.RecordErrMsg("XMLArchive.GetValue", $"Couldn't find end of element {name} using '{endBuf}'");
				return "";
			}

			// The next lookup starts one character into this closing tag, so the same element is
			// not matched again.
			m_parseLocation = (uint)endLocation + 1; // Return just after end

			// Fix up the start and end locations to ignore the CDATA (if any)
			int actualStart = location + str.Length;
			// Walks to the '>' that ends the start tag; location advances in step only so the walk
			// is bounded by endLocation.
			for ( /**/; arcBuf[actualStart] != '>' && location < endLocation; location++, actualStart++)
			{
			}
			actualStart++;

			// Example: for <s t="string"><![CDATA[ab]]></s>, the start skips past CDATA_START and
			// the end moves back over ]]>, which yields "ab".
			if (string.Compare(arcBuf, actualStart, CDATA_START, 0, CDATA_START_LEN) == 0)
			{
				actualStart += CDATA_START_LEN;
				endLocation -= CDATA_END_LEN;
			}

			return arcBuf.Substring(actualStart, (endLocation - actualStart));
		}

		#endregion Private Methods

	}
	#endregion XMLArchive
}
