/*
 * Holds one parsed JSON value as a Kind tag plus a single untyped payload, which the private typed
 * properties cast on access. Public accessors check the kind through Expect and throw
 * InvalidOperationException on a mismatch, though D, N and B also convert from strings.
 */
namespace Flux;
public class JSObject {
	public enum EKind {
		String, Integer, Double, Dict, List, Bool, Null

	}

	public readonly EKind Kind;
	private object mData;

	/// <summary>
	/// A missing key throws from the dictionary indexer rather than returning null.
	/// </summary>
	public JSObject this[string key] {
		get {
			Expect(EKind.Dict);
			return mDict[ key ];
		}
	}

	public JSObject this[int index] {
		get {
			Expect(EKind.List);
			return mList[index];
		}
	}

	public int Count {
		get {
			Expect(EKind.List);
			return mList.Count;
		}
	}

	/// <summary>
	/// Integers widen to double and numeric strings are parsed, so 3 and "3.5" both succeed. Any
	/// other kind fails in Expect.
	/// </summary>
	public double D {
		get {
			if ( Kind == EKind.Double ) return mD;
			if ( Kind == EKind.Integer ) return mN;
			if ( Kind == EKind.String && double.TryParse(mS, out double dbl) )
				return dbl;

			Expect(EKind.Double);
			return 0;
		}
	}

	public float F => (float)D;

	public Dictionary<string,JSObject> Dict {
		get {
			Expect(EKind.Dict);
			return mDict;
		}
	}

	/// <summary>
	/// Strings such as "42" parse to an int. A Double such as 4.0 is not converted and throws.
	/// </summary>
	public int N {
		get {
			if ( Kind == EKind.String && int.TryParse(mS, out int i) )
				return i;

			Expect(EKind.Integer);
			return mN;
		}
	}

	/// <summary>
	/// Strings matching true or false through EqualsIC are accepted before the Bool check.
	/// </summary>
	public bool B {
		get {
			if ( Kind == EKind.String ) {
				if ( S.EqualsIC("true") ) return true;
				if ( S.EqualsIC("false") ) return false;
			}
			Expect(EKind.Bool);
			return mB;
		}
	}

	public string S {
		get  {
			Expect(EKind.String);
			return mS;
		}
	}

	public override string ToString() {
		switch ( Kind ) {
			case EKind.String:
			case EKind.Integer:
			case EKind.Double:
			case EKind.Bool:
				return $"{mData}";

			case EKind.Null:
				return "null";

			case EKind.List:
				return $"List[{mList.Count}]";

			case EKind.Dict:
				return $"Dict[{mDict.Count}]";
		}
		return "?";
	}

	
	void Expect(EKind kind) {
		if ( Kind != kind )
			throw new InvalidOperationException($"Expecting {kind}, found {Kind}");
	}

	internal JSObject(EKind kind, object data) {
		Kind = kind;
		mData = data;
	}

	double mD { get => (double)mData; set => mData =  value; }
	string mS { get => (string)mData; set => mData = value; }
	bool mB { get => (bool)mData; set => mData = value; }
	int mN { get => (int)mData; set => mData = value; }

	List<JSObject> mList { get => (List<JSObject>)mData; set => mData = value; }
	Dictionary<string, JSObject> mDict { get => 
		(Dictionary<string, JSObject>)mData; set => mData = value; }

	/// <summary>
	/// JSONReader returns these shared instances for every true, false and null.
	/// </summary>
	internal static JSObject True = new JSObject(EKind.Bool, true);
	internal static JSObject False = new JSObject(EKind.Bool, false);
	internal static JSObject Null = new JSObject(EKind.Null, null);
}
