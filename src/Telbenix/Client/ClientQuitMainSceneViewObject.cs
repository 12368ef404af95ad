/*
 * Provides a quit-confirmation dialog that reports nothing back to its caller. Listeners on the
 * cancel, quit and close buttons are attached when the inherited visual status becomes SHOWING and
 * removed on HIDING. Cancel and close simply hide the dialog. Quit starts hiding and immediately
 * calls ApplicationExtensions.SafeQuit.
 */
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.Serialization;
using Telbenix.Core;
using Telbenix.Utility;
using UnityEngine.UI;

namespace Telbenix.Client
{
    public sealed class ClientQuitMainSceneViewObject : ViewObjectBase
    {
        [OdinSerialize] private readonly Button _cancelBtn = null;
        [OdinSerialize] private readonly Button _quitBtn = null;
        [OdinSerialize] private readonly Button _closeBtn = null;
        
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Only SHOWING and HIDING act; other status values are ignored.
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
            _quitBtn.onClick.AddListener(OnQuitBtnClicked);
            _closeBtn.onClick.AddListener(OnCloseBtnClicked);
        }

        /// <summary>
        /// Mirrors OnShowing, so each show and hide cycle leaves no extra listeners behind.
        /// </summary>
        private void OnHiding()
        {
            _cancelBtn.onClick.RemoveListener(OnCancelBtnClicked);
            _quitBtn.onClick.RemoveListener(OnQuitBtnClicked);
            _closeBtn.onClick.RemoveListener(OnCloseBtnClicked);
        }

        private void OnQuitBtnClicked()
        {
            // Hide is not awaited, so SafeQuit is called while hiding is still under way.
            Hide().Forget();
            
            ApplicationExtensions.SafeQuit();
        }

        private void OnCancelBtnClicked()
        {
            Hide().Forget();
        }

        /// <summary>
        /// Close behaves exactly like cancel.
        /// </summary>
        private void OnCloseBtnClicked()
        {
            Hide().Forget();
        }
    }
}
