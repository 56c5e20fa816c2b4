/*
 * Holds a database's id and version, next to fixed GUID identifiers and required versions for the
 * time-series and time-series index databases.
 */
namespace IxriVex
{
   public class DbDetails
   {
      public const string TimeSeriesDatabaseGuid = "B770F694-7624-46A2-8E44-F1433E9A84B8";
      public const int TimeSeriesRequiredVersion = 1;
      public const string TimeSeriesIndexDatabaseGuid = "C3C2D04C-E435-4D19-868F-80C2FF394F50";
      public const int TimeSeriesIndexRequiredVersion = 1;

      public string DbId { get; set; }
      public int DbVersion { get; set; }
   }
}
