/*
 * Defines the saved settings tree: theme, connection mode, the auto-enter flag, and the online,
 * offline and display sections. Each nested section is created non-null by default. The online and
 * offline sections check their own completeness, and SplitScreen maps a split type to a grid
 * column count.
 */
using Telbenix.Core;

namespace Telbenix.Root {
  public class OnlineInfo {
    public string classCode = string.Empty;

    public bool IsValidInfo() {
      return !string.IsNullOrEmpty(classCode);
    }
  }

  public class OfflineInfo {
    public string serverIp = string.Empty;
    public int serverPort = DEFAULT_SERVER_TCP_PORT;
    public string classCode = string.Empty;

    public static readonly int DEFAULT_SERVER_TCP_PORT = 7880;

    /// <summary>
    /// Valid only when the IP and class code are non-empty and the port lies in 1..60000. For
    /// example, port 0 or port 65000 fails.
    /// </summary>
    public bool IsValidInfo() {
      return !string.IsNullOrEmpty(serverIp) && serverPort > 0 && serverPort <= 60000 &&
             !string.IsNullOrEmpty(classCode);
    }
  }

  public class DisplayInfo {
    public SplitScreenType splitScreenType = SplitScreenType._16;
    public SortingType sortingType;
  }

  public class SavedData {
    public Theme theme;
    public ConnectionMode connectionMode;
    public bool autoEnter;
    public OnlineInfo onlineInfo = new();
    public OfflineInfo offlineInfo = new();
    public DisplayInfo displayInfo = new();
  }

  public static class SplitScreen {
    /// <summary>
    /// Returns the square root of the number in each listed type's name, so _64 gives 8 columns.
    /// Unlisted values fall back to 4, the same as the _16 default.
    /// </summary>
    public static int ConvertSplitScreenTypeToConstraintCount(SplitScreenType splitScreenType) {
      return splitScreenType switch {
        SplitScreenType._1 => 1,
        SplitScreenType._4 => 2,
        SplitScreenType._9 => 3,
        SplitScreenType._16 => 4,
        SplitScreenType._25 => 5,
        SplitScreenType._36 => 6,
        SplitScreenType._64 => 8,
        SplitScreenType._100 => 10,
        _ => 4
      };
    }
  }
}
