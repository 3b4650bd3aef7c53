/*
 * Slider element that keeps its own double value within Min and Max and reports changes through a
 * setter callback.
 */
namespace Dradetor;

public class GSlider : GElement
{
	double mValue;
	Action<EGTag, double> mSetter;

	//............................................
	public GSlider(string name, EGTag tag, double min, double max, double value,
				   Action<EGTag, double> setter)
		: base(name, tag)
	{
		Min = min;
		Max = max;
		mSetter = setter;
		mValue = value;

	}//ctor


	//............................................
	public double Min
	{ get; private set; }

	public double Max
	{ get; private set; }

	public override object Value
	{
		get { return mValue; }
		set {
			// With range 0..10, setting 12 stores 10; the setter runs only when the clamped value
			// differs from the stored one. The constructor stores its value unclamped and without
			// calling the setter.
			var d = ((double)value).Clamp(Min, Max);
			if (!mValue.EQ(d))
				mSetter(Tag, mValue = d);
		}
	}//Value

}//GSlider
