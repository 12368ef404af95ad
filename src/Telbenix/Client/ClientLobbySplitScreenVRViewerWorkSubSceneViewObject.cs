/*
 * Shows a dialog for picking a split screen layout and a sorting order, each as a set of toggles
 * keyed by enum value. The caller passes the current values and a result callback to Show. The
 * toggles are set from those values, and the callback is kept until the dialog hides or is
 * disposed. Save writes the checked values to the saved data and reports them, while Close reports
 * the values already saved. In both cases the callback runs after the hide finishes.
 */
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.Serialization;
using Sirenix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Telbenix.Core;
using Telbenix.Root;
using UnityEngine;
using UnityEngine.UI;
using VContainer;

namespace Telbenix.Client {
	public sealed class ClientLobbySplitScreenVRViewerWorkSubSceneViewObject : ViewObjectBase {
		[OdinSerialize] private readonly Dictionary<SplitScreenType, Toggle> _splitScreenTypeToggles = new();
		[OdinSerialize] private readonly Dictionary<SortingType, Toggle> _sortingTypeToggles = new();
		[OdinSerialize] private readonly Button _saveBtn;
		[OdinSerialize] private readonly Button _closeBtn;

		[Inject] private readonly IRootSavedDataRepository _rootSavedDataRepository;

		private Action<SplitScreenType, SortingType> _onResult;

		#region override
		public async UniTask Show(SplitScreenType splitScreenType, SortingType sortingType, Action<SplitScreenType, SortingType> onResult, CancellationToken cancellationToken = default) {
			// Layouts _20 and _30 are displayed as _16; for example, passing _30 checks the _16
			// toggle.
			if (splitScreenType == SplitScreenType._20 || splitScreenType == SplitScreenType._30) {
				splitScreenType = SplitScreenType._16;
			}
			// Each toggle is on only when its key equals the value, and it is set without notify
			// so no change event fires.
			_splitScreenTypeToggles.ForEach((_pair) => {
				_pair.Value.SetIsOnWithoutNotify(_pair.Key.Equals(splitScreenType));
			});
			_sortingTypeToggles.ForEach((_pair) => {
				_pair.Value.SetIsOnWithoutNotify(_pair.Key.Equals(sortingType));
			});
			_onResult = onResult;
			await Show(cancellationToken);
		}

		protected override void OnInitialized() {
			base.OnInitialized();

			AddToFirstDisposable(Disposable.Create(() => {
				_onResult = null;
			}));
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
			_saveBtn.onClick.AddListener(OnSaveBtnClicked);
			_closeBtn.onClick.AddListener(OnCloseBtnClicked);
		}
		private void OnHiding() {
			_saveBtn.onClick.RemoveListener(OnSaveBtnClicked);
			_closeBtn.onClick.RemoveListener(OnCloseBtnClicked);

			_onResult = null;
		}

		private void OnSaveBtnClicked() {
			// If no toggle is on, FirstOrDefault yields a default pair, so the key is the enum's
			// default value.
			var splitScreenType = _splitScreenTypeToggles.FirstOrDefault((toggle) => toggle.Value.isOn).Key;
			var sortingType = _sortingTypeToggles.FirstOrDefault((toggle) => toggle.Value.isOn).Key;
			_rootSavedDataRepository.GetSavedData().displayInfo.splitScreenType = splitScreenType;
			_rootSavedDataRepository.GetSavedData().displayInfo.sortingType = sortingType;
			_rootSavedDataRepository.SaveSavedData();

			// The callback is copied before Hide because OnHiding sets _onResult to null; the copy
			// is invoked once Hide completes.
			var onResult = _onResult;
			Hide().ContinueWith(() => {
				onResult?.Invoke(splitScreenType, sortingType);
			}).Forget();
		}

		private void OnCloseBtnClicked() {
			var savedData = _rootSavedDataRepository.GetSavedData();
			var splitScreenType = savedData.displayInfo.splitScreenType;
			var sortingType = savedData.displayInfo.sortingType;

			var onResult = _onResult;
			Hide().ContinueWith(() => {
				onResult?.Invoke(splitScreenType, sortingType);
			}).Forget();
		}
	}
}
