/*
 * Returns a base64 salt string for a key, plain or regenerated.
 */
namespace Telbenix.Root {
  public interface IRootSaltRepository {
    string GetBase64Salt(string key);
    string GetRegeneratedBase64Salt(string key);
  }
}
