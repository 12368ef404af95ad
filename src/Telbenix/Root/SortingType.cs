namespace Telbenix.Root {
  /// <summary>
  /// Order of the user tiles: by join time (oldest first) or by name.
  /// </summary>
  public enum SortingType {
    JOINED_TIME,
    NAME_ASC
  }
}
