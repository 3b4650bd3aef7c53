using Aegis;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor
{
    /// <summary>
    /// Specifies this method as a callback for a transition
    /// </summary>
    /// <remarks>
    /// Both class and its methods may be marked with this attribute
    /// but only methods determine when/which transition invokes them.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class TCallbackAttribute : Attribute
    {
        public T Transition { get; private set; }

        public TCallbackAttribute() { }

        public TCallbackAttribute(T t)
        {
            Transition = t;
        }
    }

    /// <summary>
    /// Argument for workflow transitions
    /// </summary>
    /// <remarks>
    /// Mostly a wrapper to the workflow transition it represents. 
    /// </remarks>
    public class TArgs
    {
        /// <summary>
        /// Set to true by Transition.InvokeCallback while callbacks run, then restored to its
        /// previous value.
        /// </summary>
        public bool ApplyNow, Cancelled;

        public bool RefreshAfter { get; set; } = true;

        private string mFName;
        private Dictionary<object, object> mArgs;

        public Transition Transition;
        /// <summary>
        /// A transition can step multiple items forward at once
        /// </summary>
        public IList<IWorkItem> Items;
        /// <summary>
        /// ViewModels for the items. May be null for non-UI transitions
        /// </summary>
        public IList<IVModel> VMs;

        public TArgs(T tid, IWorkItem item, IVModel vm = null) : this(PX.Workflow.GetTransition(tid), item, vm)
        { }

        /// <summary>
        /// A single item gets a one-element VM list even when vm is null, so VMs is never null
        /// here.
        /// </summary>
        public TArgs(Transition T, IWorkItem item, IVModel vm = null) : this(T, new[] { item }, new[] { vm }) { }

        public TArgs(T tid, IList<IWorkItem> items, IList<IVModel> vms = null) : this(PX.Workflow.GetTransition(tid), items, vms) { }

        /// <summary>
        /// Items come from each VM's Obj. A VM whose Obj is not an IWorkItem adds a null item.
        /// </summary>
        public TArgs(T tid, IList<IVModel> vms) : this(tid, vms.Select(x => x.Obj as IWorkItem).ToArray(), vms) { }

        public TArgs(Transition T, IList<IWorkItem> items, IList<IVModel> vms = null)
        {
            Transition = T;
            Items = items;
            VMs = vms;
        }

        /// <summary>
        /// Merges several argument sets into one. The transition, file name and ApplyNow come from
        /// the first entry, and Silent or SuppressPrompt hold if any entry has them. args must not
        /// be empty.
        /// </summary>
        public TArgs(IList<TArgs> args)
        {
            var a = args[0];
            Transition = a.Transition;
            Silent = args.Any(x => x.Silent);
            mFName = a.mFName;
            Items = args.SelectMany(x => x.Items).ToList();
            VMs = args.Where(x => x.VMs != null).SelectMany(x => x.VMs).ToList();
            ApplyNow = a.ApplyNow;
            SuppressPrompt = args.Any(x => x.SuppressPrompt);
            foreach (var arg in args)
            {
                if (arg.mArgs == null)
                {
                    continue;
                }
                if (mArgs == null)
                {
                    // The first dictionary found is reused, not copied, so later entries are
                    // written into that entry's dictionary. On duplicate keys the later entry
                    // wins.
                    mArgs = arg.mArgs;
                }
                else
                {
                    foreach (var kvp in arg.mArgs)
                    {
                        mArgs[kvp.Key] = kvp.Value;
                    }
                }
            }
        }

        public T TId => Transition.ID;

        public string FName
        {
            get { return mFName ?? Transition.FName; }
            set { mFName = value; }
        }

        public bool Silent { get; set; }

        public bool SuppressPrompt { get; set; }

        public IWorkItem Item => Items.FirstOrDefault();

        public IVModel VM => VMs?.FirstOrDefault();

        public TArgs Set(object key, object value)
        {
            if (mArgs == null)
            {
                mArgs = new();
            }
            mArgs[key] = value;
            return this;
        }

        /// <summary>
        /// Throws InvalidCastException when the stored value is not a T.
        /// </summary>
        public bool TryGet<T>(object key, out T value)
        {
            value = default;
            if (mArgs?.TryGetValue(key, out var v) ?? false)
            {
                value = (T)v;
                return true;
            }
            return false;
        }
    }
}
