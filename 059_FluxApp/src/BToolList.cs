/*
 * Parses a free-text tool search into numeric conditions and name terms and tests tools against
 * them, and binds a BToolList's filter fields to a FilterComposer editor. BToolSearchFilter splits
 * the text on commas or semicolons and turns each term into either a condition such as R<2 or a
 * name term; Matches then requires every condition and at least one name. BToolListFilter reads
 * and writes BToolList properties per EGTag, converting between stored values and display units,
 * with null or NaN meaning a field is unfiltered.
 */
using Flux.API;
namespace Flux.App;
using ESurface = Flux.Sheaf.ESurface;
using EFilm = Flux.Sheaf.EFilm;
using ETreatment = Flux.Sheaf.ETreatment;
class BToolSearchFilter {
	public BToolSearchFilter(string filter) {
		// Upper-casing makes condition letters case-insensitive, and it also upper-cases every
		// name term before it reaches tool.Matches.
		filter = filter.ToUpper().Trim();
		string[] conds = filter.Split(',', ';');
		foreach (string s in conds) {
			var t = s.Replace(" ", "");
			// A term that is one character long once spaces are removed is dropped, so a lone
			// letter neither filters nor matches names.
			if (t.Length != 1) {
				if (t.Length >= 2 && "RAHV".Contains(t[0]) ) {
					// With an operator the number starts at index 2. Without one, as in R2.5, it
					// starts at index 1, the stored condition is R2, and its digit falls to the
					// equality branch in Matches.
					int n = "<=>".Contains(t[1])  ? 2 : 1;
					if (double.TryParse(t.Substring(n, t.Length-n), out double v)) {
						mConds.Add(t.Substring(0, 2));
						mCondValues.Add(v);
						continue;
					}
				}
				// Text that isn't a parsable condition, such as R<abc, becomes a name term. Inner
				// spaces stay and only leading ones are trimmed.
				if (!s.IsBlank())
					mNames.Add(s.TrimStart());
			}
		}
		// mNull lets Matches accept every tool at once when the text held no usable term.
		mNull = mNames.Count==0 && mConds.Count==0;
	}

	public bool EQ(BToolSearchFilter filter) {
		if (!mNames.EQ(filter.mNames)) return false;
		if (!mConds.EQ(filter.mConds)) return false;
		if (!mCondValues.EQ(filter.mCondValues)) return false;
		return true;
	}

	public bool Matches(BTool tool) {
		if (mNull)
			return true;
		bool ok = true;
		for (int i = 0; i < mConds.Count; i++) {
			string cond = mConds[i];
			double cVal = mCondValues[i];
			double val = 0;
			switch (cond[0]) {
				case 'R': val = tool.GetRadius();	break;
				case 'A': val = tool.GetAngle();	break;
				case 'V': val = tool.GetVWidth();	break;
				case 'H': val = tool.Height;		break;
				}
			// A tool that lacks the measured value fails at once rather than being compared.
			if (val.IsNaN())
				return false;
			switch (cond[1]) {
				// The 0.01 margin makes < and > strict beyond the tolerance. R<2 rejects a radius
				// of 1.995, while R=2 accepts it.
				case '<': ok = ok && val < cVal-0.01; break;
				case '>': ok = ok && val > cVal+0.01; break;
				default:  ok = ok && val.EQ(cVal, 0.01); break;
				}
			}
		if (mConds.Count > 0 && !ok)
			return false;
		if (mNames.Count == 0)
			return true;
		// Conditions are ANDed and names are ORed: a tool needs every condition and at least one
		// matching name term.
		return ok && mNames.Any(a => tool.Matches(a));
	}
	//______________________________________________________________________________________________
	readonly bool mNull;
	readonly List<string> mNames = [];
	readonly List<string> mConds = [];
	readonly List<double> mCondValues = [];
	}
//_________________________________________________________________________________
class BToolListFilter(BToolList btl) : Flux.Controls.FilterComposer {
	readonly BToolList mList = btl;

