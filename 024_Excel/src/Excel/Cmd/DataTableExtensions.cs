using System.Data;

namespace Excel.Cmd;

public static class DataTableExtensions
{
	// to rearrange the order of columns to start with the essential columns
	public static void SetColumnsOrder(this DataTable table, params string[] columnNames)
	{
		var columnIndex = 0;
		
		foreach (var columnName in columnNames)
		{
			table.Columns[columnName].SetOrdinal(columnIndex);
			columnIndex++;
		}
	}
	
	/// <summary>
	/// Gets the name.
	/// </summary>
	/// <returns>The name.</returns> 
	/// <param name="table">Database table.</param>
	public static string GetSheetName(this DataTable table)
	{
		foreach (DataRow row in table.Rows) 
		{
			// We return a only a single value that we need
			return (row["TABLE_NAME"].ToString());
		}

		return null;
	}
}
