/*
 * Rebuilds an output file from a command stream: after a "BPCH" tag and a big-endian version that
 * must be 1, Reassemble reads 4-byte ASCII tags and replays each one on the output. WRIT copies a
 * counted run of bytes, SEEK moves the output position, and CLOS closes the output and ends the
 * loop. The private read helpers decode big-endian integers from whole reads of the input, so a
 * command cut short raises an IOException instead of returning partial data.
 */
using System;
using System.IO;
using System.Text;

namespace Eldelin {
	// Protocol: plain big endian integers

	// BPCH
	// <int version = 1>

	// <WRIT				<int32 count>  <data>
	// <SEEK <int64 offset   <int8 whence = 0(SEEK_SET)/1(SEEK_CUR)/2(SEEK_END)
	// <CLOS>

	public static class Backpatch {
		private static int read_be32( Stream stream ) {
			return unpack_be32(read_buf(stream,4),0);
		}
		private static long read_be64( Stream stream ) {
			return unpack_be64(read_buf(stream,8),0);
		}
		public static int read_byte( Stream stream ) {
			return read_buf(stream,1)[0];
		}
		private static int unpack_be32( byte[] buf, int off ) {
			// Each byte is promoted to int before shifting, so a first byte of 0x80 or more gives
			// a negative result.
			return (buf[off+0] << 24)|(buf[off+1]<<16)|(buf[off+2]<<8)|buf[off+3];
		}
		public static long unpack_be64( byte[] buf, int off ) {
			return (
				((long)buf[off+0] << 56)|((long)buf[off+1]<<48)|((long)buf[off+2]<<40)|((long)buf[off+3]<<32)|
				((long)buf[off+4] << 24)|((long)buf[off+5]<<16)|((long)buf[off+6]<<8)|buf[off+7]
			);
		}
		public static byte[] read_buf( Stream stream, int count ) {
			var buf = new byte[count];
			read_all(stream,buf,0,count);
			return buf;
		}
		/// <summary>
		/// Keeps reading until exactly count bytes have arrived, because one Stream.Read may return
		/// fewer; a return of 0 means the input ended early and raises "short read".
		/// </summary>
		private static void read_all( Stream stream, byte[] buf, int off, int count ) {
			var nbytes = stream.Read(buf,off,count);
			if (nbytes <= 0) throw new IOException( "backpatch: short read" );
			if (nbytes == count) return;
			read_all(stream,buf,off+nbytes,count - nbytes);
		}

		public static void Reassemble( Stream input, Stream output ) {
			// The output must be seekable, because SEEK commands are applied to it directly.
			if (!output.CanWrite) throw new ArgumentException();
			if (!output.CanSeek) throw new ArgumentException();
			var tag = Encoding.ASCII.GetString(read_buf(input,4));
			if (tag != "BPCH") throw new FormatException( "backpatch: expected BPCH header" );
			int version = read_be32(input);

			if (version != 1) throw new FormatException( "backpatch: invalid stream version " + version );

			for (;;) {
				// An input that ends without a CLOS tag fails here with the short-read
				// IOException.
				tag = Encoding.ASCII.GetString(read_buf(input,4));
				switch (tag) {
					case "WRIT": {
							int nbytes = read_be32(input);
							if (nbytes < 0) throw new FormatException( "backpatch: invalid write length " + nbytes );
							// The copy buffer is capped at 64 KiB, so a large count is streamed in
							// chunks: 100000 bytes go out as 65536 and then 34464. A zero count
							// allocates an empty buffer and copies nothing.
							var buf = new byte[Math.Min(nbytes,65536)];
							int remaining = nbytes;
							while (remaining > 0) {
								int chunk = Math.Min(remaining,buf.Length);
								read_all(input,buf,0,chunk);
								output.Write(buf,0,chunk);
								remaining -= chunk;
							}
						} break;
					case "SEEK": {
							long offset = read_be64(input);
							int whence = read_byte(input);
							switch (whence) {
								// Whence 0, 1 and 2 map to Begin, Current and End; the 64-bit
								// offset is passed through unchecked.
								case 0: output.Seek(offset,SeekOrigin.Begin); break;
								case 1: output.Seek(offset,SeekOrigin.Current); break;
								case 2: output.Seek(offset,SeekOrigin.End); break;
								default: throw new FormatException( "backpatch: invalid whence " + whence );
							} break;
						}
					case "CLOS":
						// Only the output is closed; the input stays open and is left positioned
						// just after the CLOS tag.
						output.Close();
						return;
					default:
						throw new FormatException( "backpatch: invalid operation" );
				}
			}
		}
	}
}
