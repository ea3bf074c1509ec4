/*
 * Runs the reassemble command through Main three times in one temporary directory: a good
 * recording, one with version 7, and a short command line.
 */
using System;
using System.IO;
using DalreTro;
using Xunit;

public class AppTests {
	[Fact]
	public void ReassembleWritesTheOutputFileAndFailuresSetTheExitCode() {
		var dir = Directory.CreateTempSubdirectory();
		var recording = Path.Combine( dir.FullName, "in.bpch" );
		var output = Path.Combine( dir.FullName, "out.bin" );
		try {
			// ExitCode is process-wide and success leaves it unchanged, so it is zeroed first and
			// again in finally.
			Environment.ExitCode = 0;
			File.WriteAllBytes( recording, BackpatchTests.Patched );
			Application.Main( new[] { "reassemble", recording, output } );
			Assert.Equal( 0, Environment.ExitCode );
			Assert.Equal( "aXcYeZ", File.ReadAllText( output ) );

			File.WriteAllBytes( recording, BackpatchTests.Recording( "BPCH", 7 ) );
			Application.Main( new[] { "reassemble", recording, output } );
			Assert.Equal( 1, Environment.ExitCode );

			Application.Main( new[] { "reassemble", recording } );
			Assert.Equal( 2, Environment.ExitCode );
		}
		finally {
			Environment.ExitCode = 0;
			dir.Delete( true );
		}
	}
}
