/*
 * Wraps one Flux.LayPart and exposes values from its part's drawing, cutting technology and info.
 * Properties tagged with Rep carry an EGTag, and some also set AutoInclude and a Width. Everything
 * reads live from the wrapped object, except the picture, which is created once and cached.
 */
using System;
using Flux;

namespace Flux.API
{
    public class LayPart
    {
        internal readonly Flux.LayPart Q;
        internal LayPart(Flux.LayPart lp) => Q = lp;
        public override string ToString() => Q.ToString();
        public override int GetHashCode() => Q.GetHashCode();
        public override bool Equals(object obj) => obj is LayPart a && a.Q.Equals(Q);

        [Rep(EGTag.Area)]
        public double Area => Q.Part.Dwg.Area;

        [Rep(EGTag.CutLength)]
        public double CutLength => Q.Part.CutTech.CutLength;

        [Rep(EGTag.FileName)]
        public string FileName => Q.Part.Info.FileName;

        public int Index => Q.Index;

        /// <summary>
        /// One-based display number taken from the zero-based Index, so Index 0 shows as No 1.
        /// </summary>
        [Rep(EGTag.No, AutoInclude = true, Width = 10)]
        public int No => Q.Index + 1;

        [Rep(EGTag.Name, AutoInclude = true, Width = 120)]
        public string Name => Q.Part.Info.Name;

        public Part Part => Flux.API.Part.Wrap(Q.Part);

        [Rep(EGTag.PartInfo)]
        public PartInfo PartInfo => Flux.API.PartInfo.Wrap(Q.Part.Info);

        [Rep(EGTag.PierceCount)]
        public int PierceCount => Q.Part.CutTech.GetPierceCount();

        /// <summary>
        /// Divides by 1000 times Quantity to give seconds per single piece. For example, 90000 with
        /// Quantity 3 gives 30 seconds. With Quantity 0 the division yields infinity or NaN, and
        /// TimeSpan.FromSeconds throws.
        /// </summary>
        [Rep(EGTag.ProcTime)]
        public TimeSpan ProcessingTime => TimeSpan.FromSeconds(Q.ProcessingTime / (1000.0 * Q.Quantity));

        [Rep(EGTag.Quantity, AutoInclude = true, Width = 40)]
        public int Quantity => Q.Quantity;

        [Rep(EGTag.Size, AutoInclude = true, Width = 60)]
        public Size2 Size => new Size2(Q.Part.Dwg.Size);

        [Rep(EGTag.Weight, AutoInclude = true, Width = 40)]
        public double Weight => Q.Part.Info.Weight;

        /// <summary>
        /// Built on the first read and then reused. LayIndex is set from this part's Index, and
        /// auxiliary rendering is turned off.
        /// </summary>
        PartDwgPicture mPicture;
        [Rep(EGTag.Picture)]
        PartDwgPicture Picture => mPicture ?? (mPicture = new PartDwgPicture(Q.Part)
        {
            LayIndex = Index,
            RenderAuxiliary = false
        });
    }
}
