/*
 * Runs one code-finishing routine when the form loads, then closes the form, so the program does a
 * single job per launch. Form1_Load sets the thread culture, picks a routine through a fixed
 * selector value, and calls a small wrapper that builds the matching worker object and starts it.
 * Several wrappers catch any exception and show its message, so the form still reaches Close
 * afterwards. MakeMetaCAMObject separately looks up an automation object by name and returns null
 * when none can be found.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SolroVia
{
    public partial class Form1 : Form
    {
        private MetaCAMLib.MetaCAM MCAM;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the data stored in the current application domain under this name when present,
        /// otherwise the running COM object registered under the same ProgID. Any exception, such
        /// as no running instance, is swallowed and null is returned.
        /// </summary>
        public object MakeMetaCAMObject()
        {
            object metaCam = null;

            try
            {
                metaCam = AppDomain.CurrentDomain.GetData("MetaCAM5.Application.5") ?? Marshal.GetActiveObject("MetaCAM5.Application.5");
            }
            catch (Exception)
            {
            }

            return metaCam;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Selects the routine below. With 14 only SyvanixPartSort runs, and a value outside 1
            // to 14 runs nothing before the form closes.
            int finisherType = 14;

            // Fixes the culture before any routine runs, so number parsing and formatting in the
            // workers use a dot as the decimal separator. Examples are double.Parse of part
            // dimensions and the X/Y coordinates written with string.Format.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

            switch (finisherType)
            {
                case 1:
                    FinnCombo_CF();
                    break;
                case 2:
                    Valdano_RemoveLine_C();
                    break;
                case 3:
                    Cincinnati_PVC_Vapor();
                    break;
                case 4:
                    FinnTRS_ShearDoorCheck();
                    break;
                case 5:
                    Valdano_SwapXY_SliceSub();
                    break;
                case 6:
                    Valdano_Part_Special_Slice();
                    break;
                case 7:
                    Valdano_MachineUnloadDataCleanUp();
                    break;
                case 8:
                    BoschertDupeBinCheck();
                    break;
                case 9:
                    BoschertReverseCode();
                    break;
                case 10:
                    ValrotroHoleCutSpecialFunch();
                    break;
                case 11:
                    Telnevel_PVC_Vapor();
                    break;
                case 12:
                    Platino_CommonLine_AutoWireJoint();
                    break;
                case 13:
                    Finn_BottomStokeParam();
                    break;
                case 14:
                    SyvanixPartSort();
                    break;
            }

            // Closes the form as soon as the chosen routine returns, so Application.Run returns
            // once the work is done.
            Close();
        }

        private void SyvanixPartSort()
        {
            SyvanixBusBar busBar = new SyvanixBusBar();
            busBar.SortByPartDX();
        }

        private void Finn_BottomStokeParam()
        {
            FinnBottomStorkeCSV bottomStroke = new FinnBottomStorkeCSV();
            bottomStroke.GenerateCSV();
        }

        private void Platino_CommonLine_AutoWireJoint()
        {
            PlatinoCLMJ platino = new PlatinoCLMJ();
            platino.StartProcess();
        }

        private void Telnevel_PVC_Vapor()
        {
            TelnevelVapor vapor = new TelnevelVapor();
            vapor.StartProcess();
        }

        private void ValrotroHoleCutSpecialFunch()
        {
            ValrotroSpecialFunc.Instance.StartProcess();
        }

        private void BoschertReverseCode()
        {
        }

        /// <summary>
        /// Wraps the worker so any exception becomes a message box; control then returns to
        /// Form1_Load, which still closes the form.
        /// </summary>
        private void BoschertDupeBinCheck()
        {
            try
            {
                Boschert boschert = new Boschert();
                boschert.RemoveDuplicateBinHits();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void Valdano_MachineUnloadDataCleanUp()
        {
            try
            {
                Valdano_CF valdano = new Valdano_CF();
                valdano.CF_Valdano_CleanUpMUNL();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void Valdano_Part_Special_Slice()
        {
            // Only constructs the object and calls nothing else, so any work has to happen in its
            // constructor.
            new TLPartSlice();
        }

        private void Valdano_SwapXY_SliceSub()
        {
            ValdanoSwapXY_Slice swapSlice = new ValdanoSwapXY_Slice();

            // Runs the steps in the order the list gives them; a number without a case is ignored,
            // and a repeated number runs its step again.
            foreach (int finisherStep in swapSlice.GetCodeFinisherType())
            {
                switch (finisherStep)
                {
                    case 1:
                        swapSlice.StartXYSwap();
                        break;
                    case 2:
                        swapSlice.MakeSliceSubProgram();
                        break;
                    case 3:
                        swapSlice.RemoveLast2Lines();
                        break;
                    case 4:
                        swapSlice.ConvertZeroWJ_G821Format();
                        break;
                    case 100:
                        swapSlice.STOPA_MAT_Name_Replace();
                        break;
                }
            }
        }

        private void FinnTRS_ShearDoorCheck()
        {
            try
            {
                FinnTRS finnTrs = new FinnTRS();
                finnTrs.FinnTRS_ShearDoorCheck();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void Cincinnati_PVC_Vapor()
        {
        }

        private void Valdano_RemoveLine_C()
        {
            try
            {
                Valdano_CF valdano = new Valdano_CF();
                valdano.CF_Valdano_Remove_C();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void FinnCombo_CF()
        {
            try
            {
                CF_FinnCombo_Misalio finnCombo = new CF_FinnCombo_Misalio();
                finnCombo.CF_Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
