/*
 * Gives the whole game one access point for creating, reading, updating and deleting the stored
 * user, and passes each call to the service that AuthenticationServiceFactory builds in Awake. The
 * Instance getter returns the controller already in the scene, or creates a new GameObject to host
 * one. Awake keeps the first controller and destroys any later copy. Each operation checks that
 * the service exists first. If it does not, the operation logs an error and returns without
 * throwing, and reads return null.
 */
using System.Threading.Tasks;
using Features.Authentication.Native;
using UnityEngine;

namespace Features.Authentication
{
    /// <summary>
    /// Singleton controller class used to control the authentication workflow
    /// </summary>
    public class AuthenticationController : MonoBehaviour
    {
        // Providing object ref to use singleton object across whole project
        private static AuthenticationController _instance;
        /// <summary>
        /// This is assigned only in Awake, so it stays null on a controller whose Awake has not run
        /// or that was destroyed as a duplicate.
        /// </summary>
        private IAuthenticationService _authenticationService;

        public static AuthenticationController Instance
        {
            get
            {
                if (_instance == null)
                {
                    // If the getter finds a controller before that controller's Awake has run,
                    // _instance already equals it, so the duplicate check in Awake lets it
                    // through.
                    _instance = FindFirstObjectByType<AuthenticationController>();

                    if (_instance == null)
                    {
                        _instance = new GameObject("AuthenticationController").AddComponent<AuthenticationController>();
                    }
                }

                return _instance;
            }
        }

        private void Awake()
        {
            // A second controller destroys its own GameObject, so _instance keeps pointing at the
            // first one.
            if (_instance != null && _instance != this)
            {
                // Destroying duplicate object if already created
                Destroy(gameObject);
                return;
            }

            _instance = this;

            _authenticationService = AuthenticationServiceFactory.CreateService();
        }

        public async Task CreateUserAsync(UserData userData)
        {
            if (_authenticationService == null)
            {
                Debug.LogError("Authentication service not initialized.");
                return;
            }

            await _authenticationService.CreateAsync(userData);
        }


        public async Task<UserData> ReadUserAsync()
        {
            if (_authenticationService == null)
            {
                Debug.LogError("Authentication service not initialized.");
                // The caller gets null here, which is the same result it gets when no user is
                // stored.
                return null;
            }

            return await _authenticationService.ReadAsync();
        }

        public async Task UpdateUserAsync(UserData userData)
        {
            if (_authenticationService == null)
            {
                Debug.LogError("Authentication service not initialized.");
                return;
            }

            await _authenticationService.UpdateAsync(userData);
        }

        public async Task DeleteUserAsync()
        {
            if (_authenticationService == null)
            {
                Debug.LogError("Authentication service not initialized.");
                return;
            }

            await _authenticationService.DeleteAsync();
        }
    }
}
