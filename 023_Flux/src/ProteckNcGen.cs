namespace Flux;

/// <summary>
/// Protek NC generator
/// </summary>
internal class ProteckNcGen : TrimNcGenBase
{
   #region Input Command Language

   /// <summary>
   /// ProtekRef Input code snippet
   /// </summary>
   protected override void BeginNC(string progName) {
      mOut.AppendLine($"%{progName}");
      new[] {
         "G60 X0 E7",
         "G201 J6 K100",
         "G90 S1",
         "M20",
         "G203 I1 J30 K0.1",
         "G114 I159.5 J3.5 K-283 A0 C0",
      }        // Sets motion tool properties: Max xy v = 159.5 mm/sec, Max a = 283 mm/sec^2
      .ForEach(a => mOut.AppendLine(a));
      // Written separately after the setup block; keeps the same order as the reference program.
      mOut.AppendLine("G61");
   }

   /// <summary>
   /// ProtekRef Input code snippet
   /// </summary>
   protected override void EndNC() {
      mOut.AppendLine("\nM21\nM30");       // End program and rewind
   }

   /// <summary>
   /// ProtekRef Input code snippet
   /// </summary>
   protected override void BeginCut(int cutNum) {
      new[] {
         $"\nN{cutNum}",
         "G22 L101 P1500=4 P1501=5",            // Laser on with power and frequency
      }
      .ForEach(a => mOut.AppendLine(a));
   }

   /// <summary>
   /// ProtekRef Input code snippet
   /// </summary>
   protected override void BeginTraversal() {
      // Laser off code used while moving between cuts.
      mOut.AppendLine("G22 L108");
   }

   #endregion

   /// <summary>
   /// No native shape or arc capabilities are claimed.
   /// </summary>
   private static NcCaps GetCaps() => NcCaps.None;
}
