using System;
using System.IO;
using IxriVex;

namespace IxriVex.Tests
{
    /// <summary>
    /// A new empty folder under the temporary folder; the log file goes there too.
    /// </summary>
    public static class TestFolder
    {
        static TestFolder()
        {
            Logging.LogPath = Path.Combine(Path.GetTempPath(), "IxriVex.Tests", "Databases.log");
            Logging.RefreshConfiguration();
        }

        public static string Create()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "IxriVex.Tests", Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
