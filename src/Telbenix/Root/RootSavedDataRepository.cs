/*
 * Caches one SavedData object and persists it as JSON. The JSON is encrypted with a fixed password
 * and the salt stored under one key by the injected salt repository, then Base64-encoded into
 * data/sd.dat. GetSavedData loads lazily and writes defaults when nothing can be loaded.
 * SaveSavedData and ResetSavedData write the cached object back to disk.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Telbenix.Utility;
using UnityEngine;
using VContainer;

namespace Telbenix.Root {
  public sealed class RootSavedDataRepository : RootRepositoryBase, IRootSavedDataRepository {
    private const string SAVED_DATA_FILE_PATH = "data/";
    private const string SAVED_DATA_FILE_NAME = "sd.dat";
    private const string SAVED_DATA_PASSWORD = "<SAVED_DATA_PASSWORD>";
    private const string SAVED_DATA_SALT_KEY = "sd_s";
    [Inject] private readonly IRootSaltRepository _rootSaltRepository;

    private SavedData _savedData;

    public SavedData GetSavedData() {
      // Only the first call reads the disk; later calls return the cached object, so later changes
      // to the file are not picked up.
      if (_savedData == null) {
        _savedData = Load();

        // Load gave null because the file was missing or empty or no salt was available.
        // SaveSavedData then creates a default SavedData and tries to write it, so callers still
        // receive a non-null object.
        if (_savedData == null) {
          SaveSavedData();
        }
      }

      return _savedData;
    }

    public void SaveSavedData() {
      _savedData ??= new SavedData();

      Save(_savedData);
    }

    public SavedData ResetSavedData() {
      _savedData = new SavedData();

      Save(_savedData);

      return _savedData;
    }

    private SavedData Load() {
      CreateDirectory();

      if (!File.Exists(GetFullPath())) {
        return null;
      }

      string encryptedData = File.ReadAllText(GetFullPath());

      if (string.IsNullOrEmpty(encryptedData)) {
        return null;
      }

      // If no salt file exists yet, this call generates and stores a new salt rather than failing.
      string salt = _rootSaltRepository.GetBase64Salt(SAVED_DATA_SALT_KEY);

      if (string.IsNullOrEmpty(salt)) {
        return null;
      }

      // Reverses Save step by step: Base64 text back to bytes, decryption with the same password
      // and salt, then UTF-8 bytes back to JSON.
      byte[] decryptedData = Cryptography.Decrypt(Convert.FromBase64String(encryptedData), SAVED_DATA_PASSWORD, salt);
      string json = Encoding.UTF8.GetString(decryptedData);

      return JsonConvert.DeserializeObject<SavedData>(json, new JsonSerializerSettings {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        TypeNameHandling = TypeNameHandling.None
      });
    }

    private void Save(SavedData savedData) {
      CreateDirectory();

      string salt = _rootSaltRepository.GetBase64Salt(SAVED_DATA_SALT_KEY);

      // Without a salt nothing is written, although the in-memory data stays as it is.
      if (string.IsNullOrEmpty(salt)) {
        return;
      }

      string json = JsonConvert.SerializeObject(savedData, Formatting.Indented, new JsonSerializerSettings {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        TypeNameHandling = TypeNameHandling.All
      });

      string encryptedData = Convert.ToBase64String(Cryptography.Encrypt(Encoding.UTF8.GetBytes(json),
        SAVED_DATA_PASSWORD,
        salt));
      // Each save replaces the whole file with the new encrypted text.
      File.WriteAllText(GetFullPath(), encryptedData);
    }

    private string GetDirectory() {
      return Path.Combine(Application.persistentDataPath, SAVED_DATA_FILE_PATH);
    }

    private string GetFullPath() {
      return Path.Combine(Application.persistentDataPath, SAVED_DATA_FILE_PATH, SAVED_DATA_FILE_NAME);
    }

    private void CreateDirectory() {
      string directory = GetDirectory();

      if (!Directory.Exists(directory)) {
        Directory.CreateDirectory(directory);
      }
    }
  }
}
