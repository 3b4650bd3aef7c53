/*
 * Holds one bending-table row in memory and moves it to and from the native library through TBS.
 * Insert, Update and Delete choose the native table from Kind and build the argument with
 * BendingRow or FoldingRow.CreateToWrite. On success they flush TBSBendCalc's material cache; on a
 * non-zero status they log the library error and return false. The static GetAs methods read a
 * stored row back into a new datum. Deductions are held here with the opposite sign to the
 * library: writes send them negated and reads negate them again.
 */
namespace Flux
{
    public class TBSDatum
    {
        private TBS.Kind mKind;

        /// <summary>
        /// Zero means no stored row. The field is set only by the constructor, Insert and
        /// ClearRowId, and Update refuses to run while it is zero.
        /// </summary>
        private int mRowId;

        private int mScenarioId;

        private double mDeductionT;

        private double mDeductionE;

        private double mBAngle;

        private double mIRadius;

        private TBS.EHemMethod mHemMethod;

        public TBS.Kind Kind
        {
            get { return mKind; }
            set { mKind = value; }
        }

        public int RowId
        {
            get { return mRowId; }
        }

        public int ScenarioId
        {
            get { return mScenarioId; }
            set { mScenarioId = value; }
        }

        public double DeductionT
        {
            get { return mDeductionT; }
            set { mDeductionT = value; }
        }

        public double DeductionE
        {
            get { return mDeductionE; }
            set { mDeductionE = value; }
        }

        public double BAngle
        {
            get { return mBAngle; }
            set { mBAngle = value; }
        }

        public double IRadius
        {
            get { return mIRadius; }
            set { mIRadius = value; }
        }

        public TBS.EHemMethod HemMethod
        {
            get { return mHemMethod; }
            set { mHemMethod = value; }
        }

        public string HemMethodTranslated { get { return HemMethod.XL(8584); } }

        /// <summary>
        /// Returns a new list and leaves the input unchanged. OrderBy is stable, so equal angles
        /// keep their input order.
        /// </summary>
        public static List<TBSDatum> Sort(List<TBSDatum> list)
        {
            return list.OrderBy(d => d.BAngle).ToList();
        }

        /// <summary>
        /// result starts at -1 so that an unmatched kind falls into the failure branch. RowId is
        /// not checked first, so calling this on a stored datum adds a second row.
        /// </summary>
        public bool Insert()
        {
            int result = -1;

            int row = 0;
            switch (Kind)
            {
                case TBS.Kind.Bend:
                    result = TBS.AddAirbendRow(ScenarioId, ref row,
                        TBS.BendingRow.CreateToWrite(this));
                    break;
                case TBS.Kind.Hem:
                    result = TBS.AddFoldRow(ScenarioId, ref row,
                        TBS.FoldingRow.CreateToWrite(this));
                    break;
                case TBS.Kind.Coin:
                    result = TBS.AddCoiningRow(ScenarioId, ref row,
                        TBS.BendingRow.CreateToWrite(this));
                    break;
            }

            if (result == 0)
            {
                mRowId = row;
                TBSBendCalc.FlushMatlCache();
                return true;
            }
            else
            {
                TBS.OutputError();
                return false;
            }
        }

        /// <summary>
        /// Deletes by the current RowId and leaves it set afterwards.
        /// </summary>
        public bool Delete()
        {
            int result = -1;

            switch (Kind)
            {
                case TBS.Kind.Bend:
                    result = TBS.DeleteAirbendRow(RowId);
                    break;
                case TBS.Kind.Hem:
                    result = TBS.DeleteFoldRow(RowId);
                    break;
                case TBS.Kind.Coin:
                    result = TBS.DeleteCoiningRow(RowId);
                    break;
            }

            if (result == 0)
            {
                TBSBendCalc.FlushMatlCache();
                return true;
            }
            else
            {
                TBS.OutputError();
                return false;
            }
        }

        /// <summary>
        /// A zero row id returns false without calling the library or logging anything.
        /// </summary>
        public bool Update()
        {
            if (mRowId == 0)
            {
                return false;
            }

            int result = -1;
            switch (Kind)
            {
                case TBS.Kind.Bend:
                    result = TBS.UpdateAirbendRow(mRowId, TBS.BendingRow.CreateToWrite(this));
                    break;
                case TBS.Kind.Hem:
                    result = TBS.UpdateFoldRow(mRowId, TBS.FoldingRow.CreateToWrite(this));
                    break;
                case TBS.Kind.Coin:
                    result = TBS.UpdateCoiningRow(mRowId, TBS.BendingRow.CreateToWrite(this));
                    break;
            }

            if (result == 0)
            {
                TBSBendCalc.FlushMatlCache();
                return true;
            }
            else
            {
                TBS.OutputError();
                return false;
            }
        }

        /// <summary>
        /// After this, Update refuses the datum until Insert assigns a new id.
        /// </summary>
        public void ClearRowId()
        {
            mRowId = 0;
        }        

