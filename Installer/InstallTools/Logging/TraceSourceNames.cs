namespace InstallTools.Logging {
	/// <summary>
	/// Defines the TraceSwitch names used by the sql Setup.
	/// </summary>
	public static class TraceSourceNames {
		/// <summary>
		/// A const is copied into callers at compile time, so changing it means rebuilding them.
		/// </summary>
		public const string InstallTools = "InstallTools";
	}
}
