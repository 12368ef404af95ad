using System.Threading.Tasks;
using Features.Authentication;
using Newtonsoft.Json;
using UnityEngine;

namespace Features.Authentication.Native
{
    /// <summary>
    /// Implementation of the authentication service using PlayerPrefs for Unity.
    /// Allows for local storage (Should not be used for any ecommerce related data)
    /// </summary>
    public class PlayerPrefsAuthenticationService : IAuthenticationService
    {
        /// <summary>
        /// Only one user is stored; all operations share this key, so a second create replaces the
        /// first.
        /// </summary>
        private const string UserDataKey = "UserData"; // The key we use in the PlayerPrefs for holding the user data

        public Task CreateAsync(UserData userData)
        {
            var userDataJson = JsonConvert.SerializeObject(userData);
            PlayerPrefs.SetString(UserDataKey, userDataJson);
            // Save forces the write to disk now rather than waiting for the app to quit.
            PlayerPrefs.Save();
            // PlayerPrefs calls are synchronous, so the task is already complete on return.
            return Task.CompletedTask;
        }

        /// this is where we read our Player data
        public Task<UserData> ReadAsync()
        {
            if (!PlayerPrefs.HasKey(UserDataKey))
            {
                // No key means no signed-in user; callers must handle null.
                return Task.FromResult<UserData>(null);
            }

            var userDataJson = PlayerPrefs.GetString(UserDataKey);
            UserData userData = null;
            try
            {
                // A stored value of "null" also deserializes to null without throwing.
                userData = JsonConvert.DeserializeObject<UserData>(userDataJson);
            }
            catch (JsonException ex) // Catch json errors instead of generic exception
            {
                Debug.LogError($"Error deserializing UserData from PlayerPrefs: {ex.Message}");
                // Corrupt data is removed so the next read reports no user instead of failing
                // again.
                PlayerPrefs.DeleteKey(UserDataKey); // remove potentially corrupted data.
                PlayerPrefs.Save();
                userData = null;
            }


            return Task.FromResult(userData);
        }

        /// <summary>
        /// Identical to create, so updating with no prior user simply stores a new one.
        /// </summary>
        public Task UpdateAsync(UserData userData) => CreateAsync(userData); //Update and create data. PlayerPrefs just overrides

        public Task DeleteAsync()
        {
            // Deleting a missing key is harmless, so delete can be called repeatedly.
            PlayerPrefs.DeleteKey(UserDataKey);
            PlayerPrefs.Save();
            return Task.CompletedTask;
        }
    }
}
