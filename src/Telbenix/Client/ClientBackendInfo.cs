/*
 * Gives the backend base URL from an environment variable, else a fixed default ending in a slash
 * that callers append paths to.
 */
namespace Telbenix.Client
{
    public class ClientBackendInfo
    {
        public static string hostAddress => System.Environment.GetEnvironmentVariable("TELBENIX_BACKEND_URL") ?? "https://api.backend.example:8190/";
    }
}
