namespace Telbenix.Root {
  /// <summary>
  /// Tile count of the multi view; _1 is the single view.
  /// </summary>
  public enum SplitScreenType {
    _1,
    _4,
    _9,
    _16,
    _20,
    _25,
    _30,
    _36,
    _64,
    _100
  }
}
