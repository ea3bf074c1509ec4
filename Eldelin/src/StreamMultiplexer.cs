/*
 * Joins a read stream and a write stream into one non-seekable stream: Read goes to the first and
 * Write goes to the second. Flush flushes the write side and then the read side. Length, Position,
 * Seek and SetLength throw NotSupportedException.
 */
using System;
using System.IO;

namespace Eldelin
{
    /*
     * Multiplex reads and writes to separate streams
     */
    public class StreamMultiplexer : Stream
    {
        Stream _read, _write;

        public StreamMultiplexer( Stream read, Stream write )
        {
            _read = read;
            _write = write;
        }

        /// <summary>
        /// CanRead and CanWrite always report true, whatever the wrapped streams support.
        /// </summary>
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }

        public override void Flush()
        {
            _write.Flush();
            _read.Flush();
        }

        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek( long offset, SeekOrigin origin ) { throw new NotSupportedException(); }
        public override int Read( byte[] buffer, int offset, int count ) { return _read.Read(buffer, offset, count); }
        public override void SetLength( long value ) { throw new NotSupportedException(); }
        public override void Write( byte[] buffer, int offset, int count ) { _write.Write(buffer, offset, count); }
    }
}
