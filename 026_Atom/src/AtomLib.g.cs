using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
namespace Atom
{
  #region Types
    #region Type: Atom.MathUtil
    public static class MathUtil
    {
        #region InnerType: Atom.MathUtil.ParabolicCurve
        public class ParabolicCurve
        {
            private double mA = 0;
            private double mB = 0;
            private double mC = 0;

            #region Method: FitParabola
            public void FitParabola(List<PointF> pts)
            {
        double sy = 0;
        double n = pts.Count;
        double sx = 0;
        double sxx = 0;
        double sxy = 0;
        double sxxx = 0;
        double sxxy = 0;
        double sxxxx = 0;
        foreach (PointF p in pts)
        {
            sy += p.Y;
            sx += p.X;
            sxx += p.X * p.X;
            sxy += p.X * p.Y;
            sxxx += p.X * p.X * p.X;
            sxxy += p.X * p.X * p.Y;
            sxxxx += p.X * p.X * p.X * p.X;
        }
        Matrix3 m = new Matrix3() { M11 = n, M12 = sx, M13 = sxx, M21 = sx, M22 = sxx, M23 = sxxx, M31 = sxx, M32 = sxxx, M33 = sxxxx };
        Matrix3 inv = m.GetInverse();
        mC = inv.M11 * sy + inv.M12 * sxy + inv.M13 * sxxy;
        mB = inv.M21 * sy + inv.M22 * sxy + inv.M23 * sxxy;
        mA = inv.M31 * sy + inv.M32 * sxy + inv.M33 * sxxy;
            }
            #endregion
            #region Property: A
            public double A
            {
                get { return mA; }
            }
            #endregion
            #region Property: B
            public double B
            {
                get { return mB; }
            }
            #endregion
            #region Property: C
            public double C
            {
                get { return mC; }
            }
            #endregion
            #region Property: MaxMin
            public PointF MaxMin
            {
                get
                {
                float x = (float)(-mB / (2 * mA));
        float y = (float)(mC - (mB * mB) / (4 * mA));
        return new PointF(x, y);
                }
            }
            #endregion
            #region Property: IsMaxima
            public bool IsMaxima
            {
                get { return (A < 0); }
            }
            #endregion
            #region Method: GetY
            public double GetY(double x)
            {
                return ((mA * x) * x) + (mB * x) + mC;
            }
            #endregion
            #region Method: GetPoints
            public List<PointF> GetPoints(double startx, double endx, int intervals)
            {
        List<PointF> ret = new List<PointF>();
        if (intervals > 0)
        {
            double sx = Math.Min(startx, endx);
            double ex = Math.Max(startx, endx);
            double ix = (ex - sx) / intervals;
            if (!(ix > 0))
            {
                ret.Add(new PointF((float)sx, (float)GetY(sx)));
                return ret;
            }
            for (double x = sx; x <= ex; x += ix)
                ret.Add(new PointF((float)x, (float)GetY((double)x)));
        }
        return ret;
            }
            #endregion

            public ParabolicCurve()
            {
            }
        }
        #endregion
        #region InnerType: Atom.MathUtil.Matrix3
        private class Matrix3
        {
            public double M11;
            public double M12;
            public double M13;
            public double M21;
            public double M22;
            public double M23;
            public double M31;
            public double M32;
            public double M33;

            #region Property: Determinant
            public double Determinant
            {
                get
                {
                return ((M11 * ((M22 * M33) - (M32 * M23))) + ((M12 * ((M23 * M31) - (M33 * M21))) + (M13 * ((M21 * M32) - (M31 * M22)))));
                }
            }
            #endregion
            #region Method: GetInverse
            public Matrix3 GetInverse()
            {
                var ret__ = new Matrix3();
                var det__ = Determinant;
                ret__.M11 = ((M22 * M33) - (M32 * M23)) / det__;
                ret__.M12 = -((M12 * M33) - (M32 * M13)) / det__;
                ret__.M13 = ((M12 * M23) - (M22 * M13)) / det__;
                ret__.M21 = -((M21 * M33) - (M31 * M23)) / det__;
                ret__.M22 = ((M11 * M33) - (M31 * M13)) / det__;
                ret__.M23 = -((M11 * M23) - (M21 * M13)) / det__;
                ret__.M31 = ((M21 * M32) - (M31 * M22)) / det__;
                ret__.M32 = -((M11 * M32) - (M31 * M12)) / det__;
                ret__.M33 = ((M11 * M22) - (M21 * M12)) / det__;
                return ret__;
            }
            #endregion

