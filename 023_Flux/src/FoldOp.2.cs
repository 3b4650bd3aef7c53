using System.Runtime.CompilerServices;
using System.Diagnostics;
using Aegis;
using Aegis.Formats;
using Aegis.Collections;
using Aegis.Annotations;
using Nist.Triple;
using Nist.Triple.Bound;
using Valdano.PR.Tool;
using Size2 = System.Drawing.Size;

using static Flux.FlatBendTypes;

namespace Flux
{
    [DebuggerDisplay("SeqNo = {SeqNo}, UID = {UID}")]
    public sealed partial class FoldOp : FSimStage, ISheafSite
    {
    }
}
