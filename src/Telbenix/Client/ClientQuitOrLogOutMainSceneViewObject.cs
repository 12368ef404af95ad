/*
 * Provides a dialog offering cancel, log out, quit or close, and reports the choice as a Result to
 * a callback. Show with a callback stores it and awaits the inherited Show. It does not resolve a
 * callback already pending, so a second call replaces the first without invoking it. Listeners are
 * attached on SHOWING and removed on HIDING, which also clears the callback. Each handler captures
 * the callback, hides the dialog and invokes the callback only after Hide completes. Quitting and
 * logging out are only reported here, and the caller acts on them.
 */
using System;
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.Serialization;
using Telbenix.Core;
using UnityEngine.UI;

namespace Telbenix.Client
{
    public sealed class ClientQuitOrLogOutMainSceneViewObject : ViewObjectBase
    {
        /// <summary>
        /// Tells the callback which button was pressed. CLOSE is kept distinct from CANCEL so
        /// callers can tell them apart.
        /// </summary>
        public enum Result
        {
            CANCEL,
            QUIT,
            LOG_OUT,
            CLOSE
        }
        
        [OdinSerialize] private readonly Button _cancelBtn = null;
        [OdinSerialize] private readonly Button _logOutBtn = null;
        [OdinSerialize] private readonly Button _quitBtn = null;
        [OdinSerialize] private readonly Button _closeBtn = null;

        /// <summary>
        /// Holds the callback for the dialog on screen, or null. Show sets it, and HIDING and
        /// teardown clear it.
        /// </summary>
        private Action<Result> _onResult = null;
        
        /// <summary>
        /// Overloads the inherited Show by adding a callback parameter. The inner call, which
        /// passes only a token, goes to the base method.
        /// </summary>
        public async UniTask Show(Action<Result> onResult, System.Threading.CancellationToken cancellationToken = default)
        {
            // Stored before showing starts, so a click made while the dialog is appearing can
            // still report.
            _onResult = onResult;
            
            await Show(cancellationToken);
        }
        
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Clears the callback on teardown so it cannot be invoked after disposal.
            AddToFirstDisposable(Disposable.Create(() =>
            {
                _onResult = null;
            }));
            AddToFirstDisposable(CurrentVisualStatus.Subscribe(_status =>
            {
                switch (_status)
                {
                    case VisualStatus.SHOWING:
                    {
                        OnShowing();
                        
                        break;
                    }
                    case VisualStatus.HIDING:
                    {
                        OnHiding();
                        
                        break;
                    }
                }
            }));
        }

        private void OnShowing()
        {
            _cancelBtn.onClick.AddListener(OnCancelBtnClicked);
            _logOutBtn.onClick.AddListener(OnLogOutBtnClicked);
            _quitBtn.onClick.AddListener(OnQuitBtnClicked);
            _closeBtn.onClick.AddListener(OnCloseBtnClicked);
        }

        private void OnHiding()
        {
            _cancelBtn.onClick.RemoveListener(OnCancelBtnClicked);
            _logOutBtn.onClick.RemoveListener(OnLogOutBtnClicked);
            _quitBtn.onClick.RemoveListener(OnQuitBtnClicked);
            _closeBtn.onClick.RemoveListener(OnCloseBtnClicked);
            
            // Prevents a later click from reaching a caller whose dialog already closed.
            _onResult = null;
        }

        private void OnLogOutBtnClicked()
        {
            // Copied before Hide because OnHiding nulls the field. The callback receives LOG_OUT
            // after hiding completes.
            Action<Result> onResult = _onResult;
            Hide().ContinueWith(() =>
            {
                onResult?.Invoke(Result.LOG_OUT);
            }).Forget();
        }

        private void OnQuitBtnClicked()
        {
            // Same pattern as the log-out handler, reporting QUIT.
            Action<Result> onResult = _onResult;
            Hide().ContinueWith(() =>
            {
                onResult?.Invoke(Result.QUIT);
            }).Forget();
        }

        private void OnCancelBtnClicked()
        {
            // Same pattern, reporting CANCEL.
            Action<Result> onResult = _onResult;
            Hide().ContinueWith(() =>
            {
                onResult?.Invoke(Result.CANCEL);
            }).Forget();
        }

        private void OnCloseBtnClicked()
        {
            // Same pattern, reporting CLOSE.
            Action<Result> onResult = _onResult;
            Hide().ContinueWith(() =>
            {
                onResult?.Invoke(Result.CLOSE);
            }).Forget();
        }
    }
}
