/*
 * Keeps one Base64 salt per key in its own file under the persistent data folder, and creates the
 * folder before any read or write. GetBase64Salt returns a stored non-empty salt and otherwise
 * writes a new one. GetRegeneratedBase64Salt always writes a new salt and discards the previous
 * one.
 */
using System.IO;
using Telbenix.Utility;
using UnityEngine;

namespace Telbenix.Root {
  public sealed class RootSaltFileRepository : RootRepositoryBase, IRootSaltRepository {
    private const string SALT_FILE_PATH = "data/";
    /// <summary>
    /// The key becomes the file name, so the key "sd_s" maps to data/sd_s.dat.
    /// </summary>
    private const string SALT_FILE_NAME = "{0}.dat";

    public string GetBase64Salt(string key) {
      CreateDirectory();

      string filepath = GetFullPath(key);

      if (File.Exists(filepath)) {
        string salt = File.ReadAllText(filepath);

        // An empty file is treated like a missing one, so a fresh salt is generated and written in
        // its place.
        if (string.IsNullOrEmpty(salt)) {
          salt = SaveBase64Salt(key);
        }

        return salt;
      }

      return SaveBase64Salt(key);
    }

    public string GetRegeneratedBase64Salt(string key) {
      CreateDirectory();

      return SaveBase64Salt(key);
    }

    private string GetDirectory() {
      return Path.Combine(Application.persistentDataPath, SALT_FILE_PATH);
    }

    private string GetFullPath(string key) {
      return Path.Combine(Application.persistentDataPath, SALT_FILE_PATH, string.Format(SALT_FILE_NAME, key));
    }

    private void CreateDirectory() {
      string directory = GetDirectory();

      if (!Directory.Exists(directory)) {
        Directory.CreateDirectory(directory);
      }
    }

    private string SaveBase64Salt(string key) {
      string filepath = GetFullPath(key);

      string salt = Cryptography.GenerateBase64Salt();

      // Overwrites any existing file for the key.
      File.WriteAllText(filepath, salt);

      return salt;
    }
  }
}
