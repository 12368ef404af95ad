using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;

/// <summary>
/// Drives the chat overlay. The panel counts as open only while chatPanel itself is active, so a
/// missing chatPanel leaves the chat permanently closed and the outside-click check inert.
/// </summary>
public class ChatUIController : MonoBehaviour
{
    [Header("Chat Elements")]
    public GameObject chatToggleButton;
    public GameObject chatPanel;
    public GameObject inputPanel;
    public TMP_InputField inputField;
    public GameObject channelScrollView;

    public GameObject channelSelectionButton;

    [Header("Channel List")]
    [Tooltip("RectTransform Content do ScrollView onde as opções serão instanciadas.")]
    public RectTransform channelContent;

    [Tooltip("(Opcional) Prefab de uma opção de canal. Deve conter um Button e um Text/TMP para o rótulo. Se não setado, o botão será criado em runtime.")]
    public GameObject channelOptionPrefab;

    // canais de exemplo (usado se você não preencher dinamicamente)
    [Tooltip("Canais de exemplo (usado se você não preencher dinamicamente).")]
    public string[] sampleChannels = new string[] { "Canal 1", "Canal 2", "Canal 3" };

    private string currentChannelLabel = "Canal";

    [Header("Events")]
    [Tooltip("Evento chamado quando o canal muda. Recebe o nome do canal selecionado.")]
    public UnityEvent<string> OnChannelChanged;

    [Header("Debug")]
    [Tooltip("Se verdadeiro, imprime logs detalhados durante a criação das opções de canal.")]
    public bool debugChannelOptions = false;

    private void Start()
    {
        InitializeChatState();
    }

