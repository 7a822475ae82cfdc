using System.IO.MemoryMappedFiles;

namespace ValbeLia.MMF
{
    // A named file mapping created by the parent process
    public class MemoryMappedFile
    {
        private System.IO.MemoryMappedFiles.MemoryMappedFile m_mmf = null;

        public MemoryMappedFile()
        {
        }

        public void Open(string name)
        {
            m_mmf = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(name);
        }

        public MapViewStream MapView(MapAccess access, long offset, uint size)
        {
            MemoryMappedFileAccess viewAccess = MemoryMappedFileAccess.ReadWrite;
            if (access == MapAccess.FileMapRead)
                viewAccess = MemoryMappedFileAccess.Read;
            else if (access == MapAccess.FileMapCopy)
                viewAccess = MemoryMappedFileAccess.CopyOnWrite;

            return new MapViewStream(m_mmf.CreateViewStream(offset, size, viewAccess));
        }
    }
}
