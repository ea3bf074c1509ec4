using System;

namespace Base {
	/// <summary>
	/// Writes one line a message to standard error: the level, the logger's name and the text.
	/// </summary>
	public sealed class Logger {
		/// <summary>
		/// Debug lines are written only while the bit named debugbit is true; the other arguments
		/// are taken and need no use.
		/// </summary>
		public Logger( string name, string channel, string debugbit, object arg4, object arg5, object arg6, bool arg7 ) {
			_name = name;
			_debug = Bits.Get( debugbit );
		}

		public void WriteDebug( string format, params object[] args ) {
			if (_debug.GetBool( false )) _Write( LogLevel.Debug, format, args );
		}
		public void WriteWarning( string format, params object[] args ) {
			_Write( LogLevel.Warning, format, args );
		}
		public void WriteException( string context, Exception x ) {
			_Write( LogLevel.Error, "{0}: {1}: {2}", context, x.GetType().Name, x.Message );
		}

		/// <summary>
		/// With no args the format is written as it is, so braces in it need no escaping.
		/// </summary>
		private void _Write( LogLevel level, string format, params object[] args ) {
			var text = args.Length == 0 ? format : string.Format( format, args );
			Console.Error.WriteLine( level + " " + _name + ": " + text );
		}

		private readonly string _name;
		private readonly Bit _debug;
	}
}
