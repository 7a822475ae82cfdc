/*
 * Selects whether XMLArchive and XMLStartElement append or read.
 */
#region eXMLArchiveMode
public enum eXMLArchiveMode
{
    xamWRITE = 0,
    xamREAD = 1
}
#endregion eXMLArchiveMode
