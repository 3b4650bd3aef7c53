/*
 * A static hub linking Flux to its host. It holds delegates the host assigns for UI, dialogs and
 * services, and a list of registered edit functions that Edit and EditModal try in order.
 * GetSelection filters the current selection by type. Watch and Unwatch keep two dictionaries in
 * step, one from object to sinks and one from sink to objects. Modified uses these dictionaries to
 * notify the sinks of an object, then calls the object's own OnHubModified.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Flux;

public class Hub : BHub
    {
        public static event EventHandler EditorClosed;
        public static void RaiseEditorClosedEvent(object sender) => EditorClosed?.Invoke(sender, EventArgs.Empty);
        public static event EventHandler EditorActivated;
        public static void RaiseEditorActivatedEvent(object sender) => EditorActivated?.Invoke(sender, EventArgs.Empty);

        public static Action<Flux.Internal.AegisLockCB> RunAegisDlg { get; set; }
        public static Func<object, object> MakeTooltip { get; set; }
        /// <summary>The unit values are shown in: the engine's default unit until a host with a unit of its own sets both.</summary>
        public static Action<EUnit> SetUIUnit { get; set; } = u => sUIUnit = u;
        public static Func<EUnit> GetUIUnit { get; set; } = () => sUIUnit ?? FX.DefaultUnit;
        static EUnit? sUIUnit;
        public static bool PickingForTooltip { get; set; }
        public static Func<IDisposable> CreateHourGlass { get; set; }
        /// <summary>Lets the host's UI thread run while Flux waits; a host without BA.MainWin sets its own.</summary>
        public static Action MessagePump { get; set; } = BA.PumpMessages;

        public static void Edit(object obj)
        {
            if (obj == null) return;
            // Does the same dispatch as EditModal, but hands it to BA.After instead of running it
            // at once; Any stops at the first edit function that returns true.
            BA.After(1, () => sEditFuncs.Any(a => a(obj)));
        }
        
        public static void EditModal(object obj)
        {
            if (obj == null) return;
            sEditFuncs.Any(a => a(obj));
        }

        public static List<T> GetSelection<T>() where T : class
        {
            var selList = new List<object>();
            if (Selection != null)
            {
                // A list selection is flattened; any other non-null selection counts as one item.
                if (Selection is IList list) foreach (var obj in list) selList.Add(obj);
                else selList.Add(Selection);
            }

            var result = new List<T>();
            foreach (var obj in selList)
            {
                var ok = obj as T;
                if (ok != null)
                {
                    result.Add(ok);
                    continue;
                }

                // Objects that are not T directly are unwrapped when they are VModels whose Obj is
                // a T; all others are dropped.
                if (obj is VModel vm) result.AddNonNull(vm.Obj as T);
            }
            return result;
        }

        public static void Modified(object obj)
        {
            if (obj == null) return;
            // The loop runs backwards so that a sink can Unwatch itself during its callback
            // without any sink being skipped.
            if(sSinksByObj.TryGetValue(obj,out var list)) for (var i = list.Count - 1; i >= 0; i--) list[i].Modified(obj);
            // Looks for a parameterless instance OnHubModified, public or not, and calls it after
            // the sinks have been notified.
            var mthd = obj.GetType().GetMethod("OnHubModified", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Array.Empty<Type>(), null);
            if(mthd != null) mthd.Invoke(obj, BA.NoObjs);
        }

        public static void RegisterEditor(Func<object, bool> editFunc) => sEditFuncs.Add(editFunc);

        public static Action<Action> UIInvoker { get { return mUIInvoker; } set { mUIInvoker = value; } }

        public static void Unwatch(IModifySink sink, object obj = null)
        {
            var objs = new List<object>();
            if (sObjsBySink.TryGetValue(sink, out var ol))
            {
                // With no object given, all of the sink's objects are released; otherwise only
                // that one is.
                if (obj == null) objs.AddRange(ol);
                else objs.Add(obj);
                if (obj != null)
                {
                    ol.Remove(obj);
                    // When the sink's last object goes, obj is cleared so that the whole sink
                    // entry is removed below.
                    if (ol.Count == 0) obj = null;
                }
                if (obj == null) sObjsBySink.Remove(sink);
                foreach (var o in objs)
                {
                    if (sSinksByObj.TryGetValue(o, out var ls))
                    {
                        ls.Remove(sink);
                        if (ls.Count == 0) sSinksByObj.Remove(o);
                    }
                }
            }
        }

        public static void Watch(IModifySink sink, object obj)
        {
            if(obj == null) return;
            // Both maps gain an entry, so a pair watched twice is stored twice: Modified notifies
            // it twice, and each Unwatch removes one copy.
            if (!sObjsBySink.TryGetValue(sink, out var ol0)) sObjsBySink[sink] = ol0 = new List<object>();
            ol0.Add(obj);
            if (!sSinksByObj.TryGetValue(obj, out var ls)) sSinksByObj[obj] = ls = new List<IModifySink>();
            ls.Add(sink);
        }

        public static Action ConfigChanged = () => { };
        public static Func<object[]> EnumOpenParts = Array.Empty<object>;
        public static Func<object, object> APIWrapper;
        public static Action RefreshSheafUI = () => { };
        public static Assembly APIAssembly;
        public static Func<string,string,IList<string>,int,bool,object,int> BigChooser;
        public static Func<string,bool,int> ClosePartByJobID;
        public static Func<string,System.ComponentModel.CancelEventHandler,bool> ConfigureMachine;
        public static Func<BToolList, string> DescribeBToolListFilter;
        public static Action<string> DisplayMessage;
        public static Func<object, int, string> GetPrintable;
        public static Func<string, string> MCBtoTXT;
        public static Action<EDlg, object> RunDialog;
        public static Func<object, string, object> GenerateNC;
        public static Action<object, ETrigger> TriggerExternal;

        static Action<Action> mUIInvoker;
        static readonly List<Func<object, bool>> sEditFuncs = new List<Func<object, bool>>();
        static readonly Dictionary<object, List<IModifySink>> sSinksByObj = new Dictionary<object, List<IModifySink>>();
        static readonly Dictionary<IModifySink, List<object>> sObjsBySink = new Dictionary<IModifySink, List<object>>();
    }
