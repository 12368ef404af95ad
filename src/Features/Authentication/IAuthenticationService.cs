using System.Threading.Tasks;

namespace Features.Authentication
{
    /// <summary>
    /// An interface declaring the functions available to manipulate the
    /// services data depending on which platform the game is built for.
    /// </summary>
    public interface IAuthenticationService
    {
        /// <summary>
        /// Implementations may treat create as an overwrite of any existing user.
        /// </summary>
        Task CreateAsync(UserData userData);

        /// <summary>
        /// Returns null when no user is stored.
        /// </summary>
        Task<UserData> ReadAsync();

        Task UpdateAsync(UserData userData);
        Task DeleteAsync();
    }
}
