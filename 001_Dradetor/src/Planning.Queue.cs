using Dradetor.Net;

namespace Dradetor
{
    public partial class Planning {
        /// <summary>Whether the machine's nest queue still holds work waiting to be nested.</summary>
        public static bool AnyPlannable(int mcid) {
            return DB.Query<Id>("SELECT TOP 1 ID FROM Works WHERE MachineID={0} AND StateID={1}", mcid, S.ReadyToNest) > 0;
        }

        /// <summary>Removes the layouts of the given batches, with their outputs and the batch works.</summary>
        static void DeleteActiveLayouts(IEnumerable<Id> lytids, IEnumerable<Id> batchids) {
            var db = new DBSet(true);
            db.Lyts.Load(lytids);
            foreach (var lyt in db.Lyts) {
                lyt.DeleteOutputs();
                DB.Delete(lyt);
            }
            DB.Exec("DELETE FROM Works WHERE ID IN ({0})", batchids);
        }
    }
}
