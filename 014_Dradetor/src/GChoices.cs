/*
 * Choice element bound to a field of a target, whose options come from another field of that
 * target or, when no such field is named, from the enum type of the current value.
 */
using System.Collections;


namespace Dradetor;

public class GChoices : GElement
{
	public bool NoLabel;
	public bool WideCombo;

	IList mChoices;
	string mChoicesField;


	//............................................

	public GChoices(string name, EGTag tag, object target, string field, string choicesField)
		: base(name, tag, target, field)
	{
		mChoicesField = choicesField;
	}
	public GChoices(EGTag tag, object target, string field, string choicesField)
		: base(tag, target, field)
	{
		mChoicesField = choicesField;
	}

	public GChoices(GChoices[] gang) : base(gang)
	{
		if (!gang.IsBlank())
		{
			WideCombo = gang[0].WideCombo;
			NoLabel = gang[0].NoLabel;
		}
	}


	//............................................

	public IList Choices
	{ get {
		if (Gang != null)
			return((GChoices)Gang[0]).Choices;
		if (mChoices != null)
			return mChoices;
		if (mChoicesField == null)
			return Enum.GetValues(Value.GetType());
		if (mChoices != null)
			return mChoices;
		
		var obj = PX.GetField(Target, mChoicesField);
		var lst = obj as IList;
		if (lst != null)
			return lst;

		// An enumerable that is not an IList is copied once into mChoices and reused on later
		// calls; an IList is returned directly each time.
		var enm = obj as IEnumerable;
		if (enm != null)
			mChoices = enm.Cast<object>().ToList();
		return mChoices;
	} }//Choices
}//GChoices
