namespace DrateTo.Cmd.CS
{
	/// <summary>
	/// Exit codes of MetaCAM's trek.exe that the code sender tells apart (MCStartup.TrekExec).
	/// </summary>
	public enum Exit : int
	{
		/// <summary>trek.exe did not accept the command or its options.</summary>
		BadKeywordOptions = 1,
	}
}
