/*
 * Creates connections for the SQL wrappers; the returned connection is built but not yet opened.
 */
namespace Valdano.Installation.Component.Wrappers
{
    public class TcSqlWrapper : TiSqlWrapper
    {
        public TiSqlConnection OpenConnection(string connectionString)
        {
            return new TcSqlConnection(connectionString);
        }
    }
}
