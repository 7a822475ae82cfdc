using System;

namespace ValbeLia.MMF
{
    [Flags]
    public enum MapProtection : int
    {
        PageNone = 0x00000000, //Forces a read error
        PageReadOnly = 0x00000002, //Read access; no write or execute access
        PageReadWrite = 0x00000004, //Read/write access; no execute access
        PageWriteCopy = 0x00000008,
        SecImage = 0x1000000,
        SecReserve = 0x4000000,
        SecCommit = 0x8000000,
        SecNoCache = 0x10000000,
    }
}
