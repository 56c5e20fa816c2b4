/*
 * Configures NLog with a rolling file target behind an async wrapper and a per-resource in-memory
 * target, which GetLog, StartLog and RemoveLog read and manage. The static constructor registers
 * the custom layout renderer and target type before the first configuration is built.
 * LoadSettingsFromRegistry only updates the static properties, and RefreshConfiguration rebuilds
 * the configuration so the new values apply.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Managed.Common.Logging;
using Managed.Common.Utils;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.LayoutRenderers;
using NLog.Targets;
using NLog.Targets.Wrappers;
using IxriVex.Serialization;

namespace IxriVex
{
  public static class Logging
  {
    public static string LogPath { get; set; } = Path.Combine(Ralsavel.ProgramData.GetDirectory(), "Databases", "Databases.log");
    public static LogLevel LogLevel { get; set; } = LogLevel.Error;
    public static LogLevel MemoryLogLevel { get; set; } = LogLevel.Info;
    public static double MemoryLogSizeMBPerDatabase { get; set; } = 1.0;
    private static ResourceTarget _resourceTarget;


    static Logging()
    {
      // Registration must come before ConfigureLogger, because the layout uses ${stack} and the
      // target is registered as "resource".
      LayoutRenderer.Register<StackLayoutRenderer>("stack");
      Target.Register<ResourceTarget>("resource");
      
      ConfigureLogger();
    }


    public static LogResponse GetLog(int resourceId, LogRequest logRequest)
    {
      if (_resourceTarget == null)
      {
        return null;
      }

      // The request's TimeStamp is passed as a read position, and the position that comes back is
      // returned as the response's TimeStamp.
      if (_resourceTarget.TryGetLog(resourceId, logRequest.TimeStamp, out var lines, out long pos))
      {
        return new LogResponse()
        {
          TimeStamp = pos,
          Entries = lines
        };
      }

      return null;
    }


    public static void LoadSettingsFromRegistry()
    {
      // Each setting is read on its own; a missing key or a parse error keeps the built-in
      // default, not the current property value.
      LogLevel logLevel = LogLevel.Error;

      try
      {
        logLevel = LogLevel.FromString(Managed.Common.Utils.Registry.GetRegistryValue<string>("HKEY_LOCAL_MACHINE\\SOFTWARE\\CYTETIX\\RalsaVel\\Server\\TimeSeriesDatabases", nameof(LogLevel), RegistryView.Default, logLevel.ToString()));
      }
      catch
      {
      }

      LogLevel memoryLogLevel = LogLevel.Info;

      try
      {
        memoryLogLevel = LogLevel.FromString(Managed.Common.Utils.Registry.GetRegistryValue<string>("HKEY_LOCAL_MACHINE\\SOFTWARE\\CYTETIX\\RalsaVel\\Server\\TimeSeriesDatabases", nameof(MemoryLogLevel), RegistryView.Default, memoryLogLevel.ToString()));
      }
      catch
      {
      }

      double memoryLogSizeMBPerDatabase = 1.0;

      try
      {
        // Parsed with the invariant culture so "1.5" reads the same under any locale, then clamped
        // to the range 0 to 1024 MB.
        memoryLogSizeMBPerDatabase = double.Parse(Managed.Common.Utils.Registry.GetRegistryValue<string>("HKEY_LOCAL_MACHINE\\SOFTWARE\\CYTETIX\\RalsaVel\\Server\\TimeSeriesDatabases", nameof(MemoryLogSizeMBPerDatabase), RegistryView.Default, memoryLogSizeMBPerDatabase.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);

        if (memoryLogSizeMBPerDatabase > 1024.0)
        {
          memoryLogSizeMBPerDatabase = 1024.0;
        }

        if (memoryLogSizeMBPerDatabase < 0.0)
        {
          memoryLogSizeMBPerDatabase = 0.0;
        }
      }
      catch
      {
      }

      // All three values are assigned together at the end, and they take effect only after
      // RefreshConfiguration.
      LogLevel = logLevel;
      MemoryLogLevel = memoryLogLevel;
      MemoryLogSizeMBPerDatabase = memoryLogSizeMBPerDatabase;
    }


    public static void RefreshConfiguration()
    {
      ConfigureLogger();
    }


    public static async Task RemoveLogAsync(int resourceId, TimeSpan timeOut)
    {
      await Task.Delay(timeOut);
      _resourceTarget?.RemoveLog(resourceId);
    }


    public static void RemoveLog(int resourceId)
    {
      _resourceTarget?.RemoveLog(resourceId);
    }


    public static void StartLog(int resourceId)
    {
      _resourceTarget?.StartLog(resourceId);
    }


    private static void ConfigureLogger()
    {
      var nlogConfig = new LoggingConfiguration();

      // Columns are tab-separated; the exception and stack-trace block is added only when the
      // event carries an exception.
      string layout = "${longdate}\t${processid}\t${threadid}\t${level:uppercase=true}\t${stack}\t${scopeproperty:item=ResourceId}\t${scopenested:bottomFrames=-1:topFrames=-1:separator=|}\t${message}" +
                      "${onexception:$\r\n\t" +
                      "${exception:format=ToString,Data:maxInnerExceptionLevel=10:separator=\r\n\t:exceptionDataSeparator=\r\n\t}" +
                      "${stacktrace:format=DetailedFlat:topFrames=16:skipFrames=0:separator=\r\n\t}" +
                      "}";

      // Archives once the file passes 16 MiB, keeps 10 rolling archives and does not hold the file
      // open between writes.
      var logFile = new FileTarget("logfile")
      {
        FileName = "${var:LogPath}",
        Layout = layout,
        MaxArchiveFiles = 10,
        EnableFileDelete = true,
        ArchiveAboveSize = 16 * 1024 * 1024,
        ArchiveNumbering = ArchiveNumberingMode.Rolling,
        KeepFileOpen = false
      };

      // With Grow, the queue expands instead of dropping events when writes fall behind.
      var asyncTargetWrapper = new AsyncTargetWrapper(logFile)
      {
        Name = "logfileAtw",
        OverflowAction = AsyncTargetWrapperOverflowAction.Grow
      };

      nlogConfig.AddTarget(asyncTargetWrapper);
      nlogConfig.LoggingRules.Add(new LoggingRule("*", LogLevel, asyncTargetWrapper));


      // Created once and reused across reconfigurations so in-memory logs survive; the initializer
      // runs only on the first creation, hence MaxSize is set again below, and 1.0 MB gives
      // 1,048,576 bytes.
      _resourceTarget = _resourceTarget ?? new ResourceTarget("resource")
      {
        Layout = layout,
        IncludeScopeProperties = true,
        MaxSize = (int)(MemoryLogSizeMBPerDatabase * 1024.0 * 1024.0)
      };

      _resourceTarget.MaxSize = (int)(MemoryLogSizeMBPerDatabase * 1024.0 * 1024.0);
      
      nlogConfig.AddTarget(_resourceTarget);
      nlogConfig.LoggingRules.Add(new LoggingRule("*", MemoryLogLevel, _resourceTarget));


      // The file name reads LogPath through this variable, so each rebuild picks up the current
      // path.
      nlogConfig.Variables["LogPath"] = LogPath;
      LogManager.Configuration = nlogConfig;
    }
  }
}
