namespace Flux;

/// <summary>Temporarily sets a property or field by name, restoring the old value on dispose.</summary>
public sealed class PropMemo : IDisposable
{
	readonly object mTarget;
	readonly string mName;
	readonly object mOldValue;

	/// <summary>Only remembers the current value, to be restored on dispose.</summary>
	public PropMemo(object target, string name)
	{
		mTarget = target;
		mName = name;
		mOldValue = BA.GetField(target, name);
	}

	public PropMemo(object target, string name, object val) : this(target, name)
	{
		BA.SetField(target, name, val);
	}

	public void Dispose() => BA.SetField(mTarget, mName, mOldValue);
}
