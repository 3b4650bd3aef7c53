namespace Dradetor.Internal
{
    /// <summary>
    /// The schema upgrade steps shipped in the data archive: wad:core/upgrade/&lt;v&gt;.sql holds the
    /// statements that take schema version v to v+1, separated like the install scripts.
    /// </summary>
    internal class UpgradeScript
    {
        /// <summary>Runs the statements of step v; a step without a script changes nothing here.</summary>
        public void ApplyFor(int v)
        {
            string sql;
            using (var stm = PX.OpenRead($"wad:core/upgrade/{v}.sql"))
            {
                if (stm == null)
                    return;
                sql = new StreamReader(stm).ReadToEnd();
            }
            sql.Split("--x----x--").Where(q => !q.IsBlank()).ForEach(q => DB.Exec(q));
        }
    }
}
