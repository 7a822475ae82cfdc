using System.Collections.Generic;
using ReqRespDNClient;
using Xunit;

namespace PAHelper.Tests
{
	[Collection("Helper")]
	public class XMLArchiveTests
	{
		/// <summary>
		/// Round-trips through the XML text, so reads see only what GetXML produced.
		/// </summary>
		private static XMLArchive Reader(XMLArchive written)
		{
			XMLArchive arch = new XMLArchive(eXMLArchiveMode.xamREAD);
			arch.SetXML(written.GetXML());
			return arch;
		}

		[Fact]
		public void EachWrittenTypeReadsBackInOrder()
		{
			XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
			// Above int.MaxValue, so this is kept only as a uint.
			w.WriteToArchive("D", 4000000000u);
			w.WriteToArchive("I", 42);
			// the service writes a negative int in its unsigned form
			w.WriteToArchive("NI", "4294967254", "int");
			// Beyond 32 bits, so this needs the long form.
			w.WriteToArchive("L", 9000000000L);
			w.WriteToArchive("NI2", -42);
			w.WriteToArchive("NL", -9000000000L);
			w.WriteToArchive("F", 2.5);
			w.WriteToArchive("S", "text");
			w.WriteToArchive("W", "7", "WORD");
			w.WriteToArchive("B", "1", "bool");
			w.WriteToArchive("M", "2", "eMonitorStatus");
			w.WriteToArchive("A", new string[] { "x", "y" });
			w.WriteToArchive("U", new uint[] { 5, 6 });

			XMLArchive r = Reader(w);
			uint d = 0; int i = 0, ni = 0, ni2 = 0; long l = 0, nl = 0; double f = 0; string s = ""; ushort word = 0; bool b = false;
			eMonitorStatus m = eMonitorStatus.msUNKNOWN;
			List<string> a = new List<string>();
			// Reads follow the order the values were written.
			Assert.True(r.ReadFromArchive("D", ref d, 0));
			Assert.True(r.ReadFromArchive("I", ref i, 0));
			// 4294967254 is 2^32 − 42, so reading it into an int gives -42.
			Assert.True(r.ReadFromArchive("NI", ref ni, 0));
			Assert.True(r.ReadFromArchive("L", ref l, 0));
			Assert.True(r.ReadFromArchive("NI2", ref ni2, 0));
			Assert.True(r.ReadFromArchive("NL", ref nl, 0));
			Assert.True(r.ReadFromArchive("F", ref f, 0));
			Assert.True(r.ReadFromArchive("S", ref s, ""));
			Assert.True(r.ReadFromArchive("W", ref word, 0));
			Assert.True(r.ReadFromArchive("B", ref b, false));
			Assert.True(r.ReadFromArchive("M", ref m, eMonitorStatus.msUNKNOWN));
			Assert.True(r.ReadFromArchive("A", ref a));
			uint count = 0, u0 = 0, u1 = 0;
			// A uint array becomes an Obj-U element holding U_count and then one U per item. It
			// can only be read after entering that element, and disposing leaves it again.
			using (new XMLStartElement(r, "Obj-U"))
			{
				r.ReadFromArchive("U_count", ref count, 0);
				r.ReadFromArchive("U", ref u0, 0);
				r.ReadFromArchive("U", ref u1, 0);
			}

			Assert.Equal(4000000000u, d);
			Assert.Equal(42, i);
			Assert.Equal(-42, ni);
			Assert.Equal(9000000000L, l);
			Assert.Equal(-42, ni2);
			Assert.Equal(-9000000000L, nl);
			Assert.Equal(2.5, f);
			Assert.Equal("text", s);
			Assert.Equal(7, word);
			Assert.True(b);
			Assert.Equal(eMonitorStatus.msALERT, m);
			Assert.Equal(new[] { "x", "y" }, a);
			Assert.Equal(new uint[] { 2, 5, 6 }, new[] { count, u0, u1 });
		}

		[Fact]
		public void IncompatibleTypeAndMissingElementGiveTheDefault()
		{
			XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
			w.WriteToArchive("N", 5u);
			w.WriteToArchive("I", 6);

			XMLArchive r = Reader(w);
			string s = "";
			double f = 0;
			uint widened = 0, missing = 0;
			// A uint element is refused as a string or a double. The read returns false and leaves
			// the given default.
			Assert.False(r.ReadFromArchive("N", ref s, "dflt"));
			Assert.Equal("dflt", s);
			Assert.False(r.ReadFromArchive("N", ref f, 1.5));
			Assert.Equal(1.5, f);
			// whole-number types stand in for each other
			Assert.True(r.ReadFromArchive("I", ref widened, 0));
			Assert.Equal(6u, widened);
			Assert.False(r.ReadFromArchive("GONE", ref missing, 9));
			Assert.Equal(9u, missing);
		}

		[Fact]
		public void MapListAndNameValueArrayReadThroughNestedElements()
		{
			XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
			w.WriteToArchive("MAP", new Dictionary<string, string> { { "k1", "v1" }, { "k2", "v2" } });
			using (new XMLStartElement(w, "ROWS"))
			{
				w.WriteToArchive("count", 2u);
				w.WriteToArchive("Item", new Dictionary<string, string> { { "id", "1" } });
				w.WriteToArchive("Item", new Dictionary<string, string> { { "id", "2" }, { "name", "b" } });
			}
			w.WriteToArchive("LIST", new string[] { "p", "q" });
			w.WriteToArchive("AFTER", "end");

			XMLArchive r = Reader(w);
			Dictionary<string, string> map = new Dictionary<string, string>();
			List<Dictionary<string, string>> rows = null;
			List<string> list = new List<string>();
			string after = "";
			r.ReadFromArchive("MAP", ref map);
			// The archive is passed to itself by ref. ROWS is read as one dictionary per Item
			// element.
			r.GetNameValueArray(ref r, "ROWS", ref rows);
			r.ReadFromArchive("LIST", ref list);
			// Reading AFTER last shows that each nested read leaves the reader just past its own
			// element.
			r.ReadFromArchive("AFTER", ref after, "");

			Assert.Equal("v2", map["k2"]);
			Assert.Equal(2, map.Count);
			Assert.Equal(2, rows.Count);
			Assert.Equal("1", rows[0]["id"]);
			Assert.Equal("b", rows[1]["name"]);
			Assert.Equal(new[] { "p", "q" }, list);
			Assert.Equal("end", after);
		}

		[Fact]
		public void SpecialCharactersAreEscapedAndCDataIsReadAsIs()
		{
			const string special = "a&b<c>d'e\"f";
			XMLArchive w = new XMLArchive(eXMLArchiveMode.xamWRITE);
			w.WriteToArchive("S", special);
			// Apostrophe and quote are escaped as well as &, < and >.
			Assert.Contains("a&amp;b&lt;c&gt;d&#39;e&quot;f", w.GetXML());

			string s = "", cdata = "";
			Assert.True(Reader(w).ReadFromArchive("S", ref s, ""));
			Assert.Equal(special, s);

			XMLArchive r = new XMLArchive(eXMLArchiveMode.xamREAD);
			// CDATA content is taken as it stands, with no unescaping.
			r.SetXML("<C t=\"string\"><![CDATA[x<y>z]]></C>");
			Assert.True(r.ReadFromArchive("C", ref cdata, ""));
			Assert.Equal("x<y>z", cdata);
		}
	}
}
