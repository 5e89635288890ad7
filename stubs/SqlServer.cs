// Stand-in for Rebus.SqlServer, which no registry here serves, and SQL Server can't be had here:
// the timeouts are kept in Rebus' own in-memory timeout store, so deferred messages are delivered but not persisted.
using Rebus.Persistence.InMem;
using Rebus.Timeouts;

namespace Rebus.Config
{
    public static class SqlServerTimeoutsConfigurationExtensions
    {
        public static void StoreInSqlServer(this StandardConfigurer<ITimeoutManager> configurer, string connectionString, string tableName, bool automaticallyCreateTables = true, bool isCentralized = false)
        {
            configurer.StoreInMemory();
        }
    }
}
