/*
 * Finds which closed shapes lie inside which, using a sweep-line scanner. Each shape becomes one
 * edge from its bounding box with the axes swapped: x = YMin, spanning y from XMin to XMax. When
 * an edge enters, OnEntering tests it against the shapes of the active edges according to the
 * current mode. The three entry points share one instance per thread and reset it before loading.
 * Contours are scanned twice, first for nesting and then for collisions with edges widened by the
 * route allowance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

public partial class FlatArranger
{
    internal sealed class TopologyComputer : Scanner<TopologyComputer.IEdge>
    {
        public class IEdge : Edge
        {
            /// <summary>
            /// Index into the list that matches the current mode.
            /// </summary>
            public readonly int EntIndex;
            public IEdge(Segment sd, int entIndex) : base(sd)
            {
                EntIndex = entIndex;
            }
        }

        /// <summary>
        /// Thread static, so each thread reuses its own instance and never shares mode or lists
        /// with another thread.
        /// </summary>
        [ThreadStatic]
        static TopologyComputer? It;

        public static void ComputeTopology(IEnumerable<CutEntity> ents)
        {
            It ??= new TopologyComputer();
            It.Compute(ents);
        }

        public static void ComputeTopology(IEnumerable<Layout.PartCity> cities)
        {
            It ??= new TopologyComputer();
            It.Compute(cities);
        }

        public static void ComputeTopology(IEnumerable<IStepCollection.Contour> contours)
        {
            It ??= new TopologyComputer();
            It.Compute(contours);
        }

        enum EMode
        {
            CutEntity,
            PartCity,
            ContourInners,
            ContourCollision
        }

        EMode mMode;
        List<CutEntity> mEnts = [];
        List<Layout.PartCity> mCities = [];
        List<IStepCollection.Contour> mContours = [];

        TopologyComputer() : base(false)
        {
            // Only entry events are needed, so intersection checks between edges are turned off.
            IntersectionChecks = false;
        }

        protected override void OnEntering(IEdge edge)
        {
            if (mMode == EMode.PartCity)
            {
                var city = mCities[edge.EntIndex];
                foreach (var actEdge in Active)
                {
                    var otherCity = mCities[actEdge.EntIndex];
                    if (otherCity.CheckAndAddInner(city))
                        return;
                }
            }
            else if (mMode == EMode.CutEntity)
            {
                var ent = mEnts[edge.EntIndex];
                foreach (var actEdge in Active)
                {
                    var otherEnt = mEnts[actEdge.EntIndex];
                    // Only top-level closed cut entities can become outers. A larger-set flag is
                    // passed once there are more than 100 entities, and the search stops at the
                    // first accepting outer.
                    if (otherEnt.Outer == null && otherEnt.IsClosedPline && otherEnt.IsCut &&
                        otherEnt.CheckAndAddInner(ent, mEnts.Count > 100))
                        return;
                }
            }
            else if (mMode == EMode.ContourInners)
            {
                var city = mContours[edge.EntIndex];
                foreach (var actEdge in Active)
                {
                    var otherCity = mContours[actEdge.EntIndex];
                    if (otherCity.CheckAndAddInner(city))
                        return;
                }
            }
            else if (mMode == EMode.ContourCollision)
            {
                var city = mContours[edge.EntIndex];
                foreach (var actEdge in Active)
                {
                    var otherCity = mContours[actEdge.EntIndex];
                    // Collision mode has no early exit: every active contour is checked.
                    otherCity.CheckCollision(city, mHeadSpace);
                }
            }
        }

        private void Compute(IEnumerable<CutEntity> ents)
        {
            Reset();
            mEnts.Clear();
            mMode = EMode.CutEntity;
            // Only top-level entities are scanned. Their bound comes from the original plines
            // moved by the entity's Xfm.
            foreach (var ent in ents.Where(a => a.Outer == null))
            {
                var bd = ent.OriginalPlines.GetBound() * ent.Xfm;
                Add(new IEdge(new Segment(new Point2(bd.YMin, bd.XMin), new Point2(bd.YMin, bd.XMax)), mEnts.Count));
                mEnts.Add(ent);
            }

            RunScan();
        }

        private void Compute(IEnumerable<Layout.PartCity> cities)
        {
            Reset();
            mCities.Clear();
            mMode = EMode.PartCity;
            foreach (var city in cities)
            {
                var bd = city.Pcmt.GetBound();
                Add(new IEdge(new Segment(new Point2(bd.YMin, bd.XMin), new Point2(bd.YMin, bd.XMax)), mCities.Count));
                mCities.Add(city);
            }

            RunScan();
        }

        private double mHeadSpace;

        private void Compute(IEnumerable<IStepCollection.Contour> contours)
        {
            // Empty input returns before the allowance is read from the first contour's config.
            if (!contours.Any()) return;
            mHeadSpace = contours.First().Tech.Config.SettingsLaserSeq.RouteAllowanceTipping;
            for (int i = 0; i < 2; i++)
            {
                Reset();
                mContours.Clear();
                mMode = i == 0 ? EMode.ContourInners : EMode.ContourCollision;
                foreach (var ct in contours)
                {
                    var bd = ct.E2P.Pline.Bound;
                    if (i == 0)
                        Add(new IEdge(new Segment(new Point2(bd.YMin, bd.XMin), new Point2(bd.YMin, bd.XMax)), mContours.Count));
                    else
                        Add(new IEdge(
                            new Segment(new Point2(bd.YMin, bd.XMin - mHeadSpace / 2), new Point2(bd.YMin, bd.XMax + mHeadSpace / 2)),
                            mContours.Count));
                    mContours.Add(ct);
                }
                RunScan();
            }
        }
    }
}
