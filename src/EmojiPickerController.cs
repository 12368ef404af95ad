/*
 * Builds an emoji picker window. Start fills a tab strip and one grid per category from the
 * built-in category table. Picking an emoji raises the static OnEmojiPicked event and sends a
 * PlayerEmoji message through FloorConnection. A Temporary or Fixed mode decides whether a timed
 * Invoke later sends an empty emoji to clear the pick, or whether no clear is scheduled. Open,
 * Toggle and Close show or hide the panel, and flags reconcile calls made before Start with the
 * auto-hide of a panel left active in the scene. A nested hover component swaps the mode button
 * sprites.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Metaverse;

public class EmojiPickerController : MonoBehaviour
{
    // ==================================================================================
    // 設定
    // ==================================================================================
    [Header("UI References")]
    public GameObject windowPanel;
    public RectTransform content; // ScrollRectのContent (絵文字グリッド用)
    public GameObject emojiButtonPrefab; // 絵文字表示用のボタンプレハブ
    public Transform tabsContainer; // カテゴリタブ用（ScrollView外推奨）
    public GameObject tabButtonPrefab; // カテゴリタブ用（任意）

    [Header("Buttons")]
    public Button cancelButton;
    public Button closeButton;
    public Button clearButton;
    public Button temporaryModeButton;
    public Button fixedModeButton;

    [Header("Mode Button Sprites")]
    public Image temporaryModeImage;
    public Sprite tempNormalSprite;
    public Sprite tempSelectedSprite;
    public Sprite tempHoveredSprite;
    public Image fixedModeImage;
    public Sprite fixedNormalSprite;
    public Sprite fixedSelectedSprite;
    public Sprite fixedHoveredSprite;

    // 絵文字選択時の通知 (絵文字, 固定かどうか)
    public static Action<string, bool> OnEmojiPicked;

    // 絵文字カテゴリデータ
    private EmojiCategory[] categories = new EmojiCategory[]
    {
        new EmojiCategory
        {
            // A category's position in this table is also the index of its tab and its content
            // object, and SwitchCategory uses that same index.
            name = "Smileys & People",
            icon = "😀",
            emojis = new string[] {
            "😀", "😃", "😄", "😁", "😆", "😅", "😂", "🤣", "😊", "😇",
            "🙂", "🙃", "😉", "😌", "😍", "🥰", "😘", "😗", "😙", "😚",
            "😋", "😛", "😜", "🤪", "😝", "🤗", "🤩", "🤔", "🤨", "😐",
            "😑", "😶", "😏", "😒", "🙄", "😬", "😴", "🤤", "😪", "😮",
            "😲", "😳", "🥵", "🥶", "😱", "😨", "😰", "😥", "😓", "🤯",
            "😫", "😩", "😖", "😣", "😞", "😔", "😟", "😕", "🙁", "☹️",
            "😤", "😠", "😡", "🤬"
        }
        },
    };

    // 状態管理
    private List<GameObject> spawnedButtons = new List<GameObject>();
    private List<Button> tabButtons = new List<Button>();
    private List<GameObject> categoryContents = new List<GameObject>();
    private enum Mode { Temporary, Fixed }
    /// <summary>
    /// Starts as Temporary, the enum's first value, until a mode button is pressed.
    /// </summary>
    private Mode currentMode;
    private Image tempModeTargetImage;
    private Image fixedModeTargetImage;

    /// <summary>
    /// Starts at 0 to match the first category, which is the one left active when the grid is
    /// built.
    /// </summary>
    private int currentCategoryIndex = 0;
    /// <summary>
    /// Set in Awake when the panel starts active in the scene; Start consumes it and clears it.
    /// </summary>
    private bool shouldAutoHideWindowOnStart = false;
    /// <summary>
    /// Once true, Open, Toggle and Close no longer touch pendingInitialOpen.
    /// </summary>
    private bool hasInitialized = false;
    /// <summary>
    /// Records whether a show request made before Start should survive Start's auto-hide.
    /// </summary>
    private bool pendingInitialOpen = false;
    
    // 一時的絵文字のクリア設定
    [Header("Network")]
    [Tooltip("Duration (seconds) for temporary emojis before auto-clear")]
    public float temporaryEmojiDuration = 5f;

    // ==================================================================================
    // Unity ライフサイクル
    // ==================================================================================
    void Awake()
    {
        // エディタ上でWindowPanelがActiveになっている場合、起動時に閉じるフラグを立てる
        shouldAutoHideWindowOnStart = windowPanel != null && windowPanel.activeSelf;

        // ボタン初期化
        if (cancelButton != null) cancelButton.onClick.AddListener(Close);
        if (closeButton != null) closeButton.onClick.AddListener(Close);
        if (clearButton != null) clearButton.onClick.AddListener(ClearEmoji);

        // The lambdas adapt SetMode, which takes a Mode argument, to the parameterless onClick
        // callback.
        if (temporaryModeButton != null) temporaryModeButton.onClick.AddListener(() => SetMode(Mode.Temporary));
        if (fixedModeButton != null) fixedModeButton.onClick.AddListener(() => SetMode(Mode.Fixed));

        // An explicitly assigned Image wins; otherwise the button's own Image is used. With
        // neither, the target stays null and the sprite updates skip it.
        tempModeTargetImage = temporaryModeImage ?? temporaryModeButton?.GetComponent<Image>();
        fixedModeTargetImage = fixedModeImage ?? fixedModeButton?.GetComponent<Image>();

        if (temporaryModeButton != null)
        {
            // Reuses a ModeButtonHover already on the button instead of adding a second one.
            ModeButtonHover tempHover = temporaryModeButton.gameObject.GetComponent<ModeButtonHover>();
            if (tempHover == null) tempHover = temporaryModeButton.gameObject.AddComponent<ModeButtonHover>();
            tempHover.targetImage = tempModeTargetImage;
            tempHover.normalSprite = tempNormalSprite;
            tempHover.selectedSprite = tempSelectedSprite;
            tempHover.hoveredSprite = tempHoveredSprite;
            // The delegate reads currentMode when it is called, so leaving the hover reflects the
            // mode at that moment, not the mode at Awake.
            tempHover.isSelectedFunc = () => currentMode == Mode.Temporary;
        }

        if (fixedModeButton != null)
        {
            ModeButtonHover fixedHover = fixedModeButton.gameObject.GetComponent<ModeButtonHover>();
            if (fixedHover == null) fixedHover = fixedModeButton.gameObject.AddComponent<ModeButtonHover>();
            fixedHover.targetImage = fixedModeTargetImage;
            fixedHover.normalSprite = fixedNormalSprite;
            fixedHover.selectedSprite = fixedSelectedSprite;
            fixedHover.hoveredSprite = fixedHoveredSprite;
            fixedHover.isSelectedFunc = () => currentMode == Mode.Fixed;
        }
    }

    /// <summary>
    /// The grid is built in Start, not Awake, while the window is still shown; then a window left
    /// open in the scene is closed, unless Open or Toggle asked for it before this runs.
    /// </summary>
    void Start()
    {
        PopulateCategories();
        if (shouldAutoHideWindowOnStart && !pendingInitialOpen) windowPanel.SetActive(false);
        shouldAutoHideWindowOnStart = false;
        // From here on, Open, Toggle and Close ignore pendingInitialOpen.
        hasInitialized = true;
        pendingInitialOpen = false;
    }

    // ==================================================================================
    // UI構築 (Discord風スクロールビュー対応版)
    // ==================================================================================

    void PopulateCategories()
    {
        // 1. カテゴリタブ（アイコン）の生成
        if (tabsContainer != null)
        {
            for (int i = 0; i < categories.Length; i++)
            {
                // A copy of the loop index for the lambda: a for loop shares one i, so capturing
                // it directly would make every tab call SwitchCategory(categories.Length).
                int categoryIndex = i;
                GameObject tabObj = Instantiate(tabButtonPrefab, tabsContainer);
                Button btn = tabObj.GetComponent<Button>();
                TextMeshProUGUI txt = tabObj.GetComponentInChildren<TextMeshProUGUI>();
                if (txt != null) txt.text = categories[i].icon;
                btn.onClick.AddListener(() => SwitchCategory(categoryIndex));
                tabButtons.Add(btn);
            }
        }

        // 2. カテゴリ毎のコンテンツ枠を生成
        if (content != null)
        {
            // This loop runs in the same order as the tab loop, so tab i and categoryContents i
            // refer to the same category.
            for (int i = 0; i < categories.Length; i++)
            {
                // カテゴリ用の親オブジェクト
                GameObject categoryObj = new GameObject($"Category_{i}");
                categoryObj.transform.SetParent(content, false);

                RectTransform catRt = categoryObj.AddComponent<RectTransform>();
                // Anchored across the top edge with a top pivot, so each category grows downward
                // from the top of the content.
                catRt.anchorMin = new Vector2(0, 1);
                catRt.anchorMax = new Vector2(1, 1);
                catRt.pivot = new Vector2(0.5f, 1);

                // レイアウト設定：子要素（絵文字の行）を縦に並べる
                VerticalLayoutGroup vlg = categoryObj.AddComponent<VerticalLayoutGroup>();
                vlg.childForceExpandWidth = true;
                vlg.childForceExpandHeight = false;
                // Height control is left to each row, whose ContentSizeFitter sizes it to its
                // buttons.
                vlg.childControlHeight = false;
                vlg.spacing = 10f;

                // 各カテゴリに絵文字を配置（内部で自動的に行を生成）
                PopulateCategoryEmojis(categoryObj.transform, categories[i].emojis);

                // 最初のカテゴリのみアクティブにする
                categoryObj.SetActive(i == 0);
                categoryContents.Add(categoryObj);
            }
        }

        // Highlights the tab for currentCategoryIndex, which matches the category just left
        // active.
        UpdateTabStates();
    }

    // 指定したコンテナに絵文字を配置する（行ごとのHorizontalLayoutGroupを内部で構築）
    void PopulateCategoryEmojis(Transform container, string[] emojis)
    {
        // A new row starts at every multiple of 8. The 64 smileys fill Row_0 to Row_7, and emoji
        // 19 lands in Row_2 at position 3 (19 / 8 = 2, 19 % 8 = 3).
        int itemsPerRow = 8;
        GameObject currentRow = null;

        // Index 0 always opens a row, so currentRow is set before the first button is added. An
        // empty array adds no rows.
        for (int i = 0; i < emojis.Length; i++)
        {
            // 各行の開始時に、新しい「行(Row)」オブジェクトを生成
            if (i % itemsPerRow == 0)
            {
                currentRow = new GameObject($"Row_{i / itemsPerRow}");
                currentRow.transform.SetParent(container, false);

                RectTransform rowRt = currentRow.AddComponent<RectTransform>();
                rowRt.anchorMin = new Vector2(0, 1);
                rowRt.anchorMax = new Vector2(1, 1);
                rowRt.pivot = new Vector2(0.5f, 1);

                HorizontalLayoutGroup hlg = currentRow.AddComponent<HorizontalLayoutGroup>();
                hlg.childForceExpandWidth = true;
                hlg.childForceExpandHeight = false;
                // Width control plus force-expand stretches the buttons to fill the row, so a
                // shorter last row would spread fewer, wider buttons.
                hlg.childControlWidth = true;
                hlg.childControlHeight = true;
                hlg.spacing = 5f;

                // Sets the row's height to its layout's preferred height, because the parent
                // VerticalLayoutGroup does not control child heights.
                ContentSizeFitter fitter = currentRow.AddComponent<ContentSizeFitter>();
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }

            // A per-iteration copy, so each button's listener selects its own emoji.
            string emoji = emojis[i];
            GameObject btnObj = Instantiate(emojiButtonPrefab, currentRow.transform);
            Button btn = btnObj.GetComponent<Button>();
            TextMeshProUGUI txt = btnObj.GetComponentInChildren<TextMeshProUGUI>();

            if (txt != null) txt.text = emoji;

            btn.onClick.AddListener(() => SelectEmoji(emoji));
        }
    }

    void SwitchCategory(int categoryIndex)
    {
        currentCategoryIndex = categoryIndex;

        // Shows only the chosen category; an index outside the list would leave every category
        // hidden.
        for (int i = 0; i < categoryContents.Count; i++)
        {
            categoryContents[i].SetActive(i == categoryIndex);
        }

        UpdateTabStates();
    }

    void UpdateTabStates()
    {
        for (int i = 0; i < tabButtons.Count; i++)
        {
            // ColorBlock is a struct, so it is copied, edited and assigned back. The current tab
            // gets a pale blue normal colour and the rest get white.
            ColorBlock colors = tabButtons[i].colors;
            colors.normalColor = (i == currentCategoryIndex) ? new Color(0.8f, 0.8f, 1f) : Color.white;
            tabButtons[i].colors = colors;
        }
    }

    // ==================================================================================
    // 以下、既存のUIロジック
    // ==================================================================================

    public void Open()
    {
        if (windowPanel == null) return;
        // Sampled before showing, so before Start a pending open is recorded only when this call
        // actually reveals the panel.
        bool wasHidden = !windowPanel.activeSelf;
        windowPanel.SetActive(true);
        if (!hasInitialized && wasHidden)
        {
            pendingInitialOpen = true;
        }
    }

    public void Toggle()
    {
        if (windowPanel == null) return;
        bool willOpen = !windowPanel.activeSelf;
        windowPanel.SetActive(willOpen);
        // Before Start, the last call decides. Toggling a panel that is open in the scene twice
        // leaves it shown with pendingInitialOpen true, so Start keeps it visible.
        if (!hasInitialized)
        {
            pendingInitialOpen = willOpen;
        }
    }

    public void Close()
    {
        if (windowPanel != null) windowPanel.SetActive(false);
        // Drops any earlier request made before Start, so Start no longer treats the panel as
        // asked to stay open.
        if (!hasInitialized)
        {
            pendingInitialOpen = false;
        }
    }

    /// <summary>
    /// Clears both locally and remotely: listeners get an empty emoji flagged with the current
    /// mode, any timed clear is cancelled, and an empty PlayerEmoji is sent.
    /// </summary>
    public void ClearEmoji()
    {
         // UIの反映 (isFixed=true で強制クリア、あるいは false で戻す)
         OnEmojiPicked?.Invoke("", currentMode == Mode.Fixed);
         CancelClear(); // クリアするので予約は不要

         SendPlayerEmoji(string.Empty);
    }

    public void SelectEmoji(string emoji)
    {
        bool isFixed = (currentMode == Mode.Fixed);
        
        // UIの即時反映
        OnEmojiPicked?.Invoke(emoji, isFixed);
        // Listeners are notified before the send, so the local UI updates even when
        // FloorConnection is not ready and the message is dropped.
        SendPlayerEmoji(emoji);

        // モードに応じたクリア予約
        if (isFixed)
        {
            CancelClear(); // 固定なので自動クリアしない
        }
        else
        {
            ScheduleClear(); // 一時的なので予約
        }

        Debug.Log($"EmojiPickerController: Selected emoji '{emoji}' (Pinned: {isFixed})");
        Close();
    }

    // --- Network helpers ---
    void SendPlayerEmoji(string emoji)
    {
        // Without a connection the message is dropped with a warning; nothing is queued for later.
        if (FloorConnection.Instance == null)
        {
            Debug.LogWarning("EmojiPickerController: FloorConnection not ready — cannot send PlayerEmoji.");
            return;
        }

        PlayerEmoji msg = new PlayerEmoji
        {
            Emoji = emoji ?? string.Empty
        };
        Debug.Log($"EmojiPickerController: Sending PlayerEmoji (Emoji='{msg.Emoji}')");
        // Sent under the "PlayerEmoji" key; an empty Emoji is how every clear in this class is
        // sent.
        FloorConnection.Instance.SendData("PlayerEmoji", msg);
    }

    void ScheduleClear()
    {
        // 既存のInvokeをキャンセルしてから再設定
        CancelClear();
        // With the default 5 seconds, picking at t=0 and again at t=3 cancels the first timer, so
        // one clear fires at t=8. Without the cancel, the first timer would clear the newer emoji
        // at t=5.
        Invoke(nameof(AutoClearTemporaryEmoji_Invoke), temporaryEmojiDuration);
    }

    void CancelClear()
    {
        CancelInvoke(nameof(AutoClearTemporaryEmoji_Invoke));
    }

    void AutoClearTemporaryEmoji_Invoke()
    {
        // Unlike SendPlayerEmoji, this skips without a warning when there is no connection, and it
        // raises no OnEmojiPicked.
        if (FloorConnection.Instance != null)
        {
            // 一時的絵文字の自動消去として通信送信のみ行う
            PlayerEmoji msg = new PlayerEmoji
            {
                Emoji = string.Empty
            };
            FloorConnection.Instance.SendData("PlayerEmoji", msg);
            Debug.Log($"EmojiPicker: Sending (Emoji='{string.Empty}')");
        }
    }

    void SetMode(Mode m) {
        // Pressing Fixed while already Fixed unpins: listeners get an empty fixed emoji and the
        // mode drops back to Temporary, with no PlayerEmoji sent. Pressing Temporary while already
        // Temporary changes nothing.
        if (currentMode == m && m == Mode.Fixed) {
            OnEmojiPicked?.Invoke("", true);
            currentMode = Mode.Temporary;
        } else {
            currentMode = m;
        }
        UpdateModeButtonVisuals();
    }

    void UpdateModeButtonVisuals() {
        // A missing selected sprite falls back to the normal one.
        Sprite temporaryTarget = currentMode == Mode.Temporary && tempSelectedSprite != null ? tempSelectedSprite : tempNormalSprite;
        Sprite fixedTarget = currentMode == Mode.Fixed && fixedSelectedSprite != null ? fixedSelectedSprite : fixedNormalSprite;

        if (tempModeTargetImage != null) tempModeTargetImage.sprite = temporaryTarget;
        if (fixedModeTargetImage != null) fixedModeTargetImage.sprite = fixedTarget;
    }

    /// <summary>
    /// Shows the hover sprite while the pointer is over a mode button. On exit it restores the
    /// selected or normal sprite, using the live mode check.
    /// </summary>
    private class ModeButtonHover : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        public Image targetImage;
        public Sprite normalSprite;
        public Sprite selectedSprite;
        public Sprite hoveredSprite;
        public Func<bool> isSelectedFunc;

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // With no hover sprite assigned, the image keeps whatever sprite it already had.
            if (targetImage != null && hoveredSprite != null) targetImage.sprite = hoveredSprite;
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (targetImage == null) return;
            // A missing delegate counts as not selected.
            bool selected = isSelectedFunc != null && isSelectedFunc();
            targetImage.sprite = (selected && selectedSprite != null) ? selectedSprite : normalSprite;
        }
    }
}
