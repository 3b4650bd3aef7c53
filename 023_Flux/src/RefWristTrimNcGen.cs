/*
 * Builds a complete NC program text for a trim job. It writes a fixed header, then walks the job's
 * command blocks in order. It opens a numbered cut whenever a trim block follows non-trim motion
 * and closes it when the next block is not a trim. It writes one G01 line per posture, shifted
 * into NC coordinates. A fixed footer ends the program. The feedrate field is shared state: only
 * the first move line carries it.
 */
using System.Text;

namespace Flux;

/// <summary>
/// Offset wrist 3-axis trim NC generator
/// </summary>
internal class RefWristTrimNcGen
{
   private readonly TrimJobCmdSeqBlock mJobCmdSeq;
   private Vector3 mNcAdjust;
   private int mFeedrate;

   public RefWristTrimNcGen(TrimJobCmdSeqBlock jobCmdSeq, int feedrate = 1000) {
      mJobCmdSeq = jobCmdSeq;
      // This offset moves positions so that the job's NC origin becomes the program zero. It is
      // handed to GetNcPostures for every command.
      mNcAdjust = Point3.Zero - jobCmdSeq.Tech.NcOrigin;
      mFeedrate = feedrate;
   }

   public TrimTech Tech => mJobCmdSeq.Tech;

   public string GenTrimCode() {
      StringBuilder sb = new();

      BeginProgram(sb, 999);

      Comment(sb, $"NC origin: ({Tech.NcOrigin.ToS(3)})");

      var laserOn = false;
      var cutNum = 0;
      var firstPosture = true;
      foreach (var cmdSeqBlk in mJobCmdSeq.EnumCmdSeqBlocks()) {
         // laser state
         var isTrim = cmdSeqBlk is TrimCmdSeqBlock;
         // XOR is true only when the block type differs from the current laser state. So runs of
         // trim blocks, or of non-trim blocks, do not repeat the laser codes, and the cut number
         // goes up once per laser-on.
         if (isTrim ^ laserOn) {
            // Laser state changed
            laserOn = !laserOn;
            if (laserOn) LaserOn(sb, ++cutNum);
            else LaserOff(sb, cutNum);
         }

         foreach (var cmd in cmdSeqBlk.FanCmds) {
            // Each command's first posture is dropped except for the very first command of the
            // program, which keeps all of its postures.
            var postures = cmd.GetNcPostures(mNcAdjust).Skip(1);
            if (firstPosture) {
               postures = cmd.GetNcPostures(mNcAdjust);
               firstPosture = false;
            }
            postures.ForEach(a => MoveTo(sb, a));
         }
      }
      // A job that ends during a trim still gets its last cut closed before the footer.
      if (laserOn) LaserOff(sb, cutNum);

      EndProgram(sb);


      return sb.ToString();
   }

   // Ref program starts
   private void BeginProgram(StringBuilder sb, int progNum = 1) {
      sb.AppendLine($"%{progNum}");

      new[]{
            "G60 X0 E7",
            "G201 J6 K100",
            "G90 S2",
            "P1567=0",
            "M20",
            "G203 I1 J30 K0.1",
            "G114 I159.5 J3.5 K-283 A0 C0",
            "G61\n",
      }.ForEach(a => sb.AppendLine(a));
   }

   private void EndProgram(StringBuilder sb) => sb.AppendLine("\nM21\nM30"); // ref program ends

   private void LaserOn(StringBuilder sb, int cutNum) {
      sb.AppendLine($"\nN{cutNum}");
      sb.AppendLine($"G22 L130 P1500=3 P1501=3 (Laser ON {cutNum})");
   }

   private void LaserOff(StringBuilder sb, int cutNum) => sb.AppendLine($"G22 L108 (Laser OFF {cutNum})\n");

   private void MoveTo(StringBuilder sb, WristPosture p) {
      // Positions use three decimals. Swivel is written as C and swing as A, both converted from
      // radians to two-decimal degrees.
      var str = $"G01 X{p.Position.X:F3} Y{p.Position.Y:F3} Z{p.Position.Z:F3} C{p.Pose.Swivel.R2D():F2} A{p.Pose.Swing.R2D():F2}";
      // Zeroing the field after use means only the first move of the program carries an F word.
      if (mFeedrate != 0) {
         str += $" F{mFeedrate}";
         mFeedrate = 0;
      }
      sb.AppendLine(str);
   }

   private WristPosture ToNcSpace(WristPosture p) => new WristPosture(p.Position + mNcAdjust, p.Pose);

   private void Comment(StringBuilder sb, string msg) => sb.AppendLine($"({msg})\n");

}
