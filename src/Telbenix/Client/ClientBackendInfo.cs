namespace Telbenix.Client
{
    public class ClientBackendInfo
    {
        public static readonly string hostAddress = "https://api.backend.example:8190/";
    }
}
