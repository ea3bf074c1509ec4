using System;

namespace Base {
	/// <summary>
	/// Static logger for code that has no Logger of its own.
	/// </summary>
	public static class Log {
		public static void WriteException( string context, Exception x ) {
			_log.WriteException( context, x );
		}

		private static readonly Logger _log = new Logger( "log", null, null, null, null, null, false );
	}
}
