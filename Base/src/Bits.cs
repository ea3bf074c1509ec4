namespace Base {
	/// <summary>
	/// The program's settings: each bit is the environment variable of the same name.
	/// </summary>
	public static class Bits {
		public static Bit Get( string name ) {
			return new Bit( name );
		}
	}
}
