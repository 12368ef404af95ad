/*
 * Holds the server IP, port and class code in memory through plain getters and setters, with no
 * validation and no persistence. The strings start empty and the port starts at zero until a
 * setter is called.
 */
namespace Telbenix.Root {
  public sealed class RootConnectedServerRepository : RootRepositoryBase, IRootConnectedServerRepository {
    private string _serverIp = string.Empty;
    private int _serverPort;
    private string _classCode = string.Empty;

    public string GetServerIp() {
      return _serverIp;
    }

    public void SetServerIp(string serverIp) {
      _serverIp = serverIp;
    }

    public int GetServerPort() {
      return _serverPort;
    }

    public void SetServerPort(int serverPort) {
      _serverPort = serverPort;
    }

    public string GetClassCode() {
      return _classCode;
    }

    public void SetClassCode(string classCode) {
      _classCode = classCode;
    }
  }
}
