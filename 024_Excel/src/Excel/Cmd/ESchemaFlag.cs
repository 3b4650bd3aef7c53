namespace Excel.Cmd;

/// <summary>
/// Bit flags; None means no schema is set.
/// </summary>
public enum ESchemaFlag
{
	None = 0,
	JobSchema1 = 1 <<0,
	JobSchema2 = 1 <<1,
	// Set by the mapping window: every field mapped gives Material and Thickness columns; without
	// Thickness the material column carries the raw material (JobSchema1).
	Complete = JobSchema2, Short = JobSchema1,
}
