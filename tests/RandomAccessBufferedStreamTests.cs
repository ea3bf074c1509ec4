/*
 * Checks that reads cross block boundaries even when the backing stream returns short reads, that
 * Seek works from each origin, and that Close followed by Dispose returns the rented buffer only
 * once.
 */
using System;
using System.IO;
using System.Linq;
using Eldelin;
using Xunit;

public class RandomAccessBufferedStreamTests {
	[Fact]
	public void ReadsAcrossBlocksAndSeeksFromEachOrigin() {
		var data = Enumerable.Range( 0, 10 ).Select( i => (byte) i ).ToArray();
		// The backing stream gives at most 3 bytes a read, so each block takes two reads.
		var stream = new RandomAccessBufferedStream( new ShortReads( data ), 4, 2 );
		var buf = new byte[10];

		Assert.Equal( 10, stream.Read( buf, 0, 10 ) );
		Assert.Equal( data, buf );

		Assert.Equal( 2, stream.Seek( 2, SeekOrigin.Begin ) );
		Assert.Equal( 3, stream.Read( buf, 0, 3 ) );
		Assert.Equal( new byte[] { 2, 3, 4 }, buf.Take( 3 ) );

		// After reading 2 to 4 the position is 5, so +1 from Current gives 6; -3 from the end of
		// 10 gives 7, where a read of 5 yields 3.
		Assert.Equal( 6, stream.Seek( 1, SeekOrigin.Current ) );
		Assert.Equal( 7, stream.Seek( -3, SeekOrigin.End ) );
		Assert.Equal( 3, stream.Read( buf, 0, 5 ) );
		Assert.Equal( new byte[] { 7, 8, 9 }, buf.Take( 3 ) );
		Assert.Equal( 0, stream.Read( buf, 0, 5 ) );
	}

	[Fact]
	public void SecondCloseReturnsNoBufferTwice() {
		var stream = new RandomAccessBufferedStream( new MemoryStream( new byte[100000] ), 100000, 1 );
		stream.Read( new byte[1], 0, 1 );
		stream.Close();
		stream.Dispose();

		// Had one array been returned twice, the pool could hand it to both rents.
		Assert.NotSame( ByteBuffer.Get( 100000, false ).Data, ByteBuffer.Get( 100000, false ).Data );
	}

	private class ShortReads : MemoryStream {
		public ShortReads( byte[] data ) : base( data ) { }
		public override int Read( byte[] buffer, int offset, int count ) { return base.Read( buffer, offset, Math.Min( count, 3 ) ); }
	}
}
