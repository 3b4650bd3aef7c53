/*
 * Single entry point turning a connection string into a TiSqlConnection.
 */
namespace Valdano.Installation.Component.Wrappers
{
    public interface TiSqlWrapper
    {
        TiSqlConnection OpenConnection(string connectionString);
    }
}
