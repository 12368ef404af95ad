namespace Telbenix.Root {
  /// <summary>
  /// ONLINE finds the server from the class code through the backend; OFFLINE uses a typed IP and port.
  /// </summary>
  public enum ConnectionMode {
    ONLINE,
    OFFLINE
  }
}
