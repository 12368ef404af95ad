/*
 * Gets, saves or resets SavedData; get and reset both return it.
 */
namespace Telbenix.Root {
  public interface IRootSavedDataRepository {
    SavedData GetSavedData();
    void SaveSavedData();
    SavedData ResetSavedData();
  }
}
