/*
 * Represents one placement of a nesting part: the part rotated by an angle at an origin point,
 * optionally repeated as a grid of Cols by Rows copies spaced by column and row pitch. Bounds,
 * copy positions and quantity are all derived from these fields. Shift moves the origin, and
 * PrepToSaveTestResults rounds the stored values.
 */
using System;
using System.Collections.Generic;

namespace Flux
{
    public class NestInsert
    {

        public enum EKind
        {
            Default,
            Single,
            Pair,
            Filler,
            RectArray
        }

        private NestPart mPart;
        private Point2 mPt0;
        private double mAngle;
        [AuDefault(1)] private int mCols = 1;
        private double mColPitch;
        private float mCommonlineLength;
        [AuDefault(1)] private int mRows = 1;
        private double mRowPitch;
        private EKind mKind;

        /// <summary>
        /// Leaves the grid at one column and one row with zero pitches and zero commonline length,
        /// so it describes a single copy.
        /// </summary>
        public NestInsert(NestPart part, Point2 pt, double angle, EKind kind, bool mirror = false)
        {
            mPt0 = pt;
            mAngle = angle;
            mPart = part;
            mKind = kind;
            Mirrored = mirror;
        }

        /// <summary>
        /// Mirrored is not set here, so it stays false.
        /// </summary>
        public NestInsert(NestPart part, Point2 pt, double angle, int cols, double colPitch, int rows, double rowPitch, EKind kind, float cellCommonlineLength)
        {
            mPart = part;
            mPt0 = pt;
            mAngle = angle;
            mCols = cols;
            mColPitch = colPitch;
            mRows = rows;
            mRowPitch = rowPitch;
            mKind = kind;
            // Stores the total for all cells, not the per-cell value: for example, 2.5 per cell
            // with 3 columns and 2 rows gives 15.
            mCommonlineLength = cellCommonlineLength * cols * rows;
        }

        private NestInsert() { }

        /// <summary>
        /// Takes the rotated part bound at Pt0 and widens only XMax and YMax by the extra copies:
        /// for example, 3 columns at pitch 10 add 20 to XMax.
        /// </summary>
        internal Bound2 GetBound()
        {
            var b = Part.GetRotatedBound(mAngle).Translated(Pt0.X, Pt0.Y);
            if (Cols > 1) b.XMax += (float)((Cols - 1) * ColPitch);
            if (Rows > 1) b.YMax += (float)((Rows - 1) * RowPitch);
            return b;
        }

        public bool Mirrored { get; set; }

        public NestPart Part => mPart;
        public Point2 Pt0 => mPt0;

        public IEnumerable<Vector2> Pts
        {
            get
            {
                // Rows form the outer loop, so points come out row by row, Cols times Rows in all,
                // matching Qty.
                for (int row = 0; row < mRows; row++)
                    for (int col = 0; col < mCols; col++)
                        yield return new Vector2(mPt0.X + (col * mColPitch), mPt0.Y + (row * mRowPitch));
            }
        }
        public double Angle => mAngle;
        public int Cols => mCols;
        public double ColPitch => mColPitch;
        public float CommonlineLength => mCommonlineLength;
        public int Qty => mCols * mRows;
        public int Rows => mRows;
        public double RowPitch => mRowPitch;
        public EKind Kind => mKind;

        internal void PrepToSaveTestResults()
        {
            // A pitch is meaningless with a single row or column, so it is zeroed before rounding.
            if (mRows == 1) mRowPitch = 0;
            if (mCols == 1) mColPitch = 0;
            mRowPitch = Math.Round(mRowPitch, 3);
            mColPitch = Math.Round(mColPitch, 3);
            mAngle = Math.Round(mAngle, 4);
            mPt0 = mPt0.Round(3);
        }

        internal void Shift(double x, double y)
        {
            mPt0 = mPt0.Move(x, y);
        }
    }

}
