using System;
using System.Buffers;

namespace Eldelin {
	/// <summary>
	/// A byte array rented from the shared pool; Release gives it back.
	/// </summary>
	public sealed class ByteBuffer {
		private ByteBuffer( byte[] data ) { Data = data; }

		/// <summary>
		/// Data holds at least size bytes; with clear, those bytes start as zero.
		/// </summary>
		public static ByteBuffer Get( int size, bool clear ) {
			var data = ArrayPool<byte>.Shared.Rent( size );
			if (clear) Array.Clear( data, 0, size );
			return new ByteBuffer( data );
		}

		public void Release() {
			ArrayPool<byte>.Shared.Return( Data );
		}

		public readonly byte[] Data;
	}
}
