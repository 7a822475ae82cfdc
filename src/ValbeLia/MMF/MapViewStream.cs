using System.IO;

namespace ValbeLia.MMF
{
    // A stream over a view of a MemoryMappedFile; empty until MemoryMappedFile.MapView hands one out
    public class MapViewStream : Stream
    {
        /// <summary>
        /// Stream.Null keeps the parameterless instance usable: reads return 0, writes are
        /// discarded and Length is 0.
        /// </summary>
        private Stream m_view = Stream.Null;

        public MapViewStream()
        {
        }

        internal MapViewStream(Stream view)
        {
            m_view = view;
        }

        public override bool CanRead => m_view.CanRead;
        public override bool CanSeek => m_view.CanSeek;
        public override bool CanWrite => m_view.CanWrite;
        public override long Length => m_view.Length;

        public override long Position
        {
            get => m_view.Position;
            set => m_view.Position = value;
        }

        public override void Flush() => m_view.Flush();
        public override int Read(byte[] buffer, int offset, int count) => m_view.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => m_view.Seek(offset, origin);
        public override void SetLength(long value) => m_view.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => m_view.Write(buffer, offset, count);

        /// <summary>
        /// Disposing this wrapper also disposes the wrapped view, so it owns the stream passed to
        /// the internal constructor.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_view.Dispose();
            base.Dispose(disposing);
        }
    }
}
