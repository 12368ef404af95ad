/*
 * Mirrors Unity log messages into Serilog files under logs/ in the persistent data folder. Because
 * it subscribes to the threaded log event, messages from any thread are captured. The file logger
 * rolls over daily and whenever a file reaches the size limit, and it keeps a bounded number of
 * files. Disposal unsubscribes from the event and flushes the logger.
 */
using System.IO;
using Serilog;
using Serilog.Events;
using Sirenix.Serialization;
using Telbenix.Core;
using UnityEngine;

namespace Telbenix.Root {
  public sealed class RootSerialLogObject : LogObjectBase {
    [OdinSerialize] private readonly int _logMaxFileSizeMB = 10;
    [OdinSerialize] private readonly int _logMaxRollCount = 5;

    private long GetFileSizeLimitBytes() {
      // Computed in int arithmetic and then widened to long. For example, the default of 10 gives
      // 10485760 bytes.
      return _logMaxFileSizeMB * 1024 * 1024;
    }

    private int GetRetainedFileCountLimit() {
      return _logMaxRollCount;
    }

    protected override void OnInitialized() {
      base.OnInitialized();

      // Unsubscribes on dispose so no messages reach the logger after teardown, then closes the
      // file logger so its file is flushed and released.
      AddToFirstDisposable(R3.Disposable.Create(() => {
        Application.logMessageReceivedThreaded -= OnUnityLogMessageReceived;
        Log.CloseAndFlush();
      }));

      Application.logMessageReceivedThreaded += OnUnityLogMessageReceived;

      // "log_" is a file name prefix, and rolling appends a date to it.
      string path = Path.Combine(Application.persistentDataPath, "logs", "log_");
      // Setting shared to true lets more than one process write to the same log file.
      Serilog.Log.Logger = new LoggerConfiguration()
        .WriteTo.File(path,
          outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
          fileSizeLimitBytes: GetFileSizeLimitBytes(),
          shared: true,
          rollingInterval: RollingInterval.Day,
          rollOnFileSizeLimit: true,
          retainedFileCountLimit: GetRetainedFileCountLimit())
        .CreateLogger();
    }

    private void OnUnityLogMessageReceived(string condition, string stackTrace, LogType logType) {
      // Plain log messages drop the stack trace. Warnings, errors, asserts and exceptions append
      // it on a new line, and any other log type is recorded as fatal.
      switch (logType) {
        case LogType.Log:
          Log.Information(condition ?? string.Empty);

          break;

        case LogType.Warning:
          Log.Warning(condition + "\n" + stackTrace);

          break;

        case LogType.Error:
        case LogType.Assert:
        case LogType.Exception:
          Log.Error(condition + "\n" + stackTrace);

          break;

        default:
          Log.Fatal(condition + "\n" + stackTrace);

          break;
      }
    }
  }
}
