/*
 * Runs a dialog that takes a class code, checks it against the backend and, if the lookup
 * succeeds, saves it and passes the host, port and code to a callback from the caller.
 * Show(onResult, …) stores the callback before the base Show runs. The visual-status subscription
 * set up in OnInitialized attaches the button listeners on SHOWING. On HIDING it detaches them,
 * cancels any running lookup and drops the callback. The callback fires only after Hide finishes,
 * with REGISTERED or CLOSE.
 */
using System;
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
    public sealed class ClientRegisterClassCodeVRViewerWorkSubSceneViewObject : ViewObjectBase
    {
        /// <summary>
        /// Outcome passed as the first callback argument; CLOSE always comes with empty strings and
        /// port 0.
        /// </summary>
        public enum Result : int
        {
            REGISTERED,
            CLOSE
        }
        
        [OdinSerialize] private readonly TMP_InputField _classCodeInputField;
        [OdinSerialize] private readonly Button _registerBtn;
        [OdinSerialize] private readonly Button _closeBtn;
        
        [Inject] private readonly IRootSavedDataRepository _rootSavedDataRepository;
        [Inject] private readonly ClientCircleProgressMainSceneViewObject _clientCircleProgressMainSceneViewObject;
        [Inject] private readonly ClientToastMessageMainSceneViewObject _clientToastMessageMainSceneViewObject;

        /// <summary>
        /// Arguments are result, host, port and class code; the field is set by Show(onResult, …)
        /// and cleared on hiding and on disposal.
        /// </summary>
        private Action<Result, string, int, string> _onResult;
        /// <summary>
        /// Token source of the lookup now running, or null; each click replaces it and OnHiding
        /// cancels it.
        /// </summary>
        private CancellationTokenSource _registerCTS;

        /// <summary>
        /// A later call replaces the callback stored by an earlier one.
        /// </summary>
        public async UniTask Show(Action<Result, string, int, string> onResult, CancellationToken cancellationToken = default)
        {
            _onResult = onResult;
            
            await Show(cancellationToken);
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Drops the callback when the first disposables are released, so the view keeps no
            // reference to the caller.
            AddToFirstDisposable(Disposable.Create(() =>
            {
                _onResult = null;
            }));
            
            // Listeners exist only between SHOWING and HIDING, so a hidden dialog has no click
            // handlers; other statuses are ignored.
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
            // Each showing starts with an empty entry.
            _classCodeInputField.text = string.Empty;
            
            _registerBtn.onClick.AddListener(OnRegisterBtnClicked);
            _closeBtn.onClick.AddListener(OnCloseBtnClicked);
        }
        
        private void OnHiding()
        {
            _registerCTS?.Cancel();
            _registerCTS = null;
            
            _registerBtn.onClick.RemoveListener(OnRegisterBtnClicked);
            _closeBtn.onClick.RemoveListener(OnCloseBtnClicked);
            
            _onResult = null;
        }
        
        /// <summary>
        /// Cancellation is caught below; other exceptions are not caught in this method.
        /// </summary>
        private async void OnRegisterBtnClicked()
        {
            // A second click cancels the first lookup, so only the latest entry can save and
            // report.
            _registerCTS?.Cancel();
            _registerCTS = null;
            
            // Linked to RunCT, so the lookup also stops when that token is cancelled.
            var currentRegisterCTS = CancellationTokenSource.CreateLinkedTokenSource(RunCT);
            _registerCTS = currentRegisterCTS;
            
            try
            {
                // The awaits use the linked token, so a newer click or hiding the dialog stops a
                // lookup already under way before it saves or reports.
                await _clientCircleProgressMainSceneViewObject.Show(currentRegisterCTS.Token);
                
                // Trimmed, so " AB12CD " is sent, saved and reported as "AB12CD".
                string classCode = _classCodeInputField.text.Trim();
                
                var appAccessInfoResult = await BackendUtility.GetAppAccessInfo(classCode, currentRegisterCTS.Token);
                // On failure nothing is saved and the dialog stays open for another try; the
                // finally still hides the spinner.
                if (!appAccessInfoResult.Item1)
                {
                    _clientToastMessageMainSceneViewObject.ShowAndAutoHide("FAILED_REGISTER_CLASS_CODE", 2f).Forget();
                    
                    return;
                }
                
                var appAccessInfoResponse = appAccessInfoResult.Item2;
                
                // The code is saved before the dialog closes, independent of what the callback
                // does.
                _rootSavedDataRepository.GetSavedData().onlineInfo.classCode = classCode;
                _rootSavedDataRepository.SaveSavedData();
                
                // Copied to a local because hiding runs OnHiding, which nulls _onResult before
                // this continuation fires.
                var onResult = _onResult;
                Hide().ContinueWith(() =>
                {
                    // A missing port is reported as 0.
                    onResult?.Invoke(Result.REGISTERED, appAccessInfoResponse.data.access_host,
                        appAccessInfoResponse.data.access_port ?? 0, classCode);
                }).Forget();
            }
            catch (OperationCanceledException)
            {
                // ignore cancellation
            }
            finally
            {
                // Runs after success, failure and cancellation, so the spinner never stays up.
                await _clientCircleProgressMainSceneViewObject.Hide();
                
                // Clears the field only if it still points at this run, so the source of a newer
                // click is kept.
                if (_registerCTS == currentRegisterCTS)
                {
                    _registerCTS = null;
                }

                currentRegisterCTS.Dispose();
            }
        }

        private void OnCloseBtnClicked()
        {
            // Local copy for the same reason as in the register path: hiding clears the field
            // first.
            var onResult = _onResult;
            Hide().ContinueWith(() =>
            {
                onResult?.Invoke(Result.CLOSE, string.Empty, 0, string.Empty);
            }).Forget();
        }
    }
}