        /// <summary>
        /// Compares lexicographically over all eight fields, kind first, and returns 0 only when
        /// every field matches.
        /// </summary>
        public int CompareTo(TBSDatum other)
        {
            int comparison = Kind.CompareTo(other.Kind);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = RowId.CompareTo(other.RowId);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = ScenarioId.CompareTo(other.ScenarioId);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = DeductionT.CompareTo(other.DeductionT);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = DeductionE.CompareTo(other.DeductionE);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = BAngle.CompareTo(other.BAngle);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = IRadius.CompareTo(other.IRadius);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = HemMethod.CompareTo(other.HemMethod);
            if (comparison != 0)
            {
                return comparison;
            }

            return 0;
        }

        // Properties for string values, converting the double values using DoubleExtensions
        public string DeductionTS { get { return (-DeductionT).ToS(4); } }

        public string DeductionES { get { return (-DeductionE).ToS(4); } }

        /// <summary>
        /// Used by Clone, whose object initializer sets every field.
        /// </summary>
        private TBSDatum()
        {
        }

        /// <summary>
        /// A null deductionT, bAngle or foldMethod leaves that field at 0 or WithGap; coining and
        /// fold reads rely on this for the values their tables lack.
        /// </summary>
        public TBSDatum(TBS.Kind kind, int rowId, int scenarioId, double? deductionT, double deductionE, double? bAngle, double iRadius, TBS.EHemMethod? foldMethod)
        {
            mKind = kind;
            mRowId = rowId;
            mScenarioId = scenarioId;
            if (deductionT != null)
            {
                mDeductionT = (double)deductionT;
            }

            mDeductionE = deductionE;

            if (bAngle != null)
            {
                mBAngle = (double)bAngle;
            }

            mIRadius = iRadius;
            if (foldMethod != null)
            {
                mHemMethod = (TBS.EHemMethod)foldMethod;
            }
        }

        /// <summary>
        /// Copies RowId too, so the clone refers to the same stored row until ClearRowId is called.
        /// </summary>
        public TBSDatum Clone()
        {
            return new TBSDatum
            {
                mKind = mKind,
                mRowId = mRowId,
                mScenarioId = mScenarioId,
                mDeductionT = mDeductionT,
                mDeductionE = mDeductionE,
                mBAngle = mBAngle,
                mIRadius = mIRadius,
                mHemMethod = mHemMethod,
            };
        }

        /// <summary>
        /// Creates an unstored datum (row id 0). Because 1.81f is a float literal, the double that
        /// is stored is the nearest float value, slightly off 1.81.
        /// </summary>
        public static TBSDatum MakeDefault(TBS.Kind kind, int scenarioId)
        {
            return new TBSDatum(kind, 0, scenarioId, 1.81f, 1.81f, 90, 1.5, null);
        }
        public static TBSDatum GetAsAirbend(int rowId, int scenarioId)
        {
            // Reads one variable per native call. Statuses 0 and 3 pass silently and any other is
            // logged; result[0] is returned either way and stays 0 if nothing was written.
            double GetSingleAirbendValue(int c, ETBSVar type)
            {
                double[] result = new double[1];
                switch (TBS.GetAirbendValue(c, type, result))
                {
                    case 0:
                    case 3:
                        break;
                    default:
                        TBS.OutputError();
                        break;
                }
                return result[0];
            }

            // The deductions are negated back to this class's sign, and the unloaded inside angle
            // becomes BAngle.
            return new TBSDatum(TBS.Kind.Bend, rowId, scenarioId,
                -GetSingleAirbendValue(rowId, ETBSVar.BendDeduction),
                -GetSingleAirbendValue(rowId, ETBSVar.BendDeductionEdge),
                GetSingleAirbendValue(rowId, ETBSVar.IInsideBendAngleUnloaded),
                GetSingleAirbendValue(rowId, ETBSVar.InnerRadius), null);
        }

        /// <summary>
        /// Values come back in the requested order: deduction, edge deduction, inner radius. BAngle
        /// stays 0.
        /// </summary>
        public static TBSDatum GetAsCoining(int rowId, int scenarioId)
        {
            TBS.BendingRow row = TBS.BendingRow.CreateToRead(new ETBSVar[]{
                ETBSVar.BendDeduction,
                ETBSVar.BendDeductionEdge,
                ETBSVar.InnerRadius
            });
            switch (TBS.GetCoiningRow(rowId, row))
            {
                case 0:
                case 3:
                    break;
                default:
                    TBS.OutputError();
                    break;
            }

            double[] result = row.GetValues();
            return new TBSDatum(TBS.Kind.Coin, rowId, scenarioId, -result[0],
                -result[1], null, result[2], null)
            ;
        }

        /// <summary>
        /// The request order puts the radius in result[0] and the edge deduction in result[1].
        /// DeductionT stays 0, and the hem method comes from the row.
        /// </summary>
        public static TBSDatum GetAsFolding(int rowId, int scenarioId)
        {
            TBS.FoldingRow row = TBS.FoldingRow.CreateToRead(new ETBSVar[] {
                ETBSVar.InnerRadius,
                ETBSVar.BendDeductionEdge
            });
            switch (TBS.GetFoldRow(rowId, ref row))
            {
                case 0:
                case 3:
                    break;
                default:
                    TBS.OutputError();
                    break;
            }

            double[] result = row.GetValues();
            return new TBSDatum(TBS.Kind.Hem, rowId, scenarioId, null,
                -result[1], null, result[0], row.GetMethod());
        }
    }
}
