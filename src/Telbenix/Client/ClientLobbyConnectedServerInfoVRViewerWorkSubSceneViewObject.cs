/*
 * Shows the connected server's IP, port and class code in a panel that closes from its own button.
 * Show fills the three texts from the injected repository before running the base show.
 * OnInitialized subscribes to the visual status so that the close listener is attached on SHOWING
 * and detached on HIDING.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using R3;
using Sirenix.Serialization;
using TMPro;
using Telbenix.Core;
using Telbenix.Root;
using UnityEngine.UI;
using VContainer;

namespace Telbenix.Client
{
  public sealed class ClientLobbyConnectedServerInfoVRViewerWorkSubSceneViewObject : ViewObjectBase
  {
    [OdinSerialize] private readonly TMP_Text _serverIpText;
    [OdinSerialize] private readonly TMP_Text _serverPortText;
    [OdinSerialize] private readonly TMP_Text _classCodeText;
    [OdinSerialize] private readonly Button _closeBtn;

    [Inject] private readonly IRootConnectedServerRepository _rootConnectedServerRepository;

    public override async UniTask Show(CancellationToken cancellationToken = default)
    {
      // The texts are filled before awaiting base.Show, so the panel never appears with values
      // left over from an earlier opening.
      _serverIpText.text   = _rootConnectedServerRepository.GetServerIp();
      _serverPortText.text = _rootConnectedServerRepository.GetServerPort().ToString();
      _classCodeText.text  = _rootConnectedServerRepository.GetClassCode();
      await base.Show(cancellationToken);
    }

    protected override void OnInitialized()
    {
      base.OnInitialized();
      // The subscription is passed to AddToFirstDisposable, and statuses other than SHOWING and
      // HIDING are ignored.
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
                                                         }
                                                        )
                          );
    }

    private void OnShowing() { _closeBtn.onClick.AddListener(OnCloseBtnClicked); }

    private void OnHiding() { _closeBtn.onClick.RemoveListener(OnCloseBtnClicked); }

    /// <summary>
    /// Hide runs fire-and-forget, and the HIDING status it produces then removes this listener.
    /// </summary>
    private void OnCloseBtnClicked() { Hide().Forget(); }
  }
}
