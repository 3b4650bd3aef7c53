/*
 * Holds an immutable position along the ram's stroke, tagged with its phase, which element it
 * belongs to, and whether it is absolute, relative or parked. The With methods copy the position
 * and its coordinate kind while swapping the tags.
 */
using System;
using System.Runtime.Serialization.Json;
using Flux;
using Ent = System.UInt16;
using Vector3 = System.Windows.Media.Media3D.Vector3D;
using Point3 = System.Windows.Media.Media3D.Point3D;
using Quaternion = System.Windows.Media.Media3D.Quaternion;
using Bound2 = System.Windows.Rect;
using System.Windows.Media.Media3D;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Flux
{
    // Represent a location along the ram's stroke
    public readonly struct LCBPos
    {
        public readonly float X;
        public readonly ELCBPhase Phase;
        public readonly ELCBWhich Which;
        public readonly ECoord Coord;
        public enum ECoord : byte
        {
            Absolute,
            Relative,
            Park,
        };
        /// <summary>
        /// The double input is narrowed to float, so X keeps only single precision.
        /// </summary>
        public LCBPos(double x, ELCBPhase phase, ELCBWhich which, ECoord coord) { this.X = (float)x; this.Phase = phase; this.Which = which; this.Coord = coord; }
        public LCBPos With(ELCBPhase phase) { return new LCBPos(this.X, phase, this.Which, this.Coord); }
        public LCBPos With(ELCBPhase phase, ELCBWhich which) { return new LCBPos(this.X, phase, which, this.Coord); }
        public override string ToString() { return $"{Which}/{Phase} = {X} {Coord}"; }
        /// <summary>
        /// True only for Advance, Stroke or Return phases that are not Park; for example, Stroke
        /// with Park gives false.
        /// </summary>
        public bool IsMeasure { get { switch (Phase) { case ELCBPhase.Advance: case ELCBPhase.Stroke: case ELCBPhase.Return: return Coord != ECoord.Park; default: return false; } } }
    };
}
