namespace Base {
	/// <summary>
	/// The levels that Logger writes.
	/// </summary>
	public enum LogLevel {
		Debug,
		Warning,
		Error
	}
}
