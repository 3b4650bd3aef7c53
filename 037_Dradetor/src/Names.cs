using Dradetor;

/// <summary>The table, column and field names the part library queries and reports by.</summary>
internal static class _T
{
	internal static class _
	{
		// Columns of the report and tooling tables, named by their field names.
		public const Str Program = Str.Program;
		public const Str Status = Str.Status;
		public const Str Process = Str.Process;
		public const Str ErrorCode = Str.ErrorCode;
		public const Str MachineID = Str.MachineID;
		// Columns the search and the report fields name as text.
		public const string StateID = nameof(StateID);
		public const string ToolingStatus = nameof(ToolingStatus);
		public const string PartName = nameof(PartName);
		public const string PartTimestamp = nameof(PartTimestamp);
		public const string Toolings = nameof(Toolings);
	}
}

/// <summary>Extra part fields of the part reports.</summary>
internal static class PartXT
{
	public const string Configure = nameof(Configure);
}
