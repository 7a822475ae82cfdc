namespace ValbeLia
{
    // A command read from the memory map, handed to a worker thread with the key that its result is kept under
    public struct CallParam
    {
        public string cmd;
        public uint returnCodeKey;
    }
}
