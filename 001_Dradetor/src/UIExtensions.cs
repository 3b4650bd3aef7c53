using System.Windows;
using System.Windows.Interop;

namespace Dradetor
{
    public static class WindowExtensions
    {
        /// <summary>The Windows handle of the window (0 before it is shown).</summary>
        public static nint GetHandle(this Window w) => w == null ? 0 : new WindowInteropHelper(w).Handle;
    }

    public partial class PX
    {
        /// <summary>A window that still has its handle (open, maybe hidden).</summary>
        static bool IsWindowLive(Window w) => w != null && new WindowInteropHelper(w).Handle != IntPtr.Zero;
    }

    public static partial class XLator
    {
        /// <summary>The tooltip text of an enum value ("Type.Value.Tip"), else its plain text.</summary>
        public static string XLTip(Enum e)
        {
            var key = e.GetType().Name + "." + e + ".Tip";
            var s = XL(key);
            return string.IsNullOrEmpty(s) || s == key ? XL(e) : s;
        }
    }

    public static partial class UnitExtensions
    {
        public static double ToUnit(this double a, EUnit? unit, int decimals = -1) => ((float)a).ToUnit(unit, decimals);
        /// <summary>The length in the current unit, with the unit.</summary>
        public static string ToSWithUnit(this float a) => ((double)a).ToSWithUnit();
    }

    public static partial class DoubleExtensions
    {
        /// <summary>The length in the current unit, with the unit.</summary>
        public static string ToSWithUnit(this double a) => a.ToSWithUnit(PX.Env.Unit);
    }

    public static class WeightExtensions
    {
        /// <summary>The weight (kg) in the current unit, with the unit.</summary>
        public static string ToWtUnitS(this double kg, int decimals = -1) => $"{kg.ToWtUnit(decimals)} {(PX.Env.Unit == EUnit.Imperial ? "lb" : "kg")}";
    }

    public static class RemnantExtensions
    {
        /// <summary>A remnant (left over from a cut sheet) rather than a full stock sheet.</summary>
        public static bool IsRemnant(this Sheet s) => s != null && s.Flags.HasFlag(EMtlFlag.Remnant);
        /// <summary>The name of the layout the remnant was cut from.</summary>
        public static string GetLayoutName(this Remnant r) => r.LayoutID.IsNil() ? "" : DB.FetchOne<Layout>(r.LayoutID)?.Name;
    }

    public static partial class Local
    {
        /// <summary>The url of the document's main content.</summary>
        public static string GetUrl(this Document doc) => "_";
    }

    public static partial class DB
    {
        /// <summary>The row version of the stored content of the document (main content without url).</summary>
        public static ulong GetContentRV(this Document doc, string url = null) => GetContentRV(doc.ID, doc.RevisionID, url ?? doc.GetUrl());

        /// <summary>The row version of a document.</summary>
        public static ulong GetRV(Id id) => GetRV<Document>(id);

        /// <summary>Whether the current user may change the item (nobody else has it checked out).</summary>
        public static bool CanReadWrite(this IWorkItem item, bool warn = true) => item != null && new[] { item }.CanReadWrite();

        /// <summary>Loads one document by ID.</summary>
        public static T Load<T>(Id id) where T : Document => Fetch<T>(new[] { id }).FirstOrDefault();

        /// <summary>Loads one document by ID at the given revision; -1 is the current one.</summary>
        public static T Load<T>(Id id, short revision) where T : Document
        {
            var doc = Load<T>(id);
            return revision < 0 || doc?.RevisionID == revision ? doc : null;
        }
    }
}
