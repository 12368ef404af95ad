/*
 * Title screen view of the VR viewer. On initialization it ties button and toggle listeners to its
 * show and hide status and starts a version check. The check downloads a patch list, finds the
 * newest entry and, if it is newer than the running build, offers to start an external patcher and
 * quit. The enter button checks the saved server info for the selected connection mode, then
 * either offers the server option view or runs a transition into the lobby view.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Cysharp.Threading.Tasks;


using Newtonsoft.Json;

using R3;

using Sirenix.OdinInspector;
using Sirenix.Serialization;

using TMPro;

using Telbenix.Core;
using Telbenix.Root;
using Telbenix.Utility;

using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

using VContainer;

using Object = UnityEngine.Object;

namespace Telbenix.Client
{
    public sealed class ClientTitleVRViewerWorkSubSceneViewObject : ViewObjectBase
    {
        // VISUAL
        private static string VERSION_CHECK_URL => Environment.GetEnvironmentVariable("TELBENIX_VERSION_CHECK_URL") ?? "https://app-patch.example/mirror_vr_patcher/vr_viewer_config.json";
        /// <summary>
        /// Relative path, resolved against the process's current working directory when the
        /// download is chosen.
        /// </summary>
        private static readonly string PATCHER = "../cl_mirror_vr_patcher.exe";
        /// <summary>
        /// These UI references are assigned through Odin serialization; the code here only reads
        /// them.
        /// </summary>
        [OdinSerialize] private readonly Button _quitBtn;
        [OdinSerialize] private readonly Button _optionBtn;
        [OdinSerialize] private readonly Button _enterBtn;
        [OdinSerialize] private readonly Toggle _autoEnterToggle;
        [OdinSerialize] private readonly TMP_Text _versionText;

        // INJECT
        [Inject] private readonly IObjectResolver _objectResolver;
        [Inject] private readonly IRootSavedDataRepository _rootSavedDataRepository;
        [Inject] private readonly ClientMessageBoxMainSceneViewObject _clientMessageBoxMainSceneViewObject;
        [Inject] private readonly ClientCircleProgressMainSceneViewObject _clientCircleProgressMainSceneViewObject;
        [Inject] private readonly ClientSceneTransitionMainSceneViewObject _clientSceneTransitionMainSceneViewObject;
        [Inject] private readonly ClientServerOptionVRViewerWorkSubSceneViewObject _clientServerOptionVRViewerWorkSubSceneViewObject;
        [Inject] private readonly ClientQuitMainSceneViewObject _clientQuitMainSceneViewObject;

        private async UniTask CheckVersion(CancellationToken cancellationToken)
        {
            try
            {
                // The spinner is shown before the request and hidden right after it, before any
                // result check, so each early return leaves it hidden.
                await _clientCircleProgressMainSceneViewObject.Show(cancellationToken);

                using var request = new UnityWebRequest(VERSION_CHECK_URL);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");

                // Cancellation or the ten-second timeout throws here and reaches the catch below.
                await request.SendWebRequest().ToUniTask().AttachExternalCancellation(cancellationToken).Timeout(TimeSpan.FromSeconds(10));

                await _clientCircleProgressMainSceneViewObject.Hide(cancellationToken);

                if (request.result != UnityWebRequest.Result.Success)
                {
                    return;
                }

                var versions = JsonConvert.DeserializeObject<PatchVersions>(request.downloadHandler.text);
                // Sorted ascending with CompareVersion, so the last entry is the newest. Example:
                // "1.10" sorts after "1.9" because 10 > 9, unlike text order.
                versions.versions.Sort((a, b) => CompareVersion(a.version, b.version));

                var latestVersion = versions.versions.LastOrDefault();
                if (latestVersion == null)
                {
                    return;
                }

                // Nothing is offered when the running build equals or exceeds the newest listed
                // version.
                if (CompareVersion(Application.version, latestVersion.version) >= 0)
                {
                    await _clientCircleProgressMainSceneViewObject.Hide(cancellationToken);
                    return;
                }

                // update found
                _clientMessageBoxMainSceneViewObject.ShowTwoButton("NEW_VERSION_AVAILABLE", "BTN_CANCEL", "BTN_DOWNLOAD", _result =>
                {
                    // Only the download button (ACTION) goes on; any other result ends the
                    // callback without action.
                    if (_result != ClientMessageBoxMainSceneViewObject.Result.ACTION)
                    {
                        return;
                    }

                    var patcherFullPath = Path.GetFullPath(PATCHER);
                    var jsonData = JsonConvert.SerializeObject(latestVersion);
                    // The entry is passed as base64 of its JSON so that quotes and spaces survive
                    // as a single command-line argument.
                    var base64Data = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonData));

                    // Any running patcher with the same file name is killed first so that only the
                    // new instance runs.
                    ForceKillExistingProcesses(patcherFullPath);

                    // Runs directly, without a shell or window, with the patcher's own folder as
                    // working directory.
                    var startInfo = new ProcessStartInfo()
                    {
                        FileName = patcherFullPath,
                        Arguments = base64Data,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        WorkingDirectory = Path.GetDirectoryName(patcherFullPath)
                    };

                    var process = new Process
                    {
                        StartInfo = startInfo,
                        EnableRaisingEvents = true
                    };

                    process.Start();
                    // The app quits right after launch, so the patcher runs without this app open.
                    ApplicationExtensions.SafeQuit();
                }, cancellationToken).Forget();
            }
            catch
            {
                // The spinner is removed without animation before the exception is rethrown.
                _clientCircleProgressMainSceneViewObject.HideImmediately();
                throw;
            }
        }

        /// <summary>
        /// Compares dot-separated versions numerically, part by part. Null or empty sorts below any
        /// other version, and missing or non-numeric parts count as 0. Examples: "1.2" vs "1.2.1"
        /// gives -1 at the third part, "1.2" vs "1.2.0" gives 0, and "1.x" equals "1.0".
        /// </summary>
        private int CompareVersion(string versionA, string versionB)
        {
            if (string.IsNullOrEmpty(versionA) && string.IsNullOrEmpty(versionB))
            {
                return 0;
            }

            if (string.IsNullOrEmpty(versionA))
            {
                return -1;
            }

            if (string.IsNullOrEmpty(versionB))
            {
                return 1;
            }

            var partsA = versionA.Split('.');
            var partsB = versionB.Split('.');

            var maxLength = Math.Max(partsA.Length, partsB.Length);

            for (var i = 0; i < maxLength; i++)
            {
                var numA = i < partsA.Length && int.TryParse(partsA[i], out var a) ? a : 0;
                var numB = i < partsB.Length && int.TryParse(partsB[i], out var b) ? b : 0;

                if (numA < numB)
                {
                    return -1;
                }

                if (numA > numB)
                {
                    return 1;
                }
            }

            return 0;
        }

        private void ForceKillExistingProcesses(string path)
        {
            // Processes are matched by file name without extension, so any process of that name is
            // killed, wherever its executable lives.
            var pathWithoutExt = Path.GetFileNameWithoutExtension(path);
            var processes = Process.GetProcessesByName(pathWithoutExt);

            if (processes.Length <= 0)
            {
                return;
            }

            foreach (var process in processes)
            {
                try
                {
                    // Kill failures are ignored, and each process handle is disposed either way.
                    process.Kill();
                }
                catch
                {
                    // do nothing
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Listeners are attached on SHOWING and removed on HIDING, so repeated show and hide
            // cycles do not stack duplicate handlers; other statuses are ignored.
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

            // The version check runs unawaited with RunCT, so initialization continues at once.
            CheckVersion(RunCT).Forget();
        }

        private void OnShowing()
        {
            // Set without notification so that loading the saved value does not fire the handler
            // and save again.
            _autoEnterToggle.SetIsOnWithoutNotify(_rootSavedDataRepository.GetSavedData().autoEnter);
            _versionText.text = $"V{Application.version}";

            _quitBtn.onClick.AddListener(OnQuitBtnClicked);
            _optionBtn.onClick.AddListener(OnOptionBtnClicked);
            _enterBtn.onClick.AddListener(OnEnterBtnClicked);
            _autoEnterToggle.onValueChanged.AddListener(OnAutoEnterToggleValueChanged);
        }

        private void OnHiding()
        {
            _quitBtn.onClick.RemoveListener(OnQuitBtnClicked);
            _optionBtn.onClick.RemoveListener(OnOptionBtnClicked);
            _enterBtn.onClick.RemoveListener(OnEnterBtnClicked);
            _autoEnterToggle.onValueChanged.RemoveListener(OnAutoEnterToggleValueChanged);
        }

        private void OnQuitBtnClicked()
        {
            _clientQuitMainSceneViewObject.Show(RunCT).Forget();
        }

        private void OnOptionBtnClicked()
        {
            _clientServerOptionVRViewerWorkSubSceneViewObject.Show().Forget();
        }

        private void OnEnterBtnClicked()
        {
            var savedData = _rootSavedDataRepository.GetSavedData();
            // Only the active mode's info is validated; a mode other than ONLINE or OFFLINE counts
            // as set up.
            var isNotSetup = (savedData.connectionMode == ConnectionMode.ONLINE && !savedData.onlineInfo.IsValidInfo()) || (savedData.connectionMode == ConnectionMode.OFFLINE && !savedData.offlineInfo.IsValidInfo());

            if (isNotSetup)
            {
                _clientMessageBoxMainSceneViewObject.ShowTwoButton("NOT_SETUP_SERVER_INFO", "BTN_CANCEL", "BTN_SETUP_SERVER_INFO", _result =>
                {
                    if (_result == ClientMessageBoxMainSceneViewObject.Result.ACTION)
                    {
                        _clientServerOptionVRViewerWorkSubSceneViewObject.Show().Forget();
                    }
                }, RunCT).Forget();

                return;
            }

            // The order keeps the transition covering the screen. It is shown first, then this
            // view hides, the lobby view is resolved from the container and shown, and only then
            // is the transition hidden.
            _clientSceneTransitionMainSceneViewObject.Show()
                .ContinueWith(() =>
                {
                    Hide()
                        .ContinueWith(() =>
                        {
                            _objectResolver.Resolve<ClientLobbyVRViewerWorkSubSceneViewObject>()
                                .Show()
                                .ContinueWith(() =>
                                {
                                    _clientSceneTransitionMainSceneViewObject.Hide().Forget();
                                })
                                .Forget()
                            ;
                        })
                        .Forget()
                    ;
                })
                .Forget()
            ;
        }

        private void OnAutoEnterToggleValueChanged(bool isOn)
        {
            // Each toggle change is written and saved right away.
            _rootSavedDataRepository.GetSavedData().autoEnter = isOn;
            _rootSavedDataRepository.SaveSavedData();
        }
    }
}
