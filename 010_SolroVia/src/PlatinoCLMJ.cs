/*
 * Runs the common-line micro-joint pass on the input file in the order NCHelper needs, then writes
 * the result to the output path.
 */
namespace SolroVia
{
    public class PlatinoCLMJ : CFStart
    {
        public void StartProcess()
        {
            NCHelper ncH = new NCHelper(CFIN);

            ncH.GetMainProgramCalls();
            ncH.LoadSubPrograms();
            ncH.GetCommonLine_Subs();
            ncH.AddMicroJoints();

             ncH.OutputNCFile(CFOUT);  
        }
    }
}
