/*
 * Drives the login form: it restores a remembered username, masks the password, moves focus
 * between the two fields with Tab and Shift+Tab, and submits on Enter or on the button. A submit
 * checks for empty fields, calls AuthManager.Login, and then saves or clears the remembered
 * username. It next requests the floor list and loads the scene named by the first allowed floor's
 * id. If the request fails or no such floor is found, it loads nextScene instead.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class LoginUI : MonoBehaviour
{
    [Header("Login UI Elements")]
    [SerializeField, Tooltip("Input field for the username"), Space(10)]
    private TMP_InputField usernameInput;

    [SerializeField, Tooltip("Input field for the password")]
    private TMP_InputField passwordInput;

    [SerializeField, Tooltip("Toggle for 'Remember Me' option")]
    private Toggle rememberMeToggle;

    [SerializeField, Tooltip("Button to submit login")]
    private Button loginButton;

    [SerializeField, Tooltip("TextfieldSprite when showing error messages or not filled in")]
    private Sprite textfieldDeniedSprite;

    /// <summary>
    /// Loaded when no allowed floor with an id comes back after login.
    /// </summary>
    [SerializeField, Tooltip("Name of the scene to load after successful login")]
    private string nextScene;

    // Tab navigation components
    private Selectable[] selectables;
    /// <summary>
    /// Index into selectables of the last focused field. It is kept between Tab presses, so focus
    /// still moves on when the current selection is outside the list.
    /// </summary>
    private int currentIndex = 0;

    // Set while a login is awaited, so Enter or a second click does not send another one.
    private bool isLoggingIn;

    private void Start()
    {
        loginButton.onClick.AddListener(OnLoginButtonClicked);

        // Load saved username if it exists
        string savedUsername = PlayerPrefs.GetString("SavedUsername", "");

        // A name is stored only after a successful login with Remember Me on, so the toggle is
        // turned back on along with the name.
        if (!string.IsNullOrEmpty(savedUsername))
        {
            usernameInput.text = savedUsername;
            rememberMeToggle.isOn = true;
        }

        // Configure password field to hide text
        if (passwordInput != null)
        {
            passwordInput.contentType = TMP_InputField.ContentType.Password;
            passwordInput.asteriskChar = '*';
            passwordInput.ForceLabelUpdate();
        }

        // Setup tab navigation
        selectables = new Selectable[] { usernameInput, passwordInput };
        
        // Focuses the username field at start, so typing can begin without a click.
        if (selectables.Length > 0 && selectables[0] != null)
        {
            selectables[0].Select();
            if (usernameInput != null)
            {
                usernameInput.ActivateInputField();
            }
        }
    }

    private void OnGUI()
    {
        // Handle Tab key in OnGUI for immediate response
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Tab)
        {
            // Marks the Tab event as used so that other OnGUI handlers ignore it, then moves the
            // focus.
            Event.current.Use();
            HandleTabNavigationImmediate();
        }
    }
    
    private void HandleTabNavigationImmediate()
    {
        var keyboard = Keyboard.current;
        if (keyboard == null) return;
        
        bool shiftPressed = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
        
        var eventSystem = EventSystem.current;
        var selectedObj = eventSystem.currentSelectedGameObject;
        
        // When focus is on something outside the list, currentIndex keeps its last value and the
        // move starts from there.
        if (selectedObj != null)
        {
            for (int i = 0; i < selectables.Length; i++)
            {
                if (selectables[i] != null && selectables[i].gameObject == selectedObj)
                {
                    currentIndex = i;
                    break;
                }
            }
        }
        
        // Wraps around the list. With two fields, Shift+Tab from index 0 gives -1, which becomes
        // 1, and Tab from index 1 gives 2, which becomes 0.
        if (shiftPressed)
        {
            currentIndex--;
            if (currentIndex < 0)
                currentIndex = selectables.Length - 1;
        }
        else
        {
            currentIndex++;
            if (currentIndex >= selectables.Length)
                currentIndex = 0;
        }
        
        var nextSelectable = selectables[currentIndex];
        if (nextSelectable != null)
        {
            nextSelectable.Select();
            // Selecting a field does not open it for typing; ActivateInputField places the caret
            // in it.
            if (nextSelectable is TMP_InputField inputField)
            {
                inputField.ActivateInputField();
            }
        }
    }

    private void Update()
    {
        HandleEnterKey();
    }
    
    private void HandleEnterKey()
    {
        var keyboard = Keyboard.current;
        if (keyboard == null) return;
        
        if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
        {
            var selectedObj = EventSystem.current.currentSelectedGameObject;
            // Enter submits only while one of the two fields has focus, so pressing it anywhere
            // else does nothing.
            if (selectedObj == usernameInput?.gameObject || selectedObj == passwordInput?.gameObject)
            {
                OnLoginButtonClicked();
            }
        }
    }

    private async void OnLoginButtonClicked()
    {
        if (isLoggingIn) return;
        string username = usernameInput.text;
        string password = passwordInput.text;
        
        // Each empty field is marked with the denied sprite, and no request is sent.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            Debug.LogWarning("Username or password is empty.");
            if (string.IsNullOrEmpty(username))
            {
                usernameInput.image.sprite = textfieldDeniedSprite;
            }
            if (string.IsNullOrEmpty(password))
            {
                passwordInput.image.sprite = textfieldDeniedSprite;
            }
            return;
        }

        Debug.Log($"Attempting login with Username: {username}.");

        isLoggingIn = true;
        var loginResult = await LazySingleton<AuthManager>.Instance.Login(username, password);

        if (!loginResult.IsSuccess)
        {
            // The flag is cleared only on failure so the user can retry. On success it stays set
            // while the floor fetch and scene load go ahead.
            isLoggingIn = false;
            Debug.LogError($"Login failed: {loginResult.ErrorMessage}");
            usernameInput.image.sprite = textfieldDeniedSprite;
            passwordInput.image.sprite = textfieldDeniedSprite;
            return;
        }

        // The saved name changes only after the server accepts the login, so a failed attempt
        // never alters it.
        if (rememberMeToggle.isOn)
        {
            PlayerPrefs.SetString("SavedUsername", username);
        }
        else
        {
            PlayerPrefs.DeleteKey("SavedUsername");
        }

        Debug.Log("Login successful!");
        
        // Fetch floors from backend after successful login
        Debug.Log("Fetching floors after login...");
        var fetchResult = await LazySingleton<AuthManager>.Instance.HttpRequest.GetAsync<FloorValue[]>("maps/user/floors");
        if (fetchResult.IsSuccess && fetchResult.Value != null && fetchResult.Value.Length > 0)
        {
            // Takes the first floor with isAllowed set, in the order the server returned them. Its
            // id is then used as the scene name.
            FloorValue target = Array.Find(fetchResult.Value, f => f.isAllowed);
            if (target != null && !string.IsNullOrEmpty(target.id))
            {
                Debug.Log($"Loading first allowed floor: {target.id}");
                UnityEngine.SceneManagement.SceneManager.LoadScene(target.id);
                return;
            }
        }
        Debug.LogWarning("No allowed floors found or fetch failed; falling back to nextScene.");
        UnityEngine.SceneManagement.SceneManager.LoadScene(nextScene);
    }
}
