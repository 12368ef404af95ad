/*
 * Shows a localized message box in a one-button or two-button layout and reports the user's choice
 * to a callback. Each public Show method starts the same way. It resolves any callback still
 * pending as CANCEL, looks up the message and button labels in the "LanguageTable" string table,
 * switches which button group is active, stores the new callback and awaits the inherited Show.
 * Button listeners follow the inherited visual status: they are attached on SHOWING and detached
 * on HIDING, and HIDING also clears the stored callback. A click captures the callback before
 * hiding, so the result still reaches the caller after the field is cleared.
 */
using System;
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.Serialization;
using TMPro;
using Telbenix.Core;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

namespace Telbenix.Client
{
    public sealed class ClientMessageBoxMainSceneViewObject : ViewObjectBase
    {
        /// <summary>
        /// The value passed to the callback. CANCEL is sent for the cancel button and also when a
        /// newer Show call replaces a pending dialog. ACTION is sent for either layout's action
        /// button, and CLOSE for the close button.
        /// </summary>
        public enum Result
        {
            CANCEL,
            ACTION,
            CLOSE
        }

        public class OneButtonInfo
        {
            public GameObject root;

            public Button actionBtn;
            public TMP_Text actionBtnText;
        }
        
        public class TwoButtonInfo
        {
            public GameObject root;

            public Button cancelBtn;
            public TMP_Text cancelBtnText;
        
            public Button actionBtn;
            public TMP_Text actionBtnText;
        }
        
        /// <summary>
        /// These references are filled by Odin serialization and must be assigned, because every
        /// method uses them without checking for null.
        /// </summary>
        [OdinSerialize] private readonly TMP_Text _messageText = null;
        
        [OdinSerialize] private readonly OneButtonInfo _oneButtonInfo = null;
        [OdinSerialize] private readonly TwoButtonInfo _twoButtonInfo = null;
        [OdinSerialize] private readonly Button _closeBtn = null;

        /// <summary>
        /// Holds the callback of the dialog currently shown, or null when no answer is pending.
        /// Each Show call replaces it, and both HIDING and teardown clear it.
        /// </summary>
        private Action<Result> _onResult = null;

        public async UniTask ShowOneButton(
            string localizedMessage,
            string localizedActionText,
            Action<Result> onResult, 
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Settles the previous dialog before it is replaced, so its caller is not left without
            // an answer.
            _onResult?.Invoke(Result.CANCEL);
            _onResult = null;
            
            using System.Threading.CancellationTokenSource linkedCTS = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Both lookups use a token linked to cancellationToken. If the caller cancels, the
            // method stops here before any text, layout or callback is changed, and _onResult
            // stays null.
            string message = await LocalizationSettings.StringDatabase
                .GetLocalizedStringAsync((TableReference)"LanguageTable", (TableEntryReference)localizedMessage)
                .ToUniTask(cancellationToken: linkedCTS.Token);
            string actionText = await LocalizationSettings.StringDatabase
                .GetLocalizedStringAsync((TableReference)"LanguageTable", (TableEntryReference)localizedActionText)
                .ToUniTask(cancellationToken: linkedCTS.Token);
            
            _messageText.text = message;
            _oneButtonInfo.actionBtnText.text = actionText;
            
            // Only one button group is active at a time. ShowTwoButton turns on the same pair the
            // other way round.
            _oneButtonInfo.root.SetActive(true);
            _twoButtonInfo.root.SetActive(false);
            
            // Assigned only after both lookups succeed, so a failed or cancelled lookup never
            // leaves a new callback pending.
            _onResult = onResult;
            
            await Show(cancellationToken);
        }

        public async UniTask ShowTwoButton(
            string localizedMessage,
            string localizedCancelText,
            string localizedActionText,
            Action<Result> onResult, 
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Same replacement rule as ShowOneButton: the pending callback gets CANCEL first.
            _onResult?.Invoke(Result.CANCEL);
            _onResult = null;
            
            using System.Threading.CancellationTokenSource linkedCTS = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Three sequential lookups, each abandoned if the caller's token is cancelled.
            string message = await LocalizationSettings.StringDatabase
                .GetLocalizedStringAsync((TableReference)"LanguageTable", (TableEntryReference)localizedMessage)
                .ToUniTask(cancellationToken: linkedCTS.Token);
            string cancelText = await LocalizationSettings.StringDatabase
                .GetLocalizedStringAsync((TableReference)"LanguageTable", (TableEntryReference)localizedCancelText)
                .ToUniTask(cancellationToken: linkedCTS.Token);
            string actionText = await LocalizationSettings.StringDatabase
                .GetLocalizedStringAsync((TableReference)"LanguageTable", (TableEntryReference)localizedActionText)
                .ToUniTask(cancellationToken: linkedCTS.Token);
            
            _messageText.text = message;
            _twoButtonInfo.cancelBtnText.text = cancelText;
            _twoButtonInfo.actionBtnText.text = actionText;
            
            _oneButtonInfo.root.SetActive(false);
            _twoButtonInfo.root.SetActive(true);
            
            // Stored after all labels resolve, for the same reason as in ShowOneButton.
            _onResult = onResult;
            
            await Show(cancellationToken);
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Drops the callback on teardown so a disposed view never invokes it.
            AddToFirstDisposable(Disposable.Create(() =>
            {
                _onResult = null;
            }));
            // Ties listener registration to the inherited visual status; other status values are
            // ignored.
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
            // Listeners go on both layouts regardless of which is active, and the action handler
            // is shared between them, so both action buttons report ACTION.
            _oneButtonInfo.actionBtn.onClick.AddListener(OnActionBtnClicked);
            
            _twoButtonInfo.cancelBtn.onClick.AddListener(OnCancelBtnClicked);
            _twoButtonInfo.actionBtn.onClick.AddListener(OnActionBtnClicked);
            
            _closeBtn.onClick.AddListener(OnCloseBtnClicked);
        }

        /// <summary>
        /// Removes exactly what OnShowing added, so repeated show and hide cycles do not stack
        /// listeners.
        /// </summary>
        private void OnHiding()
        {
            _oneButtonInfo.actionBtn.onClick.RemoveListener(OnActionBtnClicked);
            
            _twoButtonInfo.cancelBtn.onClick.RemoveListener(OnCancelBtnClicked);
            _twoButtonInfo.actionBtn.onClick.RemoveListener(OnActionBtnClicked);
            
            _closeBtn.onClick.RemoveListener(OnCloseBtnClicked);
            
            // Ensures a stale dialog cannot answer a later caller.
            _onResult = null;
        }

        private void OnCancelBtnClicked()
        {
            // Captured first because OnHiding clears _onResult. The result is delivered only after
            // Hide finishes.
            Action<Result> onResult = _onResult;
            Hide().ContinueWith(() =>
            {
                onResult?.Invoke(Result.CANCEL);
            }).Forget();
        }

        private void OnActionBtnClicked()
        {
            // Same capture-then-hide pattern, reporting ACTION.
            Action<Result> onResult = _onResult;
            Hide().ContinueWith(() =>
            {
                onResult?.Invoke(Result.ACTION);
            }).Forget();
        }

        private void OnCloseBtnClicked()
        {
            // Same capture-then-hide pattern, reporting CLOSE.
            Action<Result> onResult = _onResult;
            Hide().ContinueWith(() =>
            {
                onResult?.Invoke(Result.CLOSE);
            }).Forget();
        }
    }
}
