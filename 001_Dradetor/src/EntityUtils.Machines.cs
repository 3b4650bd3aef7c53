namespace Dradetor
{
  public static partial class EntityUtils
  {
    /// <summary>The machine still has layouts whose cutting work is not completed.</summary>
    public static bool HasActiveLayouts(this Machine mc)
      => DB.Query<Id>("SELECT TOP 1 ID FROM Works WHERE MachineID={0} AND ItemType={1} AND StateID<{2}", mc.ID, P.Layout, S.Completed) > 0;
  }
}
