using Features.Authentication;
using Features.Authentication.Native;
using Newtonsoft.Json;
using UnityEngine;

namespace Features.Authentication
{
    /// <summary>
    /// Factory class which will create an object of the authentication service provider
    /// class required for the platform the game has been built to run on.
    /// </summary>
    public static class AuthenticationServiceFactory
    {
        public static IAuthenticationService CreateService()
        {
            // Always returns the PlayerPrefs backend, whatever the platform.
            return new PlayerPrefsAuthenticationService();
        }
    }

    /// <summary>
    /// This class represents what the service will return when it calls response data.
    /// Depending on the establishment's service implementation, the list of data may differ
    /// </summary>
    public record UserData
    {
        /// <summary>
        /// Init-only, so changing a field means building a new record and passing it to
        /// UpdateUserAsync.
        /// </summary>
        public string Id { get; init; }
        public string Name { get; init; }
        /// <summary>
        /// Serialized into storage along with the id and name.
        /// </summary>
        public string Token { get; init; }
    }
}
