/*
 * Builds a hex dump string of count bytes from buf starting at offset, sixteen bytes a line.
 */
using System;
using System.Text;

namespace Base {
	public static class Utils {
		/// <summary>
		/// xxd-style dump: offset, 16 bytes a line in hex pairs, then the printable characters.
		/// </summary>
		public static string ToXxd( byte[] buf, int offset, int count ) {
			var sb = new StringBuilder();
			for (int line = 0; line < count; line += 16) {
				if (line > 0) sb.Append( '\n' );
				sb.Append( line.ToString( "x8" ) ).Append( ':' );
				// The last line may be short: with count 20, the second line gets n = 4.
				int n = Math.Min( 16, count - line );
				for (int i = 0; i < 16; ++i) {
					if (i % 2 == 0) sb.Append( ' ' );
					// Missing bytes are padded with spaces so the character column stays aligned.
					sb.Append( i < n ? buf[offset + line + i].ToString( "x2" ) : "  " );
				}
				sb.Append( "  " );
				for (int i = 0; i < n; ++i) {
					var b = buf[offset + line + i];
					sb.Append( b >= 0x20 && b < 0x7f ? (char) b : '.' );
				}
			}
			return sb.ToString();
		}
	}
}