	protected override EGTag[] Tags {
		get {
			List<EGTag> tags = [EGTag.Machines, 
								EGTag.Material, 
								EGTag.Thickness,
								EGTag.Radius, 
								EGTag.Surface, 
								EGTag.Treatment, 
								EGTag.Films,
								EGTag.Tags];
			// With no installed machines, the machine field is left out of the editor.
			if (MCIndex.Installed.Count == 0)
				tags.Remove(EGTag.Machines);
			return tags.ToArray();
			}
		}
	protected override object GetValue(EGTag tag) {
		// Thickness and radius are multiplied by UI.UnitScale here and divided by it in SetValue,
		// so values round-trip. With a scale of 2, a stored 1.0 shows as 2.0, and entering 2.0
		// stores 1.0 again.
		double uScale = UI.UnitScale;
		switch (tag) {
			case EGTag.Machines:  var a = mList.Machines;
				return a?.Select(a => Machine.GetName(a)).ToArray();
			case EGTag.Material:  return mList.Materials;
			case EGTag.Thickness: 
				// A NaN minimum marks an unset range, which is shown as null.
				if (mList.MinThick.IsNaN()) return null;
				return new DRange(mList.MinThick * uScale, mList.MaxThick * uScale);
			case EGTag.Radius: 
				if (mList.MinRadius.IsNaN()) return null;
				return new DRange(mList.MinRadius * uScale, mList.MaxRadius * uScale);
			case EGTag.Treatment: var c = mList.Treatments;
				return c?.Select(a => a.XL()).ToArray();
			case EGTag.Surface: var d = mList.Surfaces;
				return d?.Select(a => a.XL()).ToArray();
			case EGTag.Films: var f = mList.Films;
				return f?.Select(a => a.XL()).ToArray();
			case EGTag.Tags:      return mList.Tags;
			default: throw new NotImplementedException();
			}
		}
	protected override object GetDefaultValue(EGTag tag) {
		switch (tag) {
			case EGTag.Machines:  return new string[] { BendMachine.Default?.Name };
			// Uses the first material the domain offers, or the first entry of Material.All if the
			// domain is empty.
			case EGTag.Material:  var m = (string[]) GetDomain(EGTag.Material);
				return m.Length > 0 ? new string[] { m[0] } : new string[] { Material.All[0].Name };
			case EGTag.Thickness: return UI.Unit == EUnit.Metric ? new DRange(0.5, 2.5) : new DRange(0.02, 0.10);
			case EGTag.Radius:    return UI.Unit == EUnit.Metric ? new DRange(0.5, 2.5) : new DRange(0.02, 0.10);
			case EGTag.Surface:   return new string[] { ESurface.All.XL() };
			case EGTag.Treatment: return new string[] { ETreatment.None.XL() };
			case EGTag.Films:     return new string[] { ETreatment.None.XL() };
			case EGTag.Tags:      return "Tag1";
			default: throw new NotImplementedException();
			}
		}
	protected override object GetDomain(EGTag tag) {
		switch (tag) {
			case EGTag.Machines:
				return (from mc in MCIndex.Installed where mc.Type == "Bend" select mc.Name).ToArray();
			case EGTag.Material: return FBoost.MatlNames;
			case EGTag.Surface:  return FX.GetEnumNames(typeof(ESurface));
			case EGTag.Films:    return FX.GetEnumNames(typeof(EFilm));
			case EGTag.Treatment:return FX.GetEnumNames(typeof(ETreatment));
			default: throw new NotImplementedException();
			}
		}
	protected override bool IsReadOnly(EGTag tag) =>
							tag == EGTag.Machines && Permit.ShopFloor;

	protected override void SetValue(EGTag tag, object value) {
		double uScale = UI.UnitScale;
		switch (tag) {
			case EGTag.Machines:  var a = (string[]) value;
				// Each selected name must belong to an installed machine, because First throws
				// when none matches.
				var ids = a.Select(a => MCIndex.Installed.First(mc => mc.Name == a).Id).ToArray();
				// An empty selection is stored as null, the same state GetValue reports as null
				// through its ?. access. The other array fields follow this rule.
				mList.Machines = ids.Length==0 ? null : ids;
				break;
			case EGTag.Material:  var x = (string[]) value;
				mList.Materials = x.Length==0 ? null : x;
				break;
			case EGTag.Surface:   var s = (string[]) value;
				var q = s.Select(a => FX.ParseEnum(typeof(ESurface), a)).Cast<ESurface>().ToArray();
				mList.Surfaces = q.Length==0 ? null : q;
				break;
			case EGTag.Films:     var f = (string[]) value;
				var qf = f.Select(a => FX.ParseEnum(typeof(EFilm), a)).Cast<EFilm>().ToArray();
				mList.Films = qf.Length==0 ? null : qf;
				break;
			case EGTag.Treatment: var t = (string[]) value;
				var tr = t.Select(a => FX.ParseEnum(typeof(ETreatment), a)).Cast<ETreatment>().ToArray();
				mList.Treatments = tr.Length==0 ? null : tr;
				break;
			case EGTag.Tags:      var tg = (string) value;
				mList.Tags = tg.IsBlank() ? null : tg.Trim();
				break;
			case EGTag.Thickness: var th = (DRange) value;
				// A range narrower than 0.001, e.g. 1.0 to 1.0005, clears the filter to NaN
				// instead of storing a degenerate span.
				if (th.IsEmpty || th.Min >= th.Max - 0.001)
					mList.MinThick = mList.MaxThick = float.NaN;
				else { mList.MinThick = (float)(th.Min / uScale);
					mList.MaxThick = (float)(th.Max / uScale);
					}
				break;
			case EGTag.Radius:    var ra = (DRange) value;
				if (ra.IsEmpty || ra.Min >= ra.Max - 0.001)
					mList.MinRadius = mList.MaxRadius = float.NaN;
				else { mList.MinRadius = (float)(ra.Min / uScale);
					mList.MaxRadius = (float)(ra.Max / uScale);
					}
				break;
			}
		}
	}
