/*
 * Holds the server IP, port and class code, each through a getter and setter.
 */
namespace Telbenix.Root {
  public interface IRootConnectedServerRepository {
    string GetServerIp();
    void SetServerIp(string serverIp);
    int GetServerPort();
    void SetServerPort(int serverPort);
    string GetClassCode();
    void SetClassCode(string classCode);
  }
}
