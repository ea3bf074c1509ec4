/*
 * Checks that a clone starts at position 0 with its own position, unmoved by the original's reads,
 * and that reads near the end return only the bytes left, then 0.
 */
using System.IO;
using System.Text;
using Eldelin;
using Xunit;

public class CloneableMemoryStreamTests {
	[Fact]
	public void CloneReadsFromStartAndReadsClampAtEnd() {
		var stream = new CloneableMemoryStream( Encoding.ASCII.GetBytes( "abcdef" ) );
		var buf = new byte[10];
		stream.Seek( 3, SeekOrigin.Begin );

		var clone = (Stream) stream.Clone();
		Assert.Equal( 2, clone.Read( buf, 0, 2 ) );
		Assert.Equal( "ab", Encoding.ASCII.GetString( buf, 0, 2 ) );

		Assert.Equal( 3, stream.Read( buf, 0, 10 ) );
		Assert.Equal( "def", Encoding.ASCII.GetString( buf, 0, 3 ) );
		Assert.Equal( 0, stream.Read( buf, 0, 10 ) );
		Assert.Equal( 2, clone.Position );

		Assert.Equal( 6, stream.Seek( 0, SeekOrigin.End ) );
	}
}
