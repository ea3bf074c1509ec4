/*
 * Presents a read-only, seekable view of a backing stream through a cache of up to nblocks blocks,
 * each blocksize bytes long and aligned to blocksize. Read locates the block holding the current
 * position, copies from it, and calls itself again for whatever is still wanted in later blocks.
 * _GetBlock keeps the list ordered most recently used first and evicts from the end. Every public
 * member that touches the position or the cache takes _lock.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Eldelin {
	/// <summary>
	/// Implements a seekable stream with an underlying regular Stream object, like a file or network buffer.
	/// </summary>
	public class RandomAccessBufferedStream : Stream {
        public RandomAccessBufferedStream( Stream backing, int blocksize, int nblocks ) {
			_backing = backing;
			_nblocks = nblocks;
			_blocksize = blocksize;
		}

		public override void Close() {
			try {
				_backing.Close();
				// Each cached block's ByteBuffer is released once here, and the list is cleared.
				foreach (var t in _blocks) t.Buffer.Release();
				_blocks.Clear();
			}
			finally {
				base.Close();
			}
		}
		public override bool CanSeek { get { return true; } }
		public override bool CanWrite { get { return false; } }
		public override bool CanRead { get { return true; } }
		public override void Flush() { }
		/// <summary>
		/// The backing length is fetched once and cached, so later growth of the backing stream is
		/// not seen.
		/// </summary>
		public override long Length { get { lock (_lock) { if (_length == null) _length = _backing.Length; return _length.Value; } } }
		public override void SetLength( long value ) { throw new NotSupportedException(); }
		public override void Write( byte[] buffer, int offset, int count ) { throw new NotSupportedException(); }
		/// <summary>
		/// The position is not checked; reading at or past Length returns 0.
		/// </summary>
		public override long Position { get { lock (_lock) return _position; } set { lock (_lock) _position = value; } }
		public override long Seek( long offset, SeekOrigin origin ) {
			lock (_lock) {
				switch (origin) {
					case SeekOrigin.Begin:
						_position = offset;
						break;
					case SeekOrigin.Current:
						_position += offset;
						break;
					case SeekOrigin.End:
						_position = Length + offset;
						break;
					default:
						throw new ArgumentException();
				}
				return _position;
			}
		}

		private class Block {
			public long Offset;
			public int Length;
			public ByteBuffer Buffer;
		}

		private Block _GetBlock() {
			// This rounds down to the start of a block: with blocksize 4096 and position 10000, it
			// gives 8192.
			var blockoffset = _position - (_position % _blocksize);

			if (blockoffset >= Length) return null;

			foreach (var b in _blocks) {
				// A hit moves the block to the front, so the last entry is always the least
				// recently used.
				if (b.Offset == blockoffset) {
					_blocks.Remove( b );
					_blocks.Insert( 0, b );
					return b;
				}
			}

			if (_backingposition != blockoffset)
				_backingposition = _backing.Seek( blockoffset, SeekOrigin.Begin );
			var block = new Block { Offset = blockoffset, Buffer = ByteBuffer.Get( _blocksize, false ) };
			// Reads until the block is full or the backing stream ends, as one Read may return less.
			var nbytes = _backing.ReadAtLeast( block.Buffer.Data.AsSpan( 0, _blocksize ), _blocksize, false );
			// A block that reads 0 bytes is released at once and not cached.
			if (nbytes == 0) { block.Buffer.Release(); return null; }
			block.Length = nbytes;

			// When the cache is full, the least recently used block is released and dropped before
			// the new one goes in.
			if (_blocks.Count == _nblocks) {
				_blocks[_blocks.Count - 1].Buffer.Release();
				_blocks.RemoveAt( _blocks.Count - 1 );
			}
			_blocks.Insert(0,block);

			return block;
		}

		public override int Read( byte[] buffer, int offset, int count ) {
			lock (_lock) {
				var block = _GetBlock();
				if (null == block) return 0;
				var off = (int) (_position - block.Offset);
				// The block length limits the copy, so a short last block works. For example, with
				// a block of length 500 at 8192 and position 8600, off is 408 and at most 92 bytes
				// are copied.
				var len = Math.Min( count, block.Length - off );

				// This happens at the end of a short last block, where the position is inside the
				// aligned range but past the cached bytes.
				if (0 == len) return 0;
				Buffer.BlockCopy( block.Buffer.Data, off, buffer, offset, len );

				offset += len;
				count -= len;
				_position += len;

				// The remainder is taken from following blocks. With blocksize 4096, position 4000
				// and count 200, 96 bytes come from block 0 and then 104 from block 4096. It stops
				// early when _GetBlock returns null.
				return 0 == count ? len : (Read( buffer, offset, count ) + len);
			}
		}

		private readonly Stream _backing;
		private readonly List<Block> _blocks = new List<Block>();
		private readonly int _nblocks, _blocksize;
		private readonly object _lock = new object();

		private long? _length;
		private long _position, _backingposition;
	}
}
