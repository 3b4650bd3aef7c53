namespace Dradetor
{
	public partial class Filter {
		/// <summary>Fills the choices of the column: the ranges of its semantics, or the values in use.</summary>
		internal void EnumerateChoices(bool iRetainSelected) {
			var list = new List<Choice>();
			var sem = Column.Semantics;
			if (sem == ESemantics.TStamp || sem == ESemantics.DueDate || sRangesSemantics.Contains(sem))
				list.AddRange(GetChoicesBySemantic(sem).Select(x => new Choice { Tag = x }));
			else if (Column.Name == "StateID")
				AddSChoices(list);
			else {
				var values = ColumnName switch {
					"Parts.RM" => GetUsedRMs(),
					"Parts.Material" => GetUsedMaterials(),
					"Layouts.RM" => GetUsedLayoutsRM(),
					"Layouts.Material" => GetUsedLayoutsMaterial(),
					"Jobs.RM" => GetUsedJobsRM(),
					"Layouts.LTTPage" => GetLTTPages(P.Layout),
					"CutToolings.LTTPage" => GetLTTPages(P.Topsolid),
					_ => DB.QueryCol<string>($"SELECT DISTINCT TOP 50 {Column.Name} FROM {Column.Table.Name} WHERE {Column.Name} IS NOT NULL"),
				};
				list.AddRange(values.Where(x => !x.IsBlank()).Select(x => new Choice { FName = x, Obj = x }));
			}
			AddChoices(list, iRetainSelected);
		}

		/// <summary>Matches the column against the checked choices.</summary>
		void ApplyByColumn(QueryBuilder query) {
			foreach (var choice in Choices)
				query.AppendWhere(ColumnName + "={0}", choice.Obj ?? choice.Tag);
		}
	}
}