            public Matrix3()
            {
            }
        }
        #endregion
    }
    #endregion
    #region Type: Atom.IAction
    public interface IAction
    {
        string Description { get; }
        void Undo();
        void Redo();
        UndoRedoWatcher Watcher { get; set; }
    }
    #endregion
    #region Type: Atom.IBinaryExpr
    public interface IBinaryExpr : IExpr
    {
        IExpr Left { get; }
        IExpr Right { get; }
    }
    #endregion
    #region Type: Atom.IDirtyable
    public interface IDirtyable
    {
        event Action<IDirtyable> OnIsDirtyChanged;
        bool IsDirty { get; set; }
    }
    #endregion
    #region Type: Atom.IExpr
    public interface IExpr
    {
        object Payload { get; }
        int Precedence { get; }
    }
    #endregion
    #region Type: Atom.IOperandExpr
    public interface IOperandExpr : IExpr
    {
        bool IsValue { get; }
    }
    #endregion
    #region Type: Atom.IPostScriptHost
    public interface IPostScriptHost
    {
        bool Execute(string cmd, PostScriptStack stack);
        void InitializeDictionary(IDictionary<string, object> dict);
    }
    #endregion
    #region Type: Atom.IProperty
    public interface IProperty
    {
        string Name { get; }
        bool CanRead { get; }
        bool CanWrite { get; }
        object Get(object target);
        void Set(object target, object value);
    }
    #endregion
    #region Type: Atom.IShiftable
    public interface IShiftable
    {
        void Shift(Shifter shifter);
    }
    #endregion
    #region Type: Atom.IUnaryExpr
    public interface IUnaryExpr : IExpr
    {
        IExpr Operand { get; }
        bool IsPrefix { get; }
    }
    #endregion
    #region Type: Atom.PrimKind
    public enum PrimKind : int
    {
        Bool = 0,
        Byte = 1,
        Char = 2,
        Double = 3,
        Float = 4,
        Int = 5,
        Long = 6,
        Short = 7,
        String = 8,
        UInt = 9,
        ULong = 10,
        UShort = 11,
        Unknown = 12,
    }
    #endregion
    #region Type: Atom.STATFLAG
    internal enum STATFLAG : int
    {
        DEFAULT = 0,
        NONAME = 1,
        NOOPEN = 2,
    }
    #endregion
    #region Type: Atom.STGC
    internal enum STGC : int
    {
        DEFAULT = 0,
        OVERWRITE = 1,
        ONLYIFCURRENT = 2,
        DANGEROUSLYCOMMITMERELYTODISKCACHE = 4,
        CONSOLIDATE = 8,
    }
    #endregion
    #region Type: Atom.STREAM_SEEK
    internal enum STREAM_SEEK : int
    {
        SET = 0,
        CUR = 1,
        END = 2,
    }
    #endregion
    #region Type: Atom.ShiftMode
    public enum ShiftMode : int
    {
        Read = 0,
        Write = 1,
    }
    #endregion
    #region Type: Atom.TKind
    internal enum TKind : int
    {
        Number = 0,
        String = 1,
        Identifier = 2,
        Keyword = 3,
        Operator = 4,
        Punctuation = 5,
        Raw = 6,
        EOF = 7,
    }
    #endregion
    #region Type: Atom.TestRunMonitor
        public delegate bool TestRunMonitor(TestRunner runner, TestRunner.Phase phase, string name, int id); 
    #endregion
    #region Type: Atom.UndoRedoPhase
    public enum UndoRedoPhase : int
    {
        PreUndo = 0,
        PostUndo = 1,
        PreRedo = 2,
        PostRedo = 3,
    }
    #endregion
    #region Type: Atom.UndoRedoWatcher
        public delegate void UndoRedoWatcher(UndoRedoPhase phase); 
    #endregion
  #endregion
}
