/*
 * Checks that reads come from the first stream and writes go to the second, leaving the read
 * stream's length at 2.
 */
using System.IO;
using Eldelin;
using Xunit;

public class StreamMultiplexerTests {
	[Fact]
	public void ReadsFromFirstAndWritesToSecond() {
		var read = new MemoryStream( new byte[] { 1, 2 } );
		var write = new MemoryStream();
		var stream = new StreamMultiplexer( read, write );
		var buf = new byte[2];

		Assert.Equal( 2, stream.Read( buf, 0, 2 ) );
		stream.Write( new byte[] { 3 }, 0, 1 );
		Assert.Equal( new byte[] { 1, 2 }, buf );
		Assert.Equal( new byte[] { 3 }, write.ToArray() );
		Assert.Equal( 2, read.Length );
	}
}
