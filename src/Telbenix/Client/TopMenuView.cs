/*
 * Runs the top menu of the VR viewer lobby, covering split screen and sorting settings, keeping
 * remote users, the class code, the collect view, options, and quit or log out. Show binds every
 * button and toggle listener and Hide unbinds the same set, so the two calls must be paired to
 * avoid doubled handlers. Most buttons resolve another view object from the container at click
 * time and show it, passing a callback where the result changes lobby state. The class code label
 * is refreshed every frame from the connected server repository.
 */
using Cysharp.Threading.Tasks;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using TMPro;
using Telbenix.Root;
using Telbenix.Utility;
using UnityEngine.UI;
using VContainer;

namespace Telbenix.Client
{
  public sealed class TopMenuView : SerializedMonoBehaviour
  {
    [OdinSerialize] private readonly Button splitScreenBtn;
    [OdinSerialize] private readonly Toggle pinToggle;
    [OdinSerialize] private readonly Button classCodeBtn;
    [OdinSerialize] private readonly TMP_Text classCodeText;
    [OdinSerialize] private readonly Toggle collectViewToggle;
    [OdinSerialize] private readonly Button optionBtn;
    [OdinSerialize] private readonly Button quitBtn;

    [Inject] private readonly IObjectResolver _objectResolver;
    [Inject] private readonly IRootSavedDataRepository _rootSavedDataRepository;
    [Inject] private readonly IRootConnectedServerRepository _rootConnectedServerRepository;
    [Inject] private readonly ClientVRViewerLiveKitService _clientVRViewerLiveKitService;

    public void Show()
    {
      classCodeText.text = _rootConnectedServerRepository.GetClassCode();
      // The toggle is synced to the service without notifying, before its listener is attached.
      pinToggle.SetIsOnWithoutNotify(_clientVRViewerLiveKitService.KeepRemoteUsers);
      splitScreenBtn.onClick.AddListener(OnSplitScreenBtnClicked);
      pinToggle.onValueChanged.AddListener(OnPinToggleValueChanged);
      classCodeBtn.onClick.AddListener(OnClassCodeBtnClicked);
      collectViewToggle.onValueChanged.AddListener(OnCollectViewToggleValueChanged);
      optionBtn.onClick.AddListener(OnOptionBtnClicked);
      quitBtn.onClick.AddListener(OnQuitOrLogOutBtnClicked);
      // This is set after the listener is attached, so if the toggle was off the change reaches
      // SetKeepRemoteUsers(true). If it was already on, the Toggle raises no event.
      pinToggle.isOn = true;
    }

    public void Hide()
    {
      // Removes exactly the handlers that Show added, so calling Hide without a prior Show removes
      // nothing.
      splitScreenBtn.onClick.RemoveListener(OnSplitScreenBtnClicked);
      pinToggle.onValueChanged.RemoveListener(OnPinToggleValueChanged);
      classCodeBtn.onClick.RemoveListener(OnClassCodeBtnClicked);
      collectViewToggle.onValueChanged.RemoveListener(OnCollectViewToggleValueChanged);
      optionBtn.onClick.RemoveListener(OnOptionBtnClicked);
      quitBtn.onClick.RemoveListener(OnQuitOrLogOutBtnClicked);
      classCodeText.text = string.Empty;
    }

    private void OnSplitScreenBtnClicked()
    {
      // The current settings are captured before the dialog opens. The callback compares the
      // dialog's choices against them, so only values that changed are forwarded to the lobby.
      var savedData = _rootSavedDataRepository.GetSavedData();
      var currentSplitScreenType = savedData.displayInfo.splitScreenType;
      var currentSortingType = savedData.displayInfo.sortingType;

      _objectResolver.Resolve<ClientLobbySplitScreenVRViewerWorkSubSceneViewObject>()
                     .Show(currentSplitScreenType, currentSortingType, (_splitScreenType, _sortingType) =>
                             {
                               // The lobby view is resolved when the callback runs, not when the
                               // dialog opens.
                               var vrViewerLobby = _objectResolver.Resolve<ClientLobbyVRViewerWorkSubSceneViewObject>();
                               
                               if (currentSplitScreenType != _splitScreenType)
                               {
                                 vrViewerLobby.OnSplitScreenTypeChanged(_splitScreenType);
                               }

                               if (currentSortingType != _sortingType)
                               {
                                 vrViewerLobby.OnSortingTypeChanged(_sortingType);
                               }
                             }
                          )
                     .Forget();
    }

