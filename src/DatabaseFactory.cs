/*
 * Creates the master-detail database by building a MasterDetailDatabase from the given config and
 * event handler.
 */
using NLog;

namespace IxriVex
{
  public static class DatabaseFactory
  {
    public static IMasterDetailDatabase CreateMasterDetailDatabase(TimeSeriesDatabaseConfig config, IMasterDetailDatabaseEventHandler handler)
    {
      return new MasterDetailDatabase(config, handler);
    }
  }
}
