/*
 * Provides a read-only, seekable stream over a fixed byte array. Clone returns a new stream over
 * the same array with its own position starting at 0. Writing and SetLength throw.
 */
using System;
using System.IO;

namespace Eldelin {
	public class CloneableMemoryStream : Stream, ICloneable {
		public CloneableMemoryStream( byte[] buf ) { _buf = buf; }
		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return true; } }
		public override bool CanWrite { get { return false; } }
		public override void Flush() { }
		public override long Length { get { return _buf.Length; } }
		public override long Position { get { return _position; } set { _position = value; } }
		public override int Read( byte[] buffer, int offset, int count ) {
			// Clamps the read to the bytes left. For example, with Length 10, position 8 and count
			// 5, it copies 2 bytes.
			if (_position + count > Length)
				count = (int) (Length - _position);
			Buffer.BlockCopy( _buf, (int)_position, buffer, offset, count );
			_position += count;
			return count;
		}
		public override long Seek( long offset, SeekOrigin origin ) {
			long npos = 0;
			switch (origin) {
				case SeekOrigin.Begin: npos = offset; break;
				case SeekOrigin.End: npos = Length + offset; break;
				case SeekOrigin.Current: npos = _position + offset; break;
				default: throw new ArgumentException();
			}
			// Seeking exactly to Length is allowed: a read there returns 0.
			if (npos < 0 || npos > Length) throw new ArgumentException();
			return _position = npos;
		}
		public override void SetLength( long value ) { throw new InvalidOperationException(); }
		public override void Write( byte[] buffer, int offset, int count ) { throw new InvalidOperationException(); }
		/// <summary>
		/// The array is shared, not copied: both streams read the same bytes.
		/// </summary>
		public object Clone() { return new CloneableMemoryStream(_buf); }
		private byte[] _buf;
		private long _position;
	}
}
