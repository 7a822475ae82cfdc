using System;
namespace ReqRespDNClient
{
	#region Utils

	public class Utils
	{
		#region Static Methods

		public static string GetTabs(int num)
		{
			string sTabs = "";

			for (int i=0;i<num;i++)
				sTabs += "\t";

			return sTabs;
		}

		public static void IndentString(ref string str, int level)
		{
			if (level == 0) return;

			//Get tabs
			string tabs = Utils.GetTabs(level);

			//Fixup string to be all \n
			str = str.Replace("\r\n", "\n");

			//Append tabs to all \n's
			str = str.Replace("\n", string.Format("\n{0}", tabs));
			
			//Now make it all \r\n
			str = str.Replace("\n", "\r\n");  // Now put the \r\n back for all newlines

		}

		public static string GetExceptionInfo(Exception ex, string extra = null)
		{
			string sResult = "";

			// At most five layers are written: the outer exception and four inner ones.
			for (int i=0;i<5;i++)
			{
				string sEx = "";  //Holds this layer of exception with tab spacing

				if (ex == null) break;

				if (i==0)
					sEx += "EXCEPTION:\r\n";
				else
					sEx += string.Format("INNER EXCEPTION[{0}]:\r\n", i);

				if (extra != null)
				{
					sEx += extra;
					sEx += "\r\n";
				}
				
				sEx += string.Format("MSG: {0}\r\n", ex.Message);
				sEx += string.Format("SRC: {0}\r\n", ex.Source);
				sEx += string.Format("STACK: {0}\r\n", ex.StackTrace);  // the next layer starts on a line of its own
				// Each layer is indented by its depth. Its header follows the tabs left by the
				// previous layer's trailing newline, so the header sits one tab left of its own
				// body.
				Utils.IndentString(ref sEx, i);

				//Add new layer to results
				sResult += sEx;

				//Go to the next layer
				ex = ex.InnerException;
			}

			return sResult;
		}
		#endregion Static Methods
	}

	#endregion Utils
}
