namespace Flux;

public static class BendSetupReplacementExtensions
{
	/// <summary>
	/// For each mount (in order) the tool of <paramref name="inventory"/> that best replaces the
	/// mounted one for <paramref name="op"/>: the same tool when the list holds it, else the first
	/// tool of the same kind that the op accepts, else the first of the same kind with its issue.
	/// A mount without any candidate gives (null, its first issue or OK).
	/// </summary>
	public static List<(BTool, EBATIssue)> GetReplacementTools(this BendSetup setup, BToolList inventory, BendMount[] mounts, BendOp op)
	{
		var ret = new List<(BTool, EBATIssue)>();
		var tools = inventory.Tools.ToList();
		foreach (var m in mounts)
		{
			var mounted = m.Tool;
			EBATIssue Check(BTool t) => t switch
			{
				BDie d => op.IsDieAcceptable(d),
				BPunch p => op.IsPunchAcceptable(p),
				_ => EBATIssue.OK,
			};
			var same = tools.FirstOrDefault(t => t.Name == mounted.Name);
			if (same != null) { ret.Add((same, Check(same))); continue; }
			var kin = tools.Where(t => t.Kind == mounted.Kind).ToList();
			var ok = kin.FirstOrDefault(t => Check(t) == EBATIssue.OK);
			if (ok != null) { ret.Add((ok, EBATIssue.OK)); continue; }
			var first = kin.FirstOrDefault();
			ret.Add((first, first == null ? EBATIssue.OK : Check(first)));
		}
		return ret;
	}
}
