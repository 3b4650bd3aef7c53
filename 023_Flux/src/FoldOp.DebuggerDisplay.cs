using System.Runtime.CompilerServices;
using System.Diagnostics;
using Size2 = System.Drawing.Size;


namespace Flux
{
    [DebuggerDisplay("SeqNo = {SeqNo}, UID = {UID}")]
    public sealed partial class FoldOp : FSimStage, ISheafSite
    {
    }
}
