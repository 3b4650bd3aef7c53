/*
 * Turns a list of FanCmds into timed playback for a quick simulation. Each SimCmd gets a duration
 * from its length and a cut speed, and maps a time offset to a posture along its command.
 * CmdSimRunner keeps one cursor (command index plus time already spent in that command). Each
 * MoveBy call scales the elapsed time, moves the cursor forward across as many commands as needed
 * and returns the posture reached. Reset rewinds the cursor to the start.
 */
namespace Flux;

internal class SimCmd
{
   public enum CCTypes
   {
      Traversal = 0,
      HighCC = 1,
      MediumCC = 2,
      LowCC = 3,
   }

   private readonly FanCmd mCmd;

   public SimCmd(FanCmd cmd) {
      mCmd = cmd;
      // Speed is per minute, so dividing by 60 gives length per second. With the built-in MediumCC
      // speed of 2500, that is about 41.67 per second, so a command of length 100 lasts 2.4 s.
      TimeLength = mCmd.Length / ComputeCCSpeed(cmd);
   }
   public double TimeLength { get; }

   public WristPosture GetPostureAt(double timeOffset) {
      // Offsets past the end give null; offsets up to TimeLength scale linearly onto the command's
      // length.
      if (timeOffset > TimeLength) return null;
      return mCmd.GetOffsetPosture(timeOffset / TimeLength * mCmd.Length);
   }

   /// <summary> Quick and dirty cc speed calc</summary>
   private double ComputeCCSpeed(FanCmd cmd) {
      // The speed class is fixed here and does not depend on the command.
      var cc = CCTypes.MediumCC;

      return CCHelper.Speed(cc) / 60.0;
   }
}

internal class CmdSimRunner
{
   private readonly IEnumerable<SimCmd> mCmds;

   public CmdSimRunner(IEnumerable<FanCmd> fanCmds) {
      mCmds = fanCmds.Select(a => new SimCmd(a)).ToList();
   }

   private double _simFactor = double.NaN;
   private double SimFactor {
      get {
         // NaN marks "not yet read", so SimSpeed is fetched on first use and kept after that.
         if (_simFactor.IsNaN()) _simFactor = QuickSimOptions.SimSpeed;
         return _simFactor;
      }
   }

   /// <returns>Wrist posture at end of the span, or null when all commands are done</returns>
   public WristPosture MoveBy(double timeElapsed) {
      if (mIdx == mCmds.Count()) return null;
      timeElapsed *= SimFactor;

      // Time spent so far in the current command is added, so the posture is measured from that
      // command's start.
      double timeSpannable = mSpanTimeCovered + timeElapsed;
      var cmd = mCmds.ElementAt(mIdx);
      // Any leftover time rolls into the following commands. Example: TimeLength 2, covered 1.5,
      // elapsed 1 gives 2.5; that moves to the next command at offset 0.5.
      while (timeSpannable > cmd.TimeLength) {
         // Span greater than the current cut seq: advance to the next cut
         if (++mIdx >= mCmds.Count())
            return null;
         timeSpannable -= cmd.TimeLength;
         cmd = mCmds.ElementAt(mIdx);
         mSpanTimeCovered = 0;
      }
      mSpanTimeCovered = timeSpannable;

      return cmd.GetPostureAt(timeSpannable);
   }

   public void Reset() {
      mIdx = 0;
      mSpanTimeCovered = 0;
   }

   private double mSpanTimeCovered;
   int mIdx = 0;
}

internal static class CCHelper
{
   public const double PierceTime2 = 0;

   public static double Speed(SimCmd.CCTypes type) {
      // A configured list is used only when it has exactly four entries. In that list, index 0 is
      // low, 1 medium, 2 high, and 3 covers Traversal and any other value.
      if (QuickSimOptions.CCSpeeds is var ccspds && ccspds != null && ccspds.Count == 4) {
         return type switch {
            SimCmd.CCTypes.HighCC => ccspds[2],
            SimCmd.CCTypes.MediumCC => ccspds[1],
            SimCmd.CCTypes.LowCC => ccspds[0],
            _ => ccspds[3],
         };
      }
      else {
         return type switch {
            SimCmd.CCTypes.HighCC => 5000,
            SimCmd.CCTypes.MediumCC => 2500,
            SimCmd.CCTypes.LowCC => 1000,
            _ => 5000,
         };
      }
   }

   /// <summary>
   /// Example: radius 15 gives LowCC, 30 gives MediumCC, and 40 or more gives HighCC.
   /// </summary>
   public static SimCmd.CCTypes GetCC(double radius) {
      if (radius < 20)
         return SimCmd.CCTypes.LowCC;
      if (radius < 40)
         return SimCmd.CCTypes.MediumCC;
      return SimCmd.CCTypes.HighCC;
   }

}
