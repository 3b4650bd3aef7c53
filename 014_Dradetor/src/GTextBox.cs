/*
 * Text entry element bound to a field of a target, built either with an optional validation
 * callback or with a numeric Min/Max/Step range. The range fields stay NaN when a validator
 * constructor is used. A ganged copy takes the range from its first member but not the validator,
 * NanOK or Decimals, and Decimals starts from PX.Env.UIDecimals.
 */
namespace Dradetor;

public class GTextBox : GElement
{
	public readonly double Min = double.NaN;
	public readonly double Max = double.NaN;
	public readonly double Step = double.NaN;
	public int Decimals = PX.Env.UIDecimals;

	//............................................
	public GTextBox(EGTag tag, object target, string field,
					Func<string, Str?> cbValidate = null)
		: base(tag, target, field)
	{
		ValidateMethod = cbValidate;
	}

	public GTextBox(string name, EGTag tag, object target, string field,
		Func<string, Str?> cbValidate = null)
		: base(name, tag, target, field)
	{
		ValidateMethod = cbValidate;
	}

	public GTextBox(string name, EGTag tag, object target, string field,
					double min, double max, double step)
		: base(name, tag, target, field)
	{
		Min = min;
		Max = max;
		Step = step;
	}

	public GTextBox(EGTag tag, object target, string field, double min, double max, double step)
		: base(tag, target, field)
	{
		Min = min;
		Max = max;
		Step = step;
	}

	public GTextBox(GTextBox[] gang) : base(gang)
	{
		Min = gang[0].Min;
		Max = gang[0].Max;
		Step = gang[0].Step;
	}

	public bool NanOK
	{ get; set; }

	public Func<string, Str?> ValidateMethod
	{ get; set; }

}//GTextBox
