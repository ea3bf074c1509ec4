using System;

namespace Base {
	/// <summary>
	/// One setting, read from its environment variable at every call, so a change is seen at once.
	/// </summary>
	public sealed class Bit {
		public Bit( string name ) { _name = name; }

		/// <summary>
		/// "true" or "false"; unset or anything else gives the default.
		/// </summary>
		public bool GetBool( bool def ) {
			switch (Environment.GetEnvironmentVariable( _name )) {
				case "true": return true;
				case "false": return false;
				default: return def;
			}
		}

		private readonly string _name;
	}
}
