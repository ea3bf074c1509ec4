using System.IO;
using System.Linq;
using Eldelin;
using Xunit;

public class RandomAccessBufferedStreamTests {
	[Fact]
	public void ReadsAcrossBlocksAndSeeksFromEachOrigin() {
		var data = Enumerable.Range( 0, 10 ).Select( i => (byte) i ).ToArray();
		var stream = new RandomAccessBufferedStream( new MemoryStream( data ), 4, 2 );
		var buf = new byte[10];

		Assert.Equal( 10, stream.Read( buf, 0, 10 ) );
		Assert.Equal( data, buf );

		Assert.Equal( 2, stream.Seek( 2, SeekOrigin.Begin ) );
		Assert.Equal( 3, stream.Read( buf, 0, 3 ) );
		Assert.Equal( new byte[] { 2, 3, 4 }, buf.Take( 3 ) );

		Assert.Equal( 6, stream.Seek( 1, SeekOrigin.Current ) );
		Assert.Equal( 7, stream.Seek( -3, SeekOrigin.End ) );
		Assert.Equal( 3, stream.Read( buf, 0, 5 ) );
		Assert.Equal( new byte[] { 7, 8, 9 }, buf.Take( 3 ) );
		Assert.Equal( 0, stream.Read( buf, 0, 5 ) );
	}
}
