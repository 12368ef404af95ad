namespace Telbenix.Root {
  /// <summary>
  /// UI theme; the name is the UIThemes variation that is applied.
  /// </summary>
  public enum Theme {
    WHITE,
    DARK
  }
}
