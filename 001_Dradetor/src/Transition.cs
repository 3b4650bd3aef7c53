/*
 * Builds the workflow vocabulary for work items: Profile and State wrap each value of the P and S
 * enums in one shared instance that is created on first lookup. Transition holds a single move
 * between states together with its required profile, permissions, flags and callbacks, and
 * TransitionAttribute carries the same data in attribute form. A single reflection scan finds the
 * callbacks for every transition in the workflow, and InvokeCallback runs them with ApplyNow
 * forced on.
 */
using Aegis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dradetor
{
    internal class TransitionAttribute : Attribute
    {
        public P Profile;
        public ELog Log;
        public TFlag Flags;

        /// <summary>
        /// From, To and Error default to their enum's value -1, which the shorter constructors also
        /// pass for an omitted error; the profile defaults to 0.
        /// </summary>
        public S From = (S)unchecked((short)-1);
        public S To = (S)unchecked((short)-1);
        public E Error = (E)unchecked((short)-1);

        public TransitionAttribute()
        {

        }

        public TransitionAttribute(S from, S to) : this(from,to,0, (E)unchecked((short)-1))
        {
        }

        public TransitionAttribute(S from, S to, E error) : this(from, to, 0, error)
        {
        }

        public TransitionAttribute(S from, S to, P profile) : this(from, to, profile, (E)unchecked((short)-1))
        {
        }

        public TransitionAttribute(S from, S to, P profile, E error)
        {
            From = from;
            To = to;
            Profile = profile;
            Error = error;
        }
    }

    /// <summary>
    /// User profile
    /// </summary>
    public class Profile : IEquatable<Profile>
    {
        /// <summary>
        /// Get(0) returns this same instance, because the lookup table puts it in place of a
        /// freshly built profile.
        /// </summary>
        public static Profile Any = new Profile(0);
        private static Dictionary<P, Profile> sByID = new Dictionary<P, Profile>();

        public static Profile Get(string name)
        {
            if (!Enum.TryParse<P>(name, out var p))
            {
                return null;
            }
            return Get(p);
        }

        /// <summary>
        /// The first call builds one Profile per P value under a lock, and later calls answer from
        /// that table. A value that is not defined in P gives null.
        /// </summary>
        public static Profile Get(P id)
        {
            lock (sByID)
            {
                if (sByID.IsBlank())
                {
                    sByID = Enum.GetValues(typeof(P)).Cast<P>().ToDict(p => p, p => new Profile(p));
                    sByID[0] = Any;
                }
            }
            sByID.TryGetValue(id, out var p);
            return p;
        }

        public P ID;
        public string Name;

        private string mFName;

        public Profile(P id)
        {
            ID = id;
            Name = id.ToString();
        }

        public string FName
        {
            // Uses the assigned text, or the translation of the ID when none has been set.
            get { return mFName ?? XLator.XL(ID); }
            set { mFName = value; }
        }

        /// <summary>
        /// Equal when the IDs match, so separately built instances with the same value compare
        /// equal.
        /// </summary>
        public bool Equals(Profile other)
        {
            if (other == null)
            {
                return false;
            }
            return ID == other.ID;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Profile);
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Transition to move between work item states
    /// </summary>
    public partial class Transition
    {
        public T ID;
        public string Name;

        private string mFName;

        public State From, To;

        public S FromID => From.ID;
        public S ToID => To.ID;

        /// <summary>
        /// User profile required to execute this transition
        /// </summary>
        public P Profile;

        public EPermit Permissions;
        public TFlag Flags;

        private E mErr = E.Undef;


        public E Error { get { return mErr; } set { mErr = value; } }

        public bool UsesCallback => Flags.HasFlag(TFlag.HasCallback);

        /// <summary>
        /// Callbacks found by the attribute scan come first and those added through AddCallback
        /// follow. InvokeCallback tries them from the end, so later additions run before discovered
        /// ones.
        /// </summary>
        private List<TCallback> mCallbacks = new();
        /// <summary>
        /// Set on every workflow transition at once after any one of them has run the scan.
        /// </summary>
        private bool mCallbackSearched;

        private TCallback Callback => mCallbacks.FirstOrDefault();

        /// <summary>
        /// Scans first so the discovered callbacks are already in the list, which keeps this one
        /// last and therefore tried first.
        /// </summary>
        internal void AddCallback(TCallback callback)
        {
            FindCallbacks();
            mCallbacks.Add(callback);
        }

        internal bool RemoveCallback(TCallback callback)
        {
            return mCallbacks.Remove(callback);
        }

        /// <summary>
        /// A transition without the HasCallback flag succeeds without running anything, and one
        /// that needs a callback but has none fails. ApplyNow is true while callbacks run and is
        /// restored in finally, even if a callback throws. Example: with callbacks [A, B], B runs
        /// first and A runs only if B returns false.
        /// </summary>
        internal bool InvokeCallback(TArgs args)
        {
            if (!UsesCallback)
            {
                return true;
            }
            FindCallbacks();
            if (Callback == null)
            {
                return false;
            }
            var applyNow = args.ApplyNow;
            try
            {
                args.ApplyNow = true;
                // An int stored under this transition's CBIdx key picks a single callback by
                // index, and its result is returned unchanged.
                if (args.TryGet<int>(CBIdx, out var i))
                {
                    return mCallbacks[i].Invoke(args);
                }
                for (int n = mCallbacks.Count - 1; n >= 0; --n)
                {
                    if (mCallbacks[n].Invoke(args))
                    {
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                args.ApplyNow = applyNow;
            }
        }

        /// <summary>
        /// A new object for each transition, so only a key set with this exact instance matches.
        /// </summary>
        private object CBIdx = new object();

        /// <summary>
        /// Checks every loaded non-dynamic assembly once. In each exported type marked with
        /// TCallbackAttribute, every public static method declared there that also carries the
        /// attribute becomes a TCallback for the transition its attribute names. Assemblies loaded
        /// after the scan are not examined.
        /// </summary>
        private void FindCallbacks()
        {
            if (mCallbackSearched)
            {
                return;
            }
            var tCBAttrT = typeof(TCallbackAttribute);
            var ts = PX.Workflow.Transitions;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                {
                    continue;
                }
                foreach (var classType in assembly.ExportedTypes)
                {
                    if (classType.GetCustomAttributes(tCBAttrT, false).Length == 0)
                    {
                        continue;
                    }
                    foreach (var methodInfo in classType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Static))
                    {
                        foreach (var tcb in methodInfo.GetCustomAttributes(tCBAttrT, false).Cast<TCallbackAttribute>())
                        {
                            var t = ts.FirstOrDefault(x => x.ID == tcb.Transition);
                            // Skips attributes that name a transition missing from the workflow or
                            // one already scanned, so callbacks are not added twice.
                            if (t is not { } || t.mCallbackSearched)
                            {
                                // Transition not used in this database OR already has been searched for callback
                                continue;
                            }
                            if (!t.UsesCallback)
                            {
                                Debug.Warn("Transition '{0}' doesn't need callbacks", t.FName);
                                continue;
                            }
                            t.mCallbacks.Add(methodInfo.CreateDelegate<TCallback>());
                        }
                    }
                }
            }
            // Now if a transition needs a callback there should be one now, if not, notify the user in debug 
            ts.ForEach(x => x.mCallbackSearched = true);
            // In developer mode, warns with the display names of the transitions that need a
            // callback but got none.
            if (BA.DeveloperMC && ts.Any(x => x.UsesCallback && x.Callback == null))
            {
                Debug.Warn("No callback defined for transition(s): {0}",
                    ts.Where(x => x.UsesCallback && x.Callback == null).Select(x => x.FName).ToCSV(",", "\""));
            }
        }

        public Transition(T tid)
        {
            ID = tid;
            Name = tid.ToString();
        }


        public string FName
        {
            get { return mFName ?? XLator.XL(ID); }
            set { mFName = value; }
        }

        /// <summary>
        /// Transitions with a non-default ID compare by ID; when the ID is the default value, they
        /// compare by Name instead.
        /// </summary>
        public bool Equals(Transition other)
        {
            if (other == null)
            {
                return false;
            }
            bool sameId = ID == other.ID;
            if (ID == default)
            {
                return Name == other.Name;
            }

            return sameId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Transition);
        }

        public override int GetHashCode()
        {
            var hash = ID.GetHashCode();
            if (ID == default)
            {
                // The name is mixed in as hash*33 XOR the name's hash only for a default ID,
                // matching Equals so equal transitions hash alike.
                hash = ((hash << 5) + hash) ^ Name.GetHashCode();
            }
            return hash;
        }

        public override string ToString()
        {
            return $"{Name} : {From}->{To}";
        }
    }

    /// <summary>
    /// Work item state
    /// </summary>
    public class State : IEquatable<State>
    {
        static private Dictionary<S, State> sByID = new Dictionary<S, State>();

        /// <summary>A state compares with its S value.</summary>
        public static implicit operator S(State state) => state?.ID ?? S.Any;

        /// <summary>
        /// Filled once the type initializes, because the Any initializer calls Get, so it holds one
        /// State per S value.
        /// </summary>
        public static IEnumerable<State> All => sByID.Values;

        public static State Get(string name)
        {
            if (!Enum.TryParse<S>(name, out var s))
            {
                return null;
            }
            return Get(s);
        }

        /// <summary>
        /// Works the same way as Profile.Get but has no shared Any entry; undefined values give
        /// null.
        /// </summary>
        public static State Get(S id)
        {
            lock (sByID)
            {
                if (sByID.IsBlank())
                {
                    sByID = Enum.GetValues(typeof(S)).Cast<S>().ToDict(s => s, s => new State(s));
                }
            }
            sByID.TryGetValue(id, out var s);
            return s;
        }

        /// <summary>
        /// Looked up by the values -1 and -2. This runs after sByID is assigned, because static
        /// fields initialize in textual order.
        /// </summary>
        public static State Any = Get((S)unchecked((short)-1)), Prev = Get((S)unchecked((short)-2));

        public S ID;
        public string Name;

        private string mFName;

        public State(S val)
        {
            ID = val;
            Name = (val).ToString();
        }

        public string FName
        {
            get { return mFName ?? XLator.XL(ID); }
            set { mFName = value; }
        }

        /// <summary>
        /// Do two states identify matching work item states
        /// </summary>
        public bool Equals(State other)
        {
            if (other == null)
            {
                return false;
            }
            var val = ID == other.ID;
            // S.Custom states are told apart by Name, so two custom states with different names
            // are unequal even though they share an ID.
            if (ID == S.Custom)
            {
                return Name == other.Name;
            }
            return val;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as State);
        }
        public override int GetHashCode()
        {
            int hash = ID.GetHashCode();
            if (ID == S.Custom)
            {
                hash = ((hash << 5) + hash) ^ Name.GetHashCode();
            }
            return hash;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
