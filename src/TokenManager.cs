/*
 * Requests a LiveKit access token and host from an HTTP endpoint, passing the room and participant
 * names as query parameters. The JSON reply is parsed into TokenResponse and TokenDetails with
 * JsonUtility. A hidden GameObject created in the static constructor serves as the log context.
 * Any failure is logged and then rethrown to the caller.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Utils;
using Debug = Utils.CustomLogger;
using static Utils.CustomLogger;

/// <summary>
/// JsonUtility matches field names to JSON keys, so these must match the reply shape
/// {"success":…,"token":{"host":…,"token":…}}.
/// </summary>
[Serializable]
public class TokenDetails
{
    public string host;
    public string token;
}

[Serializable]
public class TokenResponse
{
    public bool success;
    public TokenDetails token;
}

public static class TokenManager
{
    private static readonly GameObject _loggerContext;
    private static LoggerColor _loggerColor = LoggerColor.Yellow;

    /// <summary>
    /// Runs on first use of TokenManager; creating a GameObject requires the Unity main thread, so
    /// that first use must happen there. HideAndDontSave keeps the object out of the hierarchy and
    /// out of scene unloads.
    /// </summary>
    static TokenManager()
    {
        _loggerContext = new GameObject("Token Manager");
        _loggerContext.hideFlags = HideFlags.HideAndDontSave;
    }


    public static async Task<TokenDetails> FetchTokenAsync(string tokenApiUrl, string roomName,
        string participantName, int requestTimeoutSeconds = 10)
    {
        // This check sits outside the try, so its ArgumentException is logged only once and not
        // again by the catch below.
        if (string.IsNullOrEmpty(tokenApiUrl) || string.IsNullOrEmpty(roomName) || string.IsNullOrEmpty(participantName))
        {
            CustomLogger.LogError(_loggerContext,
                "Token API URL, Room Name, or Participant Name cannot be empty.", _loggerColor);
            throw new ArgumentException("Token API URL, Room Name, or Participant Name cannot be empty.");
        }

        // Only the two values are escaped; for example, "my room" becomes "my%20room". tokenApiUrl
        // is used as given, with "?" appended.
        string fetchUrl =
            $"{tokenApiUrl}?roomName={Uri.EscapeDataString(roomName)}&participantName={Uri.EscapeDataString(participantName)}";
        CustomLogger.Log(_loggerContext, $"Fetching token from: {fetchUrl}", _loggerColor);

        try
        {
            using (UnityWebRequest www = UnityWebRequest.Get(fetchUrl))
            {
                // UnityWebRequest.timeout is in seconds, and 0 means no timeout.
                www.timeout = requestTimeoutSeconds;
                var operation = www.SendWebRequest();
                // Yields until the request finishes; under Unity's synchronization context the
                // continuations resume on the main thread.
                while (!operation.isDone)
                    await Task.Yield();

                if (www.result != UnityWebRequest.Result.Success)
                {
                    string error =
                        $"Error: {www.error}, Code: {www.responseCode}, URL: {www.url}, Body: {www.downloadHandler?.text ?? "N/A"}";
                    CustomLogger.LogError(_loggerContext, $"Token fetch failed: {error}", _loggerColor);
                    throw new Exception($"Token fetch failed: {www.error} (HTTP {www.responseCode})");
                }

                string jsonResponse = www.downloadHandler.text;
                CustomLogger.Log(_loggerContext, $"Token response received ({jsonResponse?.Length ?? 0} characters).", _loggerColor);

                // JsonUtility throws on malformed JSON, and the catch below logs and rethrows
                // that.
                TokenResponse tokenResponse = JsonUtility.FromJson<TokenResponse>(jsonResponse);

                if (tokenResponse == null)
                {
                    CustomLogger.LogError(_loggerContext, "Failed to parse token response JSON.", _loggerColor);
                    throw new Exception("Invalid token response format - JSON parsing failed");
                }

                bool tokenInvalid = tokenResponse.token == null ||
                                    string.IsNullOrEmpty(tokenResponse.token.token) ||
                                    string.IsNullOrEmpty(tokenResponse.token.host);

                // Both the success flag and a non-empty token and host are required before the
                // details are returned.
                if (!tokenResponse.success || tokenInvalid)
                {
                    string reason = tokenInvalid ?
                        $"Token: '{(string.IsNullOrEmpty(tokenResponse.token?.token) ? "null" : "present")}', Host: '{tokenResponse.token?.host ?? "null"}'" :
                        "Token object itself is null";
                    CustomLogger.LogError(_loggerContext,
                        $"Invalid token response content. Success: {tokenResponse.success}, Details: {reason}",
                        _loggerColor);
                    throw new Exception("Invalid token response content received from server");
                }

                CustomLogger.Log(_loggerContext, $"Token fetched successfully. Host: {tokenResponse.token.host}",
                    _loggerColor);
                return tokenResponse.token;
            }
        }
        catch (Exception e)
        {
            // The error is logged with its stack trace, and the bare throw rethrows the original
            // exception with its stack intact.
            CustomLogger.LogError(_loggerContext, $"Token fetch error: {e.Message}\n{e.StackTrace}", _loggerColor);
            throw;
        }
    }
}
