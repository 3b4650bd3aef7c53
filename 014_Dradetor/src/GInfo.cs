/*
 * Read-only name/value element whose value is fixed when it is built.
 */
namespace Dradetor;

public class GInfo : GElement
{
	object mValue;


	//............................................
	public GInfo(int keyval)
		: base(EGTag.None)
	{
		// A text of "Size:10" splits at its first colon into name "Size" and value "10"; without a
		// colon all of it becomes the name and the value stays null.
		var str = XLator.XL(keyval);
		int n = str.IndexOf(':');
		if (n != -1)
		{
			Name = str.Substring(0, n);
			mValue = str.Substring(n + 1);
		}
		else
		{
			Name = str;
		}
	}

	public GInfo(EGTag tag, object value)
		: base(tag)
	{
		mValue = value;
	}

	public GInfo(string name, EGTag tag, object value)
		: base(name, tag)
	{
		mValue = value;
	}

	public GInfo(string name, object value)
		: base(name, EGTag.None)
	{
		mValue = value;
	}

	public override object Value
	{ get { return mValue; } }



}//GInfo
