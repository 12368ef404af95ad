/*
 * Shows a localized toast, waits the given number of seconds, hides it and clears its text. Each
 * call cancels the token source of the call before it, so a newer toast interrupts an older one at
 * whatever await the older one has reached. The older call then rethrows
 * OperationCanceledException. The per-call source is linked to RunCT and the caller's token, and
 * is kept in _showAndAutoHideCTS so later calls and teardown can cancel it.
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

namespace Telbenix.Client
{
    public sealed class ClientToastMessageMainSceneViewObject : ViewObjectBase
    {
        [OdinSerialize] private readonly TMP_Text _messageText = null;

        /// <summary>
        /// Holds the source of the most recent call in progress, or null. A call clears it only if
        /// it still holds that call's own source.
        /// </summary>
        private System.Threading.CancellationTokenSource _showAndAutoHideCTS = null;
        
        public async UniTask ShowAndAutoHide(string localizedMessage, float duration, System.Threading.CancellationToken cancellationToken = default)
        {
            // The previous source is only cancelled here, not disposed. The previous call disposes
            // it in its own finally block.
            _showAndAutoHideCTS?.Cancel();
            
            // Linking to RunCT stops the toast as well when that token is cancelled, not only on a
            // newer call or the caller's cancellation.
            System.Threading.CancellationTokenSource currentShowAndAutoHideCTS = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(RunCT, cancellationToken);
            _showAndAutoHideCTS = currentShowAndAutoHideCTS;
            try
            {
                string message = await LocalizationSettings.StringDatabase
                    .GetLocalizedStringAsync((TableReference)"LanguageTable", (TableEntryReference)localizedMessage)
                    .ToUniTask(cancellationToken: currentShowAndAutoHideCTS.Token);
            
                _messageText.text = message;
                
                await Show(currentShowAndAutoHideCTS.Token);

                // duration is in seconds, so for example 2.5 waits two and a half seconds before
                // hiding.
                await UniTask.Delay(TimeSpan.FromSeconds(duration), cancellationToken: currentShowAndAutoHideCTS.Token);

                await Hide(currentShowAndAutoHideCTS.Token);
                
                // Reached only on normal completion. An interrupted toast keeps its text until the
                // next call overwrites it.
                _messageText.text = string.Empty;
            }
            catch (Exception e)
            {
                // Cancellation is expected whenever a newer toast or teardown interrupts, so only
                // other failures are logged. Every exception is rethrown.
                if (e is not OperationCanceledException)
                {
                    Debug.LogError("failed to show and auto hide toast message\n" +
                                   $"localized message: {localizedMessage}");
                }
                
                throw;
            }
            finally
            {
                // A newer call may already have stored its own source here. Clearing the field
                // only on a match keeps that newer source reachable for cancellation.
                if (_showAndAutoHideCTS == currentShowAndAutoHideCTS)
                {
                    _showAndAutoHideCTS = null;
                }
                
                currentShowAndAutoHideCTS.Dispose();
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Cancels any running toast on teardown so its awaits unwind through the catch and
            // finally blocks.
            AddToLastDisposable(Disposable.Create(() =>
            {
                _showAndAutoHideCTS?.Cancel();
            }));
            // Disposes and forgets whatever source the field still holds at teardown.
            AddToLastDisposable(Disposable.Create(() =>
            {
                _showAndAutoHideCTS?.Dispose();
                _showAndAutoHideCTS = null;
            }));
        }
    }
}
