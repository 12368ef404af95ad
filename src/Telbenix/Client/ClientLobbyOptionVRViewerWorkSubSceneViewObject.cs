/*
 * Shows an options panel where the user picks a white or dark theme. Show reads the saved theme,
 * marks the matching toggle, then runs the base show. Listeners for the two toggles and the close
 * button are attached when the visual status becomes SHOWING and removed on HIDING, so the
 * handlers only act while the panel is up. Selecting a theme writes it to the saved data, saves it
 * and switches the active theme variation by the enum member's name.
 */
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.Serialization;
using System.Threading;
using Telbenix.Core;
using Telbenix.Root;
using UnityEngine;
using UnityEngine.UI;
using VContainer;

namespace Telbenix.Client {
	public sealed class ClientLobbyOptionVRViewerWorkSubSceneViewObject : ViewObjectBase {
		[OdinSerialize] private readonly UIThemes.Theme _theme;
		[OdinSerialize] private readonly ThemePanel _themePanel;
		public class ThemePanel {
			public GameObject root;
			public Toggle whiteThemeToggle;
			public Toggle darkThemeToggle;
		}
		[OdinSerialize] private readonly Button _closeBtn;

		[Inject] private readonly IRootSavedDataRepository _rootSavedDataRepository;
		[Inject] private readonly ClientToastMessageMainSceneViewObject _clientToastMessageMainSceneViewObject;
		public IRootSavedDataRepository RootSavedDataRepository => _rootSavedDataRepository;
		public ClientToastMessageMainSceneViewObject ClientToastMessageMainSceneViewObject => _clientToastMessageMainSceneViewObject;

		#region override
		public override async UniTask Show(CancellationToken cancellationToken = default) {
			var savedData = _rootSavedDataRepository.GetSavedData();
			// The toggles are set without notify, so restoring the saved state does not fire the
			// change handlers and save again. If the saved theme is neither WHITE nor DARK, the
			// panel root and the toggles are left as they were.
			if (savedData.theme == Theme.WHITE) {
				_themePanel.root.SetActive(true);
				_themePanel.whiteThemeToggle.SetIsOnWithoutNotify(true);
				_themePanel.darkThemeToggle.SetIsOnWithoutNotify(false);
			} else if (_rootSavedDataRepository.GetSavedData().theme == Root.Theme.DARK) {
				_themePanel.root.SetActive(true);
				_themePanel.whiteThemeToggle.SetIsOnWithoutNotify(false);
				_themePanel.darkThemeToggle.SetIsOnWithoutNotify(true);
			}

			await base.Show(cancellationToken);
		}

		protected override void OnInitialized() {
			base.OnInitialized();

			AddToFirstDisposable(CurrentVisualStatus.Subscribe((_status) => {
				switch (_status) {
					case VisualStatus.SHOWING:
						OnShowing();
						break;
					case VisualStatus.HIDING:
						OnHiding();
						break;
				}
			}));
		}
		#endregion
		private void OnShowing() {
			_themePanel.whiteThemeToggle.onValueChanged.AddListener(OnWhiteThemeToggleValueChanged);
			_themePanel.darkThemeToggle.onValueChanged.AddListener(OnDarkThemeToggleValueChanged);
			_closeBtn.onClick.AddListener(OnCloseBtnClicked);
		}
		private void OnHiding() {
			_themePanel.whiteThemeToggle.onValueChanged.RemoveListener(OnWhiteThemeToggleValueChanged);
			_themePanel.darkThemeToggle.onValueChanged.RemoveListener(OnDarkThemeToggleValueChanged);
			_closeBtn.onClick.RemoveListener(OnCloseBtnClicked);
		}

		private void OnWhiteThemeToggleValueChanged(bool isOn) {
			// Only the value true acts, so a toggle being switched off is ignored and picking a
			// theme writes it once.
			if (isOn) {
				var savedData = _rootSavedDataRepository.GetSavedData();
				savedData.theme = Theme.WHITE;
				_rootSavedDataRepository.SaveSavedData();

				// The variation name is the enum member's name; for example, WHITE gives "WHITE".
				_theme.SetActiveVariation(savedData.theme.ToString());
			}
		}
		private void OnDarkThemeToggleValueChanged(bool isOn) {
			if (isOn) {
				var savedData = _rootSavedDataRepository.GetSavedData();
				savedData.theme = Root.Theme.DARK;
				_rootSavedDataRepository.SaveSavedData();

				_theme.SetActiveVariation(savedData.theme.ToString());
			}
		}

		private void OnCloseBtnClicked() {
			Hide().Forget();
		}
	}
}