    private void Update()
    {
        // Detecta clique do mouse (novo Input System) e fecha o chat se o clique
        // acontecer fora da área do chatPanel e fora do chatToggleButton.
        // Mouse.current is null on a device without a mouse, such as a touch-only target.
        if (IsChatOpen() && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
        {
            var mousePos = Mouse.current.position.ReadValue();

                                    // Se não há EventSystem, fechar (fallback)
            if (EventSystem.current == null)
            {
                OnClickToClose();
                return;
            }

            // IsPointerOverGameObject only says some UI is under the pointer, so a full raycast is
            // needed to learn whether it belongs to the panel or the toggle button.
            if (EventSystem.current.IsPointerOverGameObject())
            {
                var ped = new PointerEventData(EventSystem.current) { position = mousePos };
                var results = new List<RaycastResult>();
                EventSystem.current.RaycastAll(ped, results);

                bool inside = false;

                // IsChildOf also matches the object itself, so any hit on the panel's or toggle's
                // hierarchy counts as inside and keeps the chat open.
                foreach (var r in results)
                {
                    var go = r.gameObject;
                    
                    if (chatPanel != null)
                    {
                        if (go == chatPanel || go.transform.IsChildOf(chatPanel.transform))
                        {
                            inside = true;
                            break;
                        }
                    }
                    if (chatToggleButton != null)
                    {
                        // The toggle button is excluded so that its own click handler does the
                        // closing; closing here as well would make the button reopen the chat in
                        // the same click.
                        if (go == chatToggleButton || go.transform.IsChildOf(chatToggleButton.transform))
                        {
                            inside = true;
                            break;
                        }
                    }
                }

                if (!inside)
                {
                    OnClickToClose();
                    return;
                }
            }
            else
            {
                // Clique fora da UI
                OnClickToClose();
            }
        }
    }
    
    /// <summary>
    /// Sets the closed state regardless of what was left active in the scene: only the toggle
    /// button is visible at start.
    /// </summary>
    private void InitializeChatState()
    {
        // Garantir estado inicial correto
        if (chatToggleButton != null)
        {
            chatToggleButton.SetActive(true);
        }
        
        if (chatPanel != null)
        {
            chatPanel.SetActive(false);
        }
        
        if (inputPanel != null)
        {
            inputPanel.SetActive(false);
        }

        if (channelScrollView !=  null)
        {
            channelScrollView.SetActive(false);
        }
        
        if (channelSelectionButton != null)
        {
            channelSelectionButton.SetActive(false);
        }
    }
    
    public void OnChatToggleButtonClick()
    {
        if (IsChatOpen())
        {
            CloseChat();
        }
        else
        {
            OpenChat();
        }
    }
    
    /// <summary>
    /// The channel list is always hidden on open, so it never reappears from a previous session
    /// even if it was left active.
    /// </summary>
    private void OpenChat()
    {
        // Abrir painel do chat
        if (chatPanel != null)
        {
            chatPanel.SetActive(true);
        }
        
        // Mostrar painel de input
        if (inputPanel != null)
        {
            inputPanel.SetActive(true);
        }
        if (channelSelectionButton != null)
        {
            channelSelectionButton.SetActive(true);
        }        
        // Não abrir a lista automaticamente.
        // Caso ela esteja aberta por algum motivo, fechar ao abrir o chat.
        if (channelScrollView != null)
        {
            channelScrollView.SetActive(false);
        }        
        //focar no input
        if (inputField != null)
        {
            // Select alone does not start text editing, so ActivateInputField is also called to
            // place the caret and accept typing at once.
            inputField.Select();
            inputField.ActivateInputField();
        }
    }
    
    public void OnClickToClose()
    {
        CloseChat();
    }
    
    /// <summary>
    /// Hides the same four elements OpenChat shows, keeping the two methods symmetric; anything
    /// added to one must be added to the other.
    /// </summary>
    private void CloseChat()
    {
        // Fechar e ocultar o chat
        if (chatPanel != null)
        {
            chatPanel.SetActive(false);
        }
        
        // Ocultar painel de input
        if (inputPanel != null)
        {
            inputPanel.SetActive(false);
        }

        if (channelSelectionButton != null)
        {
            channelSelectionButton.SetActive(false);
        }        
        // Fechar lista de canais
        if (channelScrollView != null)
        {
            channelScrollView.SetActive(false);
        }        
        //Desfocar input
        if (inputField != null && inputField.isFocused)
        {
            inputField.DeactivateInputField(false);
        }
    }
    
    /// <summary>
    /// Lets a click on the input reopen the chat; if the chat is already open nothing changes.
    /// </summary>
    public void OnInputFieldSelected()
    {
        // Se o chat estiver fechado, abrir quando clicar no input
        if (!IsChatOpen())
        {
            OpenChat();
        }
    }
    
    public void OnMessageSent()
    {
        // Limpar o campo de input após enviar mensagem
        if (inputField != null)
        {
            inputField.text = "";
        }
    }
    
    private bool IsChatOpen()
    {
        return chatPanel != null && chatPanel.activeSelf;
    }

    // API pública: verifica se o chat está aberto (chatPanel ativo)
    public bool IsOpen()
    {
        return IsChatOpen();
    }

    // API pública: força o fechamento do chat (uso programático)
    public void ForceClose()
    {
        OnClickToClose();
    }

    // API pública: força a abertura do chat (uso programático)
    public void ForceOpen()
    {
        // Opens directly rather than through the toggle, so a chat already open stays open.
        OpenChat();
    }

    #region Channel List Control

    /// <summary>
    /// Opening rebuilds the option list from sampleChannels every time, discarding any options
    /// placed in channelContent by other code.
    /// </summary>
    public void OnChannelSelectionButtonClick()
    {
        Debug.Log("OnChannelSelectionButtonClick chamado!");

        // Se a lista não estiver aberta, abrir (mostrar lista de canais)
        if (!IsChannelScrollViewOpen())
        {
            // populate first (use filled channelContent or sample list)
            ShowChannelOptions(sampleChannels);
            OpenChannelScrollView();

            // força o layout a ser recalculado para a altura aparecer
            if (channelContent != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(channelContent);
        }
        else
        {
            // fecha se já estiver aberto
            ToggleChannelScrollView();
        }
    }
    
    private void ToggleChannelScrollView()
    {
        if (channelScrollView != null)
        {
            bool wasActive = channelScrollView.activeSelf;
            Debug.Log($"ChannelScrollView estava: {wasActive}, mudando para: {!wasActive}");
            
            channelScrollView.SetActive(!wasActive);
        }
        else
        {
            Debug.LogWarning("ChannelScrollView é null!");
        }
    }
    
    public void CloseChannelScrollView()
    {
        if (channelScrollView != null)
        {
            channelScrollView.SetActive(false);
        }
    }
    
    public void OpenChannelScrollView()
    {
        if (channelScrollView != null)
        {
            channelScrollView.SetActive(true);
        }
    }

    // Popula a ScrollView com opções de canal (se channelContent estiver atribuído)
    public void ShowChannelOptions(string[] channels)
    {
        if (channelContent == null)
        {
            Debug.LogWarning("channelContent não está atribuído em ChatUiController.");
            return;
        }

        if (debugChannelOptions)
            Debug.Log($"ShowChannelOptions: criando {(channels == null ? 0 : channels.Length)} canais");

        // Limpar conteúdo existente
        for (int i = channelContent.childCount - 1; i >= 0; i--)
            Destroy(channelContent.GetChild(i).gameObject);

        if (channels == null || channels.Length == 0)
            return;

        foreach (var ch in channels)
        {
            CreateChannelOption(ch);
        }

        // Forçar o layout a ser recalculado, para evitar que os filhos fiquem com altura 0
        if (debugChannelOptions)
        {
            // This rebuild runs only with debugging on; in normal use the caller rebuilds the
            // layout.
            LayoutRebuilder.ForceRebuildLayoutImmediate(channelContent);
            Debug.Log($"ShowChannelOptions: childCount depois de criar = {channelContent.childCount}");
            for (int i = 0; i < channelContent.childCount; i++)
            {
                var chRect = channelContent.GetChild(i) as RectTransform;
                if (chRect != null)
                {
                    Debug.Log($"Child[{i}] name={chRect.gameObject.name} active={chRect.gameObject.activeSelf} anchors=({chRect.anchorMin.x:F2},{chRect.anchorMin.y:F2})-({chRect.anchorMax.x:F2},{chRect.anchorMax.y:F2}) pivot=({chRect.pivot.x:F2},{chRect.pivot.y:F2}) anchoredPos=({chRect.anchoredPosition.x:F2},{chRect.anchoredPosition.y:F2}) size=({chRect.sizeDelta.x:F2},{chRect.sizeDelta.y:F2})");
                }
            }
        }

    }

    /// <summary>
    /// Both branches give the option top-stretched anchors, a top pivot and a preferred height of
    /// 40, so prefab and runtime options line up the same way in the layout group.
    /// </summary>
    private void CreateChannelOption(string channelName)
    {
        // Criar instância (Prefab ou objeto dinâmico)
        GameObject go = null;

        if (channelOptionPrefab != null)
        {
            // SetParent with worldPositionStays false drops the prefab's world placement and keeps
            // its local values relative to the content.
            go = Instantiate(channelOptionPrefab, channelContent);

            // Forçar o prefab para ser filho do content (ignorar localPosition do prefab)
            go.transform.SetParent(channelContent, false);

            // garantir ativo (caso o prefab tenha childs desativados)
            go.SetActive(true);

            // garantir que usa as mesmas âncoras que os dinâmicos (topo, largura total)
            var rpref = go.GetComponent<RectTransform>();
            if (rpref != null)
            {
                rpref.anchorMin = new Vector2(0f, 1f);
                rpref.anchorMax = new Vector2(1f, 1f);
                rpref.pivot = new Vector2(0.5f, 1f);
                // não alterar anchoredPosition aqui — o grid cuidará do posicionamento
            }

            // garantir LayoutElement com altura mínima
            if (go.GetComponent<LayoutElement>() == null)
            {
                var le2 = go.AddComponent<LayoutElement>();
                le2.preferredHeight = 40f;
            }
        }
        else
        {
            // Objeto dinâmico leve (Image + Button + Text)
            go = new GameObject("Option_" + channelName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            go.transform.SetParent(channelContent, false);
            go.SetActive(true);

            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, 40f); // LayoutElement também forçará o tamanho

            // adicionar LayoutElement para garantir o tamanho caso o GridLayout use childConstraints
            var le = go.AddComponent<LayoutElement>();
            le.preferredHeight = 40f;

            // fundo claro
            var img = go.GetComponent<Image>();
            if (img != null) img.color = new Color32(240, 240, 240, 255);

            // Label
            var labelGo = new GameObject("Label", typeof(RectTransform));
            labelGo.transform.SetParent(go.transform, false);
            var labelRect = labelGo.GetComponent<RectTransform>();
            labelRect.anchorMin = new Vector2(0f, 0f);
            labelRect.anchorMax = new Vector2(1f, 1f);
            // An 8-unit inset on every side; with a 40-high option this leaves 24 units for the
            // text, matching the 24 font size.
            labelRect.offsetMin = new Vector2(8, 8);
            labelRect.offsetMax = new Vector2(-8, -8);
            var txtTmp = labelGo.AddComponent<TextMeshProUGUI>();
            txtTmp.text = channelName;
            txtTmp.fontSize = 24f;
            txtTmp.alignment = TextAlignmentOptions.MidlineLeft;
            txtTmp.color = Color.black;
        }

        // Configurar o botão da opção (adiciona se não existir)
        var btn = go.GetComponent<Button>();
        if (btn == null)
        {
            btn = go.AddComponent<Button>();
        }
        // Clearing first keeps a prefab that already carries onClick listeners from firing them
        // alongside the selection.
        btn.onClick.RemoveAllListeners();
        // capturar o nome do canal na closure
        var capturedName = channelName;
        btn.onClick.AddListener(() => OnChannelOptionSelected(capturedName));

        if (debugChannelOptions)
        {
            var rect = go.GetComponent<RectTransform>();
            if (rect != null)
            {
                Debug.Log($"CreateChannelOption: created '{go.name}' parent='{channelContent.name}' anchors=({rect.anchorMin.x:F2},{rect.anchorMin.y:F2})-({rect.anchorMax.x:F2},{rect.anchorMax.y:F2}) pivot=({rect.pivot.x:F2},{rect.pivot.y:F2}) anchoredPos=({rect.anchoredPosition.x:F2},{rect.anchoredPosition.y:F2}) size=({rect.sizeDelta.x:F2},{rect.sizeDelta.y:F2}) active={go.activeSelf}");
            }
            else
            {
                Debug.Log($"CreateChannelOption: created '{go.name}' (no RectTransform) active={go.activeSelf}");
            }
        }
    }

    /// <summary>
    /// The label is updated and the list closed before listeners are notified, so handlers see the
    /// new selection already shown.
    /// </summary>
    public void OnChannelOptionSelected(string channelName)
    {
        Debug.Log($"Canal selecionado: {channelName}");

        // Guardar seleção e atualizar label do botão de seleção
        currentChannelLabel = channelName;
        UpdateChannelButtonLabel(channelName);

        // Fechar o painel de opções sem marcar o botão principal
        CloseChannelScrollView();

        OnChannelChanged?.Invoke(channelName);
    }

    private void UpdateChannelButtonLabel(string text)
    {
        if (channelSelectionButton == null) return;

        // The search includes inactive children; a TextMeshPro label takes priority, and the
        // legacy Text is used only when none is found.
        var tmp = channelSelectionButton.GetComponentInChildren<TextMeshProUGUI>(true);
        if (tmp != null)
        {
            tmp.text = text;
            return;
        }

        var uiText = channelSelectionButton.GetComponentInChildren<Text>(true);
        if (uiText != null)
        {
            uiText.text = text;
        }
    }
    
    public bool IsChannelScrollViewOpen()
    {
        return channelScrollView != null && channelScrollView.activeSelf;
    }

    #endregion
    }
