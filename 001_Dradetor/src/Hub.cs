using System.ComponentModel;
using System.Windows.Data;

namespace Dradetor
{
    /// <summary>
    /// Keys held with a mouse action.
    /// </summary>
    [Flags]
    public enum EModifiers { None = 0, Shift = 1, Ctrl = 2 }

    /// <summary>
    /// Where the library reaches the user interface: the selection, progress meters, editors,
    /// rendering, converters and report makers. The UI plugs its functions in; without a UI the
    /// defaults do the plain work (a meter that only counts, no editor, no rendering).
    /// </summary>
    public static class Hub
    {
        static object sSelection;
        static readonly List<Func<object, bool>> sEditFuncs = new List<Func<object, bool>>();
        static readonly List<IReportMaker> sReportMakers = new List<IReportMaker>();

        public static event EventHandler SelectionChanged;
        public static event EventHandler SelectionUnchanged;

        /// <summary>The selected object (or list of objects).</summary>
        public static object Selection
        {
            get => sSelection;
            set
            {
                if (Equals(sSelection, value))
                {
                    SelectionUnchanged?.Invoke(null, EventArgs.Empty);
                    return;
                }
                sSelection = value;
                SelectionChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        /// <summary>The object being edited.</summary>
        public static object Active { get; set; }

        /// <summary>The keys held with the current mouse action.</summary>
        public static EModifiers Modifiers { get; set; }

        /// <summary>
        /// Selects the objects: with Ctrl held they are added to the selection, else they replace it.
        /// </summary>
        public static void SetSelection(IEnumerable<object> objs, EModifiers mods = EModifiers.None)
        {
            var list = objs?.ToList() ?? new List<object>();
            if (mods.HasFlag(EModifiers.Ctrl) && sSelection is IList<object> cur)
                Selection = cur.Concat(list).Distinct().ToList();
            else
                Selection = list.Count == 0 ? null : list.Count == 1 ? list[0] : list;
        }

        /// <summary>Selects one object (see <see cref="SetSelection(IEnumerable{object}, EModifiers)"/>).</summary>
        public static void SetSelection(object obj, EModifiers mods = EModifiers.None)
            => SetSelection(obj == null ? null : new[] { obj }, mods);

        #region UI functions
        public static Func<object, object> MakeTooltip { get; set; }
        public static Action<int, Action> AfterDelegate { get; set; }
        public static Func<object, NPoint2, ERender, object, object> ContentRenderer { get; set; }
        public static Action<Action> UIInvoker { get; set; }
        public static Func<EUserOp, string, User> UserOpFunc { get; set; }
        public static Func<ESemantics, IValueConverter> GetConverterFunc { get; set; }
        public static Func<IProgressMeter, bool, IProgressMeter> ShowProgressFunc { get; set; }
        public static Action<string> TerminateApp { get; set; }
        #endregion

        /// <summary>Runs the user operation (log in, add or edit a user...) through the UI.</summary>
        public static User DoUserOp(EUserOp op, string login) => UserOpFunc?.Invoke(op, login);

        /// <summary>The converter that shows values of the given meaning, or null.</summary>
        public static IValueConverter GetConverter(ESemantics sem) => GetConverterFunc?.Invoke(sem);

        /// <summary>
        /// Shows a progress meter (the given one, or a new one) and returns it; without a UI the
        /// meter only counts.
        /// </summary>
        public static IProgressMeter SetProgress(IProgressMeter meter = null, bool modal = false)
            => ShowProgressFunc?.Invoke(meter, modal) ?? meter ?? new CountingMeter();

        #region Editors
        public static void RegisterEditor(Func<object, bool> editFunc)
        {
            lock (sEditFuncs)
                sEditFuncs.Add(editFunc);
        }

        public static bool CanEdit(object obj)
        {
            lock (sEditFuncs)
                return obj != null && sEditFuncs.Count > 0;
        }

        /// <summary>Opens the object in the first editor that takes it.</summary>
        public static bool Edit(object obj, EditOption option = EditOption.None)
        {
            if (obj == null)
                return false;
            Func<object, bool>[] funcs;
            lock (sEditFuncs)
                funcs = sEditFuncs.ToArray();
            Active = obj;
            foreach (var f in funcs)
                if (f(option == EditOption.None ? obj : Tuple.Create(obj, option)) || (option != EditOption.None && f(obj)))
                    return true;
            return false;
        }

        public static event EventHandler<object> ObjModified;

        /// <summary>Tells the UI that the object changed.</summary>
        public static void Modified(object obj) => ObjModified?.Invoke(null, obj);
        #endregion

        #region Reports and rendering
        public static void RegisterReportMakers(IReportMaker maker)
        {
            lock (sReportMakers)
                if (!sReportMakers.Any(x => x.GetType() == maker.GetType()))
                    sReportMakers.Add(maker);
        }

        /// <summary>The report makers that can make a report of the object.</summary>
        public static IEnumerable<IReportMaker> GetReportMakers(object obj)
        {
            lock (sReportMakers)
                return sReportMakers.Where(x => x.CanMakeReport(obj)).ToList();
        }

        /// <summary>A picture of the object at the given size, drawn by the UI (null without one).</summary>
        public static Figure RenderToFigure(object obj, NPoint2 size, object args = null, bool smaller = false)
            => ContentRenderer?.Invoke(obj, size, ERender.Figure | (smaller ? ERender.SmallerSize : 0), args) as Figure;

        /// <summary>The object drawn by the UI as the flags ask (a figure, or a list of figures for an animation), or null.</summary>
        public static object Render(object obj, NPoint2 size, ERender flags, object args = null)
            => ContentRenderer?.Invoke(obj, size, flags, args);

        /// <summary>The frames of the object's animation (bending or cutting on the machine), or null.</summary>
        public static IList<Figure> RenderAnimationFigures(object obj, NPoint2 size, Machine mac, bool lastFrameOnly = false)
            => ContentRenderer?.Invoke(obj, size, ERender.AnimationFigure | (lastFrameOnly ? ERender.LastFrame : 0), mac) as IList<Figure>;
        #endregion

        /// <summary>
        /// A progress meter that only counts and can be cancelled.
        /// </summary>
        sealed class CountingMeter : IProgressMeter
        {
            readonly CancellationTokenSource mCts = new CancellationTokenSource();
            int mValue;

            public event PropertyChangedEventHandler PropertyChanged;

            public CancellationToken CT => mCts.Token;
            public int Value { get => mValue; set { mValue = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value))); } }
            public int Maximum { get; set; }
            public bool IsIndeterminate { get; set; }
            public bool IsOpen { get; set; } = true;
            public bool Cancellable { get; set; }
            public string Prompt { set { } }

            public bool Cancel(bool iExec)
            {
                if (iExec)
                    mCts.Cancel();
                return true;
            }

            public void Report(int value) => Value += value;

            public void Dispose()
            {
                IsOpen = false;
                mCts.Dispose();
            }
        }
    }
}
