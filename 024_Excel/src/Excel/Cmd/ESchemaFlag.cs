namespace Excel.Cmd;

/// <summary>
/// Bit flags; None means no schema is set.
/// </summary>
public enum ESchemaFlag
{
	None = 0,
	JobSchema1 = 1 <<0,
	JobSchema2 = 1 <<1,
}
