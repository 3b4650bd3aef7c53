/*
 * Evaluates B-spline basis functions for a knot vector and control point count, with the degree
 * implied as knots minus points minus one. ComputeBasis finds the span holding t and writes the
 * Degree + 1 nonzero values into _N, caching the last t. PostLoad sizes the work arrays and must
 * run after Knot and the point count are set.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Flux
{
    public class SplineImp
    {
        int _nCache;
        public double[] _N;
        public double[] Knot;
        public double StartT, EndT;
        private double[] _left;
        private double[] _right;
        private double _tCache = Double.NaN;
        private int mPts;

        private SplineImp() { }
        
        public SplineImp(int cPoints, IEnumerable<double> knot, double fStartT = double.NaN, double fEndT = double.NaN)
        {
            Knot = knot.ToArray();
            mPts = cPoints;

            // Equal bounds mean no bounds; otherwise each bound is clamped into the knot range.
            if(fStartT.EQ(fEndT))
                fStartT = fEndT = double.NaN;
            StartT = double.IsNaN(fStartT) ? Knot[0] : Math.Max(fStartT, Knot[0]);
            EndT = double.IsNaN(fEndT) ? Knot.Final() : Math.Min(fEndT, Knot.Final());
            PostLoad();
        }

        /// <summary>
        /// Returns span k, after which _N[0..Degree] weight control points k - Degree to k. For
        /// degree 1, knots {0,0,1,2,2} and t = 0.5, the search settles on k = 1 and _N becomes
        /// {0.5, 0.5}.
        /// </summary>
        public int ComputeBasis(double t)
        {
            if (t == _tCache)
                return _nCache;
            int m=mPts-1;
            int k, i, n;

            // A t at or beyond the end knot uses the last span.
            if (t >= Knot[m+1])
            {
                k = m;
            }
            else
            {
                int low=Degree;
                int high=m+1;
                k=(low+high)/2;
                while (t < Knot[k] || t >= Knot[k+1])
                {
                    if (t < Knot[k])
                        high = k;
                    else
                        low=k;
                    k=(high+low)/2;
                    if (high == low)
                        break;
                }
            }

            _N[0] = 1.0;
            n = Degree;

            for (int j=1; j<=n; j++)
            {
                _left[j]=t-Knot[k+1-j];
                _right[j]=Knot[k+j]-t;
                double saved=0.0;
                for (int r=0; r < j; r++)
                {
                    double temp = _N[r]/(_right[r+1]+_left[j-r]);
                    _N[r] = saved+_right[r+1]*temp;
                    saved = _left[j-r]*temp;
                }
                _N[j] = saved;
            }
            _tCache = t;
            _nCache = k;
            return k;
        }

        [PostLoad]
        void PostLoad()
        {
            _N = new double[Degree + 1];
            _tCache = Double.NaN;
            _left = new double[_N.Length];
            _right = new double[_N.Length];
        }

        public int Degree => Knot.Length - mPts - 1;
        public int CPts => mPts;
    }
}
