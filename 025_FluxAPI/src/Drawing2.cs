/*
 * Exposes an internal drawing to API callers by forwarding every call to the wrapped Flux.Drawing2
 * held in Q. Values are converted between API and inner types (Pline, Color32, Bound2, Size2) on
 * the way in and out. Equality and hashing go through the wrapped object, so two wrappers over the
 * same drawing compare equal. DXF and GEO export take metadata from the owning part when there is
 * one, and otherwise from FX.MakeIOKeys. E2Pline wraps a single polyline entity in the same way.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Flux.Options;
using static Flux.Geo;
using System.IO;

namespace Flux.API
{
    public class Drawing2
    {
        /// <summary>
        /// The wrapped drawing, which every member reads or edits. Changes made here are seen by
        /// any other wrapper holding the same inner object.
        /// </summary>
        internal readonly Flux.Drawing2 Q;
        public Drawing2() => Q = new Flux.Drawing2();

        /// <summary>
        /// Each enumeration builds new Entity2 wrappers, so compare them with Equals, not by
        /// reference.
        /// </summary>
        public IEnumerable<Entity2> Entities => Q.Entities.Select(Entity2.Wrap);

        /// <summary>
        /// Created on the first read of FlatPicture and then reused. It is built from Q.Owner,
        /// which can be null when the drawing has no owning part.
        /// </summary>
        PartDwgPicture mFlatPicture;
        [Rep(EGTag.Picture)]
        IPictureSource FlatPicture => mFlatPicture ?? (mFlatPicture = new PartDwgPicture(Q.Owner));

		public void AddEntity(Entity2 entity) => Q.Entities.Add(entity.Q);
        
        public void RemoveEntity(Entity2 entity) => Q.Entities.Remove(entity.Q);
        
        /// <summary>
        /// Each call makes a new Layer2 from the given name and color for the new entity.
        /// </summary>
        public void AddPline(Pline p, string name, Color32 color)
            => Q.Entities.Add(new Flux.E2Pline(p.Q) { Layer = new Flux.Layer2(name, color.Q) });
        
        public Figure GetThumbnail(int cx, int cy, Color32 bgrd)
        {
            // The using declaration keeps the hidden panel alive until the method returns, so it
            // exists for the whole render.
            using var _ = new HiddenLuxPanel();
            // Pads the bound by one twentieth of its diagonal. For example, a diagonal of 500
            // inflates the bound by 25.
            var bnd = Q.Bound.InflatedL(Q.Bound.Diagonal / 20);
            var scene = new Flux.Scene(new DrawingVM(Q, false) { Skin = EPartView.DrawingThumbnail }, bnd)
            { BgrdColor = bgrd.Q };
            var fig = Flux.Lux.RenderToFigure(scene, new Flux.NPoint2(cx, cy), false);
            return new Figure(fig);
        }

        public void ReplacePline(Pline rmv, Pline add, string name, Color32 color)
        {
            // Matches on the inner Pline reference. If rmv is not in the drawing, the method
            // returns without changing anything or raising an error.
            var E2PlnRemove = Q.E2Plines.FirstOrDefault(x => x.Pline == rmv.Q);
            if (E2PlnRemove == null) return;
            var E2PlnAdd = new Flux.E2Pline(add.Q) { Layer = new Flux.Layer2(name, color.Q) };
            Q.Replace(E2PlnRemove, E2PlnAdd);
        }

        public void SaveDXF(string file)
        {
            Dictionary<string, object> info;
            // With an owner, GetInfo fills the header metadata. Without one, the writer gets
            // FX.MakeIOKeys instead.
            if (Q.Owner is not null) Q.Owner.GetInfo(out info);
            else info = FX.MakeIOKeys;
            Flux.DXFWriter.Save(Q, file, Flux.EUnit.MM, info);
        }

        public void SaveGEO(string file)
        {
            Dictionary<string, object> info;
            if (Q.Owner is not null) Q.Owner.GetInfo(out info);
            else info = FX.MakeIOKeys;
            GEOWriter.Save(Q, file, info);
        }

        protected internal Drawing2(Flux.Drawing2 q) => Q = q;

        /// <summary>
        /// Returns null for a null inner drawing, so absent values pass straight through.
        /// </summary>
        internal static Drawing2 Wrap(Flux.Drawing2 q) => q is null ? null : new Drawing2(q);
        
        public override string ToString() => Q.ToString();
        
        public override int GetHashCode() => Q.GetHashCode();
        
        public override bool Equals(object obj) => obj is Drawing2 a && a.Q.Equals(Q);

        [Rep(EGTag.Area)]
        public double Area => Q.Area;

        [Rep(EGTag.Bends)]
        public int Bends => Q.Bends;

        public Bound2 Bound => new Bound2(Q.Bound);

        public bool HasBevelCut => Q.HasBevelCut;
        
        [Rep(EGTag.Size)]
        public Size2 Size => new Size2(Q.Size);

        public void RotateHorizontal(bool afterImport = false) => Q.RotateHorizontal(afterImport);

        public void SaveMMF(Stream stm) => Q.SaveMMF(stm);

        /// <summary>
        /// epline may be null, in which case null is passed to the inner ToBendLine.
        /// </summary>
        public E2Bendline ToBendLine(E2Pline epline, int segNum) => E2Bendline.Wrap(Q.ToBendLine(epline?.Q2, segNum));
    }

    public class E2Pline : Entity2
    {
        /// <summary>
        /// Holds the same object the base class keeps as Q, typed so that Pline can be read without
        /// a cast.
        /// </summary>
        internal readonly Flux.E2Pline Q2;
        public Pline Pline => new Pline(Q2.Pline);
        protected internal E2Pline(Flux.E2Pline q) : base(q) => Q2 = q;
        internal static E2Pline Wrap(Flux.E2Pline q) => q is null ? null : new E2Pline(q);
        
        public override string ToString() => Q2.ToString();
        
        public override int GetHashCode() => Q2.GetHashCode();
        
        /// <summary>
        /// Compares the base Q fields, which reference the same objects as Q2.
        /// </summary>
        public override bool Equals(object obj) => obj is E2Pline a && a.Q.Equals(Q);

        /// <summary>
        /// A null p reaches the inner constructor as a null pline.
        /// </summary>
        public E2Pline(Pline p) : this(new Flux.E2Pline(p?.Q)) { }
    }
}
