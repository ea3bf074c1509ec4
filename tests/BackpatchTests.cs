/*
 * Builds binary recordings by hand and checks that Backpatch.Reassemble replays their writes and
 * seeks into the output, closes it at the end, and throws on malformed input or an output that
 * cannot seek.
 */
using System;
using System.IO;
using System.Text;
using Eldelin;
using Xunit;

public class BackpatchTests {
	/// <summary>
	/// Strings as ASCII, int as big endian int32, long as big endian int64, byte as itself.
	/// </summary>
	internal static byte[] Recording( params object[] parts ) {
		var ms = new MemoryStream();
		foreach (var p in parts) {
			byte[] bytes;
			if (p is string s) bytes = Encoding.ASCII.GetBytes( s );
			else if (p is int i) bytes = BitConverter.GetBytes( i );
			else if (p is long l) bytes = BitConverter.GetBytes( l );
			else bytes = new[] { (byte) p };
			// BitConverter follows host byte order, so numbers are reversed on little-endian hosts
			// to keep them big endian; strings are never reversed.
			if (!(p is string) && BitConverter.IsLittleEndian) Array.Reverse( bytes );
			ms.Write( bytes, 0, bytes.Length );
		}
		return ms.ToArray();
	}

	/// <summary>
	/// Trace: "abcdef" is written, then seek 1 from origin 0 and write X, seek 1 from origin 1 (2
	/// to 3) and write Y, seek -1 from origin 2 (6 to 5) and write Z, giving "aXcYeZ".
	/// </summary>
	internal static readonly byte[] Patched = Recording(
		"BPCH", 1,
		"WRIT", 6, "abcdef",
		"SEEK", 1L, (byte) 0, "WRIT", 1, "X",
		"SEEK", 1L, (byte) 1, "WRIT", 1, "Y",
		"SEEK", -1L, (byte) 2, "WRIT", 1, "Z",
		"CLOS" );

	[Fact]
	public void ReplaysWritesAndSeeksThenCloses() {
		var output = new MemoryStream();
		Backpatch.Reassemble( new MemoryStream( Patched ), output );
		Assert.Equal( "aXcYeZ", Encoding.ASCII.GetString( output.ToArray() ) );
		Assert.False( output.CanWrite );
	}

	[Fact]
	public void MalformedRecordingsFail() {
		Assert.Throws<FormatException>( () => Replay( Recording( "BPCX", 1, "CLOS" ) ) );
		Assert.Throws<FormatException>( () => Replay( Recording( "BPCH", 2, "CLOS" ) ) );
		Assert.Throws<FormatException>( () => Replay( Recording( "BPCH", 1, "SEEK", 0L, (byte) 3, "CLOS" ) ) );
		Assert.Throws<FormatException>( () => Replay( Recording( "BPCH", 1, "NOPE" ) ) );
		Assert.Throws<IOException>( () => Replay( Recording( "BPCH", 1, "WRIT", 10, "abc" ) ) );
		var unseekable = new StreamMultiplexer( new MemoryStream(), new MemoryStream() );
		Assert.Throws<ArgumentException>( () => Backpatch.Reassemble( new MemoryStream( Patched ), unseekable ) );
	}

	private static void Replay( byte[] recording ) {
		Backpatch.Reassemble( new MemoryStream( recording ), new MemoryStream() );
	}
}
