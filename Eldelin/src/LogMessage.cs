/*
 * Holds one log entry as readonly fields, all set once by the constructor.
 */
using System;
using Base;

namespace Eldelin {
	public sealed class LogMessage {
		/// <summary>
		/// The second and third ints are the entry's version and system version, in that order.
		/// </summary>
		public LogMessage( LogLevel level, string serial, string asm, int vers, int sysvers, string source, uint seqnum, string text ) {
			Level = level;
			Serial = serial;
			Assembly = asm;
			Version = vers;
			Source = source;
			SystemVersion = sysvers;
			SequenceNumber = seqnum;
			Text = text;
		}
		public readonly string Serial, Assembly;
		public readonly int Version, SystemVersion;
		public readonly string Source;
		public readonly uint SequenceNumber;
		public readonly string Text;
		public readonly LogLevel Level;
	}
}
