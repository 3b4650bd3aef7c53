using System.Collections;

namespace Dradetor
{
	/// <summary>
	/// The data behind a PXTable: groups of rows, the columns, and per cell its value, semantics,
	/// status, scope of choices and range. The table asks; a subclass answers.
	/// </summary>
	public abstract class PXTableData
	{
		/// <summary>The table showing this data.</summary>
		public PXTable Table { get; set; }

		/// <summary>The first column holds a check box per row, to pick rows.</summary>
		public bool CanPickRows { get; protected set; }

		/// <summary>Rows in error show the error's text.</summary>
		public bool ShowErrorDesc { get; protected set; }

		/// <summary>Columns take the width of their content instead of ColWidth.</summary>
		public bool AutoResizeColumn { get; protected set; } = true;

		public virtual IList Groups => null;
		public virtual int Cols => 0;
		public virtual IList Rows(object group) => null;
		public virtual string ColName(int n) => "";
		public virtual double ColWidth(int n) => 100;
		public virtual void Refresh() { }
		public virtual bool IsActive(int col) => false;

		public abstract object GetData(object row, int col);
		public virtual bool SetData(object row, int col, object data) => false;
		public virtual ESemantics GetSemantics(object row, int col) => ESemantics.None;
		public virtual (St, E) GetStatus(object row, int col) => (St.OK, E.None);
		public virtual bool IsReadOnly(object row, int col) => true;
		public virtual IList GetScope(object row, int col) => null;
		public virtual object GetTooltip(object row, ESemantics sem) => null;

		/// <summary>The range a number typed in the cell is clamped to (unbounded by default).</summary>
		public virtual void GetRange(object row, int col, out double min, out double max)
		{
			min = double.MinValue;
			max = double.MaxValue;
		}
	}
}
