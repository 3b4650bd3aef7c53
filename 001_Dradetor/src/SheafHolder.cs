/*
 * Plain ISheafSite that holds a name, its own value dictionary and an optional parent for
 * inherited lookups, and forwards change subscriptions to PX helpers.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dradetor.Internal;

namespace Dradetor
{
	public sealed class SheafHolder : ISheafSite, INotifyPropChanged
	{
		string mName;
		Dictionary<SH, object> mSHDict;
		ISheafSite mParent;
		PropChangedHandler mPCHandler;

		public SheafHolder(string name, Dictionary<SH, object> dict, ISheafSite parent)
		{
			mName = name;
			mSHDict = dict;
			mParent = parent;
		}
		/// <summary>
		/// Root holder with an empty name, a fresh dictionary and no parent.
		/// </summary>
		public SheafHolder():
			this("", new Dictionary<SH, object>(), null)
		{
		}

		/// <summary>
		/// Changing the parent changes which values Sheaf.Get inherits.
		/// </summary>
		public void SetParent(ISheafSite parent)
		{
			mParent = parent;
		}

		string ISheafSite.SHName { get { return mName; } }
		Dictionary<SH, object> ISheafSite.SHDict {  get { return mSHDict; } set { mSHDict = value; } }
		ISheafSite ISheafSite.SHParent { get { return mParent; } }
		
		/// <summary>
		/// The caller's file and line are passed along with the handler.
		/// </summary>
		public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			PX.PWatch(ref mPCHandler, handler, file, line);
		}
		public void PUnwatch(PropChangedHandler handler)
		{
			PX.PUnwatch(ref mPCHandler, handler);
		}
		public void PFire(EProp prop)
		{
			mPCHandler.Fire(this, prop);
		}
	}
}
