/*
 * Reads a member's current value and assigns a new one in the constructor, then writes the saved
 * value back on Dispose, so a using block limits the change.
 */
using System;
using System.Reflection;
using BA=Dradetor.BA; using PX=Dradetor.PX;

namespace Dradetor
{
  /// <summary>Temporarily set a property value, restoring upon dispose.</summary>
  public sealed class PropMemo : IDisposable
  {
    public PropMemo(object target, string name, object value)
    {
      mOldValue = PX.GetField(mTarget=target,mName=name);
      PX.SetField(target,name,value); 
    }
    public void Dispose()
      { PX.SetField(mTarget,mName,mOldValue); }

    private object mOldValue;
    private object mTarget;
    private string mName;
  }
}