    /// <summary>
    /// The service receives every toggle change, including the one that Show triggers.
    /// </summary>
    private void OnPinToggleValueChanged(bool isOn) { _clientVRViewerLiveKitService.SetKeepRemoteUsers(isOn); }

    private void OnClassCodeBtnClicked()
    {
      _objectResolver.Resolve<ClientLobbyConnectedServerInfoVRViewerWorkSubSceneViewObject>().Show().Forget();
    }

    /// <summary>
    /// The lobby view object is resolved on each change, so whichever instance the container
    /// returns at that moment receives the toggle state.
    /// </summary>
    private void OnCollectViewToggleValueChanged(bool isOn) { _objectResolver.Resolve<ClientLobbyVRViewerWorkSubSceneViewObject>().OnCollectViewToggleValueChanged(isOn); }

    private void OnOptionBtnClicked()
    {
      _objectResolver.Resolve<ClientLobbyOptionVRViewerWorkSubSceneViewObject>().Show().Forget();
    }

    /// <summary>
    /// Only the QUIT and LOG_OUT results act, and any other result does nothing here.
    /// </summary>
    private void OnQuitOrLogOutBtnClicked()
    {
      _objectResolver.Resolve<ClientQuitOrLogOutMainSceneViewObject>().Show(_result =>
                                                                            {
                                                                              switch (_result)
                                                                              {
                                                                                case ClientQuitOrLogOutMainSceneViewObject.Result.QUIT:
                                                                                  ApplicationExtensions.SafeQuit();

                                                                                  break;
                                                                                case ClientQuitOrLogOutMainSceneViewObject.Result.LOG_OUT:
                                                                                {
                                                                                  // autoEnter is cleared and saved before the
                                                                                  // transition starts, so the flag is persisted even
                                                                                  // if the scene change does not finish.
                                                                                  _rootSavedDataRepository.GetSavedData().autoEnter = false;
                                                                                  _rootSavedDataRepository.SaveSavedData();
                                                                                  // The order matters. The transition view is shown
                                                                                  // first and the lobby is hidden at once behind it,
                                                                                  // then the title view is shown, and the transition
                                                                                  // is hidden only after the title finishes showing.
                                                                                  _objectResolver.Resolve<ClientSceneTransitionMainSceneViewObject>().Show()
                                                                                                 .ContinueWith(() =>
                                                                                                               {
                                                                                                                 _objectResolver.Resolve<ClientLobbyVRViewerWorkSubSceneViewObject>().HideImmediately();
                                                                                                                 _objectResolver.Resolve<ClientTitleVRViewerWorkSubSceneViewObject>().Show().ContinueWith(() =>
                                                                                                                                                                                                         {
                                                                                                                                                                                                           _objectResolver.Resolve<ClientSceneTransitionMainSceneViewObject>().Hide().Forget();
                                                                                                                                                                                                         }
                                                                                                                                                                                                        )
                                                                                                                               .Forget();
                                                                                                               }
                                                                                                              )
                                                                                                 .Forget();
                                                                                }

                                                                                  break;
                                                                              }
                                                                            }
                                                                           )
                                                      .Forget();
    }

    /// <summary>
    /// Refreshes the label every frame, so a class code change in the repository appears without
    /// any event.
    /// </summary>
    private void LateUpdate() { classCodeText.text = _rootConnectedServerRepository.GetClassCode(); }
  }
}
