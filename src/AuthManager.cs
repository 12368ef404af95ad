/*
 * Handles signing in and out against the backend and keeps the session across runs. On creation it
 * builds the shared HTTP client from the configured backend URL and restores any saved token and
 * login data from PlayerPrefs. Login posts the credentials, stores the result, gives the token to
 * the client, saves it and raises a static event. Logout clears the same state, deletes the saved
 * keys and raises its own event.
 */
using System.Threading.Tasks;
using UnityEngine;

public class AuthManager : LazySingleton<AuthManager>
{
	/// <summary>
	/// Static, so listeners can subscribe before the singleton exists; each gets a result equal to
	/// what Login returns.
	/// </summary>
	public static System.Action<ValueResult<LoginResData>> OnLoginSuccess;
	public static System.Action<ValueResult<LoginResData>> OnLoginFailure;
	public static System.Action OnLogout;

	private BaseHttpRequest httpRequest = null;
	public BaseHttpRequest HttpRequest { get => httpRequest; private set => httpRequest = value; }

	private LoginResData loginResData = null;
	public LoginResData LoginData { get => loginResData; private set => loginResData = value; }

	// Simple cache keys for persistence between runs
	private const string PREFS_TOKEN_KEY = "auth_token";
	private const string PREFS_LOGIN_DATA_KEY = "login_data";

	/// <summary>
	/// The client must exist before LoadCache, which hands it the saved token, so requests from the
	/// first frame on are authenticated.
	/// </summary>
	private void Awake()
	{
		HttpRequest = new BaseHttpRequest(ConstantsManager.Instance.BackendUrl);
		LoadCache();
	}

	public async Task<ValueResult<LoginResData>> Login(string username, string password)
	{
		Debug.Log($"AuthManager received login attempt for Username: {username}.");

		var loginResponse = await HttpRequest.PostAsync<LoginResData, LoginRequest>("auth/public/login", new LoginRequest { username = username, password = password });

		// On failure LoginData, the token and the cache are left as they were, so an earlier
		// session stays in place.
		if (!loginResponse.IsSuccess)
		{
			OnLoginFailure?.Invoke(ValueResult<LoginResData>.Failure(loginResponse.ErrorMessage));
			return ValueResult<LoginResData>.Failure(loginResponse.ErrorMessage);
		}

		LoginData = loginResponse.Value;

		// SaveCache reads the token back from HttpRequest, so it has to be set before the save.
		HttpRequest.SetToken(LoginData.token);

		// Cache token and login data for persistence
		SaveCache();

		OnLoginSuccess?.Invoke(ValueResult<LoginResData>.Success(loginResponse.Value));
		return ValueResult<LoginResData>.Success(loginResponse.Value);
	}

	public void Logout()
	{
		// Clear authentication state
		LoginData = null;

		// Clear the HTTP token
		HttpRequest.SetToken(null);

		// Clear persisted cache
		PlayerPrefs.DeleteKey(PREFS_TOKEN_KEY);
		PlayerPrefs.DeleteKey(PREFS_LOGIN_DATA_KEY);
		PlayerPrefs.Save();

		Debug.Log("User logged out.");
		OnLogout?.Invoke();
	}

	/// <summary>
	/// An empty token or null login data deletes its key instead of storing it, so the saved keys
	/// never hold blank values.
	/// </summary>
	private void SaveCache()
	{
		try
		{
			if (!string.IsNullOrEmpty(HttpRequest.Token))
			{
				PlayerPrefs.SetString(PREFS_TOKEN_KEY, HttpRequest.Token);
			}
			else
			{
				PlayerPrefs.DeleteKey(PREFS_TOKEN_KEY);
			}

			if (LoginData != null)
			{
				string loginJson = JsonUtility.ToJson(LoginData);
				PlayerPrefs.SetString(PREFS_LOGIN_DATA_KEY, loginJson);
			}
			else
			{
				PlayerPrefs.DeleteKey(PREFS_LOGIN_DATA_KEY);
			}

			PlayerPrefs.Save();
		}
		catch (System.Exception ex)
		{
			Debug.LogWarning($"AuthManager: failed to save cache: {ex.Message}");
		}
	}

	/// <summary>
	/// The token and the login data are restored independently: a missing, empty or unparsable
	/// value leaves that piece unset without affecting the other.
	/// </summary>
	private void LoadCache()
	{
		try
		{
			if (PlayerPrefs.HasKey(PREFS_TOKEN_KEY))
			{
				string token = PlayerPrefs.GetString(PREFS_TOKEN_KEY, null);

				if (!string.IsNullOrEmpty(token))
				{
					HttpRequest.SetToken(token);
				}
			}

			if (PlayerPrefs.HasKey(PREFS_LOGIN_DATA_KEY))
			{
				string loginJson = PlayerPrefs.GetString(PREFS_LOGIN_DATA_KEY, null);

				if (!string.IsNullOrEmpty(loginJson))
				{
					try
					{
						LoginData = JsonUtility.FromJson<LoginResData>(loginJson);
					}
					catch (System.Exception ex)
					{
						// If parsing fails, just ignore cached data and don't crash
						Debug.LogWarning($"AuthManager: failed to parse cached login data: {ex.Message}");
					}
				}
			}
		}
		catch (System.Exception ex)
		{
			Debug.LogWarning($"AuthManager: failed to load cache: {ex.Message}");
		}
	}
}
