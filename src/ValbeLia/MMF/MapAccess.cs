/*
 * Access rights as bit values; FileMapAllAccess, 0x1f, sets the three named bits and two more.
 */
namespace ValbeLia.MMF
{
    public enum MapAccess
    {
        FileMapCopy = 0x00000001,
        FileMapWrite = 0x00000002,
        FileMapRead = 0x00000004,
        FileMapAllAccess = 0x0000001f,
    }
}
