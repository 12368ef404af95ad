/*
 * Drives a settings dialog that switches between online and offline connection modes and edits the
 * matching server details in the saved data. Show awaits the base Show and then RefreshPanel.
 * RefreshPanel reads the saved mode: online mode fetches host and port for the saved class code
 * from the backend and shows them read-only, while offline mode fills editable fields from the
 * saved offline info. The mode buttons flip and save the mode, then refresh again. The class code
 * edit button opens the register-class-code dialog, whose REGISTERED result updates the online
 * texts. Save buttons validate, write the saved data and hide.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.Serialization;
using TMPro;
using Telbenix.Core;
using Telbenix.Root;
using UnityEngine;
using UnityEngine.UI;
using VContainer;

namespace Telbenix.Client
{
    public sealed class ClientServerOptionVRViewerWorkSubSceneViewObject : ViewObjectBase
    {
        [OdinSerialize] private readonly Button _onlineBtn;
        [OdinSerialize] private readonly Button _offlineBtn;
        [OdinSerialize] private readonly Button _closeBtn;
        /// <summary>
        /// Each panel's root is turned on or off as a whole by RefreshPanel and the mode buttons.
        /// </summary>
        [OdinSerialize] private readonly OnlinePanel _onlinePanel;
        [OdinSerialize] private readonly OfflinePanel _offlinePanel;
        
        [Inject] private readonly IRootSavedDataRepository _rootSavedDataRepository;
        [Inject] private readonly ClientCircleProgressMainSceneViewObject _clientCircleProgressMainSceneViewObject;
        [Inject] private readonly ClientToastMessageMainSceneViewObject _clientToastMessageMainSceneViewObject;
        [Inject] private readonly ClientRegisterClassCodeVRViewerWorkSubSceneViewObject _clientRegisterClassCodeVRViewerWorkSubSceneViewObject;
        
        /// <summary>
        /// Token source of the online refresh now running, or null; a newer refresh or hiding
        /// cancels it.
        /// </summary>
        private CancellationTokenSource _refreshOnlinePanelCTS;
        
        /// <summary>
        /// Host, port and code are plain text here, filled by the backend lookup or the register
        /// dialog rather than by typing.
        /// </summary>
        public class OnlinePanel
        {
        	public GameObject root;
        	public TMP_Text serverIpText;
        	public TMP_Text serverPortText;
        	public TMP_Text classCodeText;
        	public Button classCodeEditBtn;
        	public Button saveBtn;
        	public Button cancelBtn;
        }
        
        /// <summary>
        /// Offline mode lets the user type host, port and code directly.
        /// </summary>
        public class OfflinePanel
        {
        	public GameObject root;
        	public TMP_InputField serverIpInputField;
        	public TMP_InputField serverPortInputField;
            public TMP_InputField classCodeInputField;
            public Button getLocalIpBtn;
        	public Button saveBtn;
        	public Button cancelBtn;
        }
        
        /// <summary>
        /// Both branches clear the other mode's fields, so values from one mode never linger behind
        /// the hidden panel.
        /// </summary>
        private async UniTask RefreshPanel(CancellationToken cancellationToken = default)
        {
            var savedData = _rootSavedDataRepository.GetSavedData();
            
            if (savedData.connectionMode == ConnectionMode.ONLINE)
            {
                // Only the button matching the current mode is visible; pressing it switches to
                // the other mode.
                _onlineBtn.gameObject.SetActive(true);
                _offlineBtn.gameObject.SetActive(false);
                
                // Host and port stay blank until the lookup returns, so after a failed lookup the
                // online save check rejects the panel.
                _onlinePanel.serverIpText.text = string.Empty;
                _onlinePanel.serverPortText.text = string.Empty;
                _onlinePanel.classCodeText.text = savedData.onlineInfo.classCode;
                
                _offlinePanel.serverIpInputField.text = string.Empty;
                _offlinePanel.serverPortInputField.text = string.Empty;
                _offlinePanel.classCodeInputField.text = string.Empty;
                
                _onlinePanel.root.SetActive(true);
                _offlinePanel.root.SetActive(false);

                // Cancels an earlier refresh still waiting on the backend, so an older, slower
                // reply cannot overwrite newer texts.
                _refreshOnlinePanelCTS?.Cancel();
                _refreshOnlinePanelCTS = null;

                var currentRefreshOnlinePanelCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _refreshOnlinePanelCTS = currentRefreshOnlinePanelCTS;
                
                try
                {
                    await _clientCircleProgressMainSceneViewObject.Show(currentRefreshOnlinePanelCTS.Token);
                    
                    string classCode = savedData.onlineInfo.classCode;

                    var appAccessInfoResult =
                        await BackendUtility.GetAppAccessInfo(classCode, currentRefreshOnlinePanelCTS.Token);
                    // On failure the texts stay as set above: empty host and port, saved code
                    // shown.
                    if (!appAccessInfoResult.Item1)
                    {
                        _clientToastMessageMainSceneViewObject.ShowAndAutoHide("FAILED_GET_APP_ACCESS_INFO", 2f).Forget();

                        return;
                    }

                    var appAccessInfoResponse = appAccessInfoResult.Item2;

                    _onlinePanel.serverIpText.text = appAccessInfoResponse.data.access_host;
                    // A missing port shows as "0", which is non-empty and passes the online save
                    // check.
                    _onlinePanel.serverPortText.text = (appAccessInfoResponse.data.access_port ?? 0).ToString();
                    _onlinePanel.classCodeText.text = classCode;
                }
                catch (System.Exception e) when (e is not System.OperationCanceledException)
                {
                    // Any error other than cancellation gets the same toast as a failed lookup.
                    _clientToastMessageMainSceneViewObject.ShowAndAutoHide("FAILED_GET_APP_ACCESS_INFO", 2f).Forget();
                }
                catch
                {
                }
                finally
                {
                    // Runs on every exit path, including the early return after a failed lookup.
                    await _clientCircleProgressMainSceneViewObject.Hide();
                    
                    // Clears only this run's source, so a newer refresh keeps its own.
                    if (_refreshOnlinePanelCTS == currentRefreshOnlinePanelCTS)
                    {
                        _refreshOnlinePanelCTS = null;
                    }

                    currentRefreshOnlinePanelCTS.Dispose();
                }
            }
            else // ConnectionMode.OFFLINE
            {
                _onlineBtn.gameObject.SetActive(false);
                _offlineBtn.gameObject.SetActive(true);
                
                _onlinePanel.serverIpText.text = string.Empty;
                _onlinePanel.serverPortText.text = string.Empty;
                _onlinePanel.classCodeText.text = string.Empty;
                
                // An empty saved IP falls back to the device's local address.
                _offlinePanel.serverIpInputField.text = string.IsNullOrEmpty(savedData.offlineInfo.serverIp) ? ClientNetworkUtility.GetLocalIp() : savedData.offlineInfo.serverIp;
                _offlinePanel.serverPortInputField.text = string.IsNullOrEmpty(savedData.offlineInfo.serverPort.ToString()) ? OfflineInfo.DEFAULT_SERVER_TCP_PORT.ToString() : savedData.offlineInfo.serverPort.ToString();
                _offlinePanel.classCodeInputField.text = savedData.offlineInfo.classCode;
                
                _onlinePanel.root.SetActive(false);
                _offlinePanel.root.SetActive(true);
            }
        }

        /// <summary>
        /// Checks the displayed texts, not saved data, so it judges what the lookup or the register
        /// dialog last put there; the code must be exactly 6 characters after trimming, e.g.
        /// "AB12CD" passes and "AB12C" fails.
        /// </summary>
        private bool IsValidOnlineClassCodeInputField()
        {
            string serverIp = _onlinePanel.serverIpText.text.Trim();
            string serverPort = _onlinePanel.serverPortText.text.Trim();
            string classCode = _onlinePanel.classCodeText.text.Trim();
            
            if (string.IsNullOrEmpty(serverIp) || string.IsNullOrEmpty(serverPort) || string.IsNullOrEmpty(classCode) || classCode.Length != 6)
            {
                return false;
            }

            return true;
        }

        private bool IsValidOfflineIpInputField()
        {
            string serverIp = _offlinePanel.serverIpInputField.text.Trim();

            return !string.IsNullOrEmpty(serverIp);
        }

        /// <summary>
        /// The range rule belongs to ClientNetworkUtility.IsValidPort; the empty check runs before
        /// it.
        /// </summary>
        private bool IsValidOfflinePortInputField()
        {
            string serverPort = _offlinePanel.serverPortInputField.text.Trim();

            return !string.IsNullOrEmpty(serverPort) && ClientNetworkUtility.IsValidPort(serverPort);
        }

        /// <summary>
        /// Calls int.Parse on the field text, so OnOfflineSaveBtnClicked runs it only after
        /// IsValidOfflinePortInputField has passed, and that order must stay.
        /// </summary>
        private bool IsPortAvailableOfflinePortInputField()
        {
            return ClientNetworkUtility.IsPortAvailable(int.Parse(_offlinePanel.serverPortInputField.text.Trim()));
        }

        /// <summary>
        /// Same 6-character rule as the online check.
        /// </summary>
        private bool IsValidOfflineClassCodeInputField()
        {
            string classCode = _offlinePanel.classCodeInputField.text.Trim();

            return !string.IsNullOrEmpty(classCode) && classCode.Length == 6;
        }

        /// <summary>
        /// The panel is filled only after the base Show completes, and the same token can end the
        /// refresh.
        /// </summary>
        public override async UniTask Show(CancellationToken cancellationToken = default)
        {
            await base.Show(cancellationToken);
            
            await RefreshPanel(cancellationToken);
        }
        
        protected override void OnInitialized()
        {
            base.OnInitialized();
            
            // As in the register dialog, listeners exist only between SHOWING and HIDING.
            AddToFirstDisposable(CurrentVisualStatus.Subscribe(_status =>
            {
                switch (_status)
                {
                    case VisualStatus.SHOWING:
                        OnShowing();
                        break;
                    case VisualStatus.HIDING:
                        OnHiding();
                        break;
                }
            }));
        }
        
        private void OnShowing()
        {
            _onlineBtn.onClick.AddListener(OnOnlineBtnClicked);
            _offlineBtn.onClick.AddListener(OnOfflineBtnClicked);
            
            _onlinePanel.classCodeEditBtn.onClick.AddListener(OnOnlineClassCodeEditBtnClicked);
            _onlinePanel.saveBtn.onClick.AddListener(OnOnlineSaveBtnClicked);
            _onlinePanel.cancelBtn.onClick.AddListener(OnOnlineCancelBtnClicked);
            
            _offlinePanel.getLocalIpBtn.onClick.AddListener(OnOfflineGetLocalIpBtnClicked);
            _offlinePanel.saveBtn.onClick.AddListener(OnOfflineSaveBtnClicked);
            _offlinePanel.cancelBtn.onClick.AddListener(OnOfflineCancelBtnClicked);
            
            _closeBtn.onClick.AddListener(OnCloseBtnClicked);
        }
        
        private void OnHiding()
        {
            // Cancels a pending online lookup so it stops writing into a hidden panel.
            _refreshOnlinePanelCTS?.Cancel();
            _refreshOnlinePanelCTS = null;
            
            _onlineBtn.onClick.RemoveListener(OnOnlineBtnClicked);
            _offlineBtn.onClick.RemoveListener(OnOfflineBtnClicked);
            
            _onlinePanel.classCodeEditBtn.onClick.RemoveListener(OnOnlineClassCodeEditBtnClicked);
            _onlinePanel.saveBtn.onClick.RemoveListener(OnOnlineSaveBtnClicked);
            _onlinePanel.cancelBtn.onClick.RemoveListener(OnOnlineCancelBtnClicked);
            
            _offlinePanel.getLocalIpBtn.onClick.RemoveListener(OnOfflineGetLocalIpBtnClicked);
            _offlinePanel.saveBtn.onClick.RemoveListener(OnOfflineSaveBtnClicked);
            _offlinePanel.cancelBtn.onClick.RemoveListener(OnOfflineCancelBtnClicked);
            
            _closeBtn.onClick.RemoveListener(OnCloseBtnClicked);
        }

        /// <summary>
        /// This button is visible while the mode is ONLINE, so clicking it switches to OFFLINE. The
        /// panels swap at once, the mode is saved, and RefreshPanel then fills the offline fields.
        /// </summary>
        private void OnOnlineBtnClicked()
        {
            _onlinePanel.root.SetActive(false);
            _offlinePanel.root.SetActive(true);

            _rootSavedDataRepository.GetSavedData().connectionMode = ConnectionMode.OFFLINE;
            _rootSavedDataRepository.SaveSavedData();
            
            // Runs with RunCT and is not awaited, so the click returns at once.
            RefreshPanel(RunCT).Forget();
        }

        /// <summary>
        /// Mirror of the online button: it switches to ONLINE, and RefreshPanel then runs a backend
        /// lookup.
        /// </summary>
        private void OnOfflineBtnClicked()
        {
            _onlinePanel.root.SetActive(true);
            _offlinePanel.root.SetActive(false);
            
            _rootSavedDataRepository.GetSavedData().connectionMode = ConnectionMode.ONLINE;
            _rootSavedDataRepository.SaveSavedData();
            
            RefreshPanel(RunCT).Forget();
        }

        private void OnOnlineClassCodeEditBtnClicked()
        {
            // Only a REGISTERED result updates the texts, while CLOSE leaves them as they are; the
            // register dialog has already saved the code.
            _clientRegisterClassCodeVRViewerWorkSubSceneViewObject.Show((result, serverIp, serverPort, classCode) =>
            {
                if (result == ClientRegisterClassCodeVRViewerWorkSubSceneViewObject.Result.REGISTERED)
                {
                    _onlinePanel.serverIpText.text = serverIp;
                    _onlinePanel.serverPortText.text = serverPort.ToString();
                    _onlinePanel.classCodeText.text = classCode;
                }
            }, RunCT).Forget();
        }

        /// <summary>
        /// Stores only the class code; host and port texts are not saved.
        /// </summary>
        private void OnOnlineSaveBtnClicked()
        {
            if (!IsValidOnlineClassCodeInputField())
            {
                _clientToastMessageMainSceneViewObject.ShowAndAutoHide("INVALID_CLASS_CODE", 2f).Forget();

                return;
            }
            
            // Trimmed to match what the validation checked.
            _rootSavedDataRepository.GetSavedData().onlineInfo.classCode = _onlinePanel.classCodeText.text.Trim();
            _rootSavedDataRepository.SaveSavedData();

            Hide().Forget();
        }

        private void OnOnlineCancelBtnClicked()
        {
            Hide().Forget();
        }

        private void OnOfflineGetLocalIpBtnClicked()
        {
            _offlinePanel.serverIpInputField.text = ClientNetworkUtility.GetLocalIp();
        }

        /// <summary>
        /// Checks run in order: IP, port format, port availability, class code; the first failure
        /// shows its toast and nothing is saved.
        /// </summary>
        private void OnOfflineSaveBtnClicked()
        {
            if (!IsValidOfflineIpInputField())
            {
                _clientToastMessageMainSceneViewObject.ShowAndAutoHide("INVALID_IP_ADDRESS", 2f).Forget();

                return;
            }
            
            if (!IsValidOfflinePortInputField())
            {
                _clientToastMessageMainSceneViewObject.ShowAndAutoHide("INVALID_PORT_NUMBER", 2f).Forget();

                return;
            }
            
            if (!IsPortAvailableOfflinePortInputField())
            {
                _clientToastMessageMainSceneViewObject.ShowAndAutoHide("PORT_NOT_AVAILABLE", 2f).Forget();

                return;
            }
            
            if (!IsValidOfflineClassCodeInputField())
            {
                _clientToastMessageMainSceneViewObject.ShowAndAutoHide("INVALID_CLASS_CODE", 2f).Forget();

                return;
            }
            
            var savedData = _rootSavedDataRepository.GetSavedData();
            savedData.offlineInfo.serverIp = _offlinePanel.serverIpInputField.text.Trim();
            // Parse is reached only after both port checks have passed.
            savedData.offlineInfo.serverPort = int.Parse(_offlinePanel.serverPortInputField.text.Trim());
            savedData.offlineInfo.classCode = _offlinePanel.classCodeInputField.text.Trim();
            _rootSavedDataRepository.SaveSavedData();

            Hide().Forget();
        }

        /// <summary>
        /// Hides without saving; the next Show refills the offline fields from saved data, so
        /// unsaved edits are lost.
        /// </summary>
        private void OnOfflineCancelBtnClicked()
        {
            Hide().Forget();
        }
        
        private void OnCloseBtnClicked()
        {
            Hide().Forget();
        }
    }
}
