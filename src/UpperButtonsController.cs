using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

/// <summary>
/// Controlador para sistema de botões com sprites como filtro
/// Subtitui a cor do botão pela imagem do botão quando hover/selecionado
/// </summary>
public class UpperButtonsController : MonoBehaviour
{
    [Header("Configuração Individual dos Botões")]
    public ButtonSpriteConfig[] buttonConfigs;
    
    [Header("Opções")]
    public bool enableHoverEffect = true;
    public bool allowMultipleSelection = false;
    
    void Start()
    {
        // Configurar todos os botões
        for (int i = 0; i < buttonConfigs.Length; i++)
        {
            // Copy the loop index so each click listener captures its own button rather than the
            // final value of i.
            int buttonIndex = i; // Closure
            
            if (buttonConfigs[i].button != null)
            {
                // Configurar listener de clique
                buttonConfigs[i].button.onClick.AddListener(() => OnButtonClicked(buttonIndex));
                
                // Configurar hover manualmente (mais fácil de gerenciar)
                if (enableHoverEffect)
                {
                    // The hover handler is only attached when the effect is enabled at Start, so
                    // turning it on later adds no handlers.
                    SetupHoverHandler(buttonIndex);
                }
                
                // Definir estado inicial como normal
                SetButtonToNormalState(buttonIndex);
            }
        }
    }
    
    void SetupHoverHandler(int buttonIndex)
    {
        // Criar um componente customizado para este botão específico
        var hoverHandler = buttonConfigs[buttonIndex].button.GetComponent<ButtonHoverHandler>();
        if (hoverHandler != null)
        {
            // Any existing handler is removed first so each button has exactly one handler
            // pointing at this controller and index.
            DestroyImmediate(hoverHandler);
        }
        
        hoverHandler = buttonConfigs[buttonIndex].button.gameObject.AddComponent<ButtonHoverHandler>();
        hoverHandler.controller = this;
        hoverHandler.buttonIndex = buttonIndex;
    }
    
    /// <summary>
    /// Called by the per-button hover handler; indexes outside the config array are ignored.
    /// </summary>
    public void OnButtonHover(int buttonIndex, bool isHovering)
    {
        if (buttonIndex < 0 || buttonIndex >= buttonConfigs.Length)
            return;
        
        buttonConfigs[buttonIndex].isHovered = isHovering;
        UpdateButtonSprite(buttonIndex);
    }
    
    /// <summary>
    /// Clicking a selected button always deselects it, so in single mode zero buttons can end up
    /// selected.
    /// </summary>
    public void OnButtonClicked(int buttonIndex)
    {
        if (buttonIndex < 0 || buttonIndex >= buttonConfigs.Length)
            return;
        
        var config = buttonConfigs[buttonIndex];
        
        if (allowMultipleSelection)
        {
            // Múltipla seleção: toggle este botão
            config.isSelected = !config.isSelected;
        }
        else
        {
            // Seleção única: desmarcar outros e marcar este
            if (config.isSelected)
            {
                // Se já está selecionado, apenas desmarca
                config.isSelected = false;
            }
            else
            {
                // Desmarcar todos os outros
                DeselectAllButtons();
                
                // Marcar apenas este
                config.isSelected = true;
            }
        }
        
        // Only this button is redrawn here; DeselectAllButtons has already redrawn any it cleared.
        UpdateButtonSprite(buttonIndex);
    }
    
    /// <summary>
    /// Priority is selected, then hovered, then normal, and each state falls through when its
    /// sprite is unassigned.
    /// </summary>
    void UpdateButtonSprite(int buttonIndex)
    {
        if (buttonIndex < 0 || buttonIndex >= buttonConfigs.Length)
            return;
        
        var config = buttonConfigs[buttonIndex];
        
        if (config.button == null)
            return;
        
        // Obter o componente Image do botão (o sprite aplicado ao botão)
        Image buttonImage = config.button.GetComponent<Image>();
        
        if (buttonImage == null)
        {
            return;
        }
        
        // Determinar qual sprite usar baseado no estado
        Sprite spriteToApply = null;
        
        if (config.isSelected && config.selectedSprite != null)
        {
            spriteToApply = config.selectedSprite;
        }
        else if (config.isHovered && config.hoveredSprite != null && enableHoverEffect)
        {
            spriteToApply = config.hoveredSprite;
        }
        else if (config.normalSprite != null)
        {
            spriteToApply = config.normalSprite;
        }
        
        // Aplicar o sprite à imagem do botão
        if (spriteToApply != null)
        {
            buttonImage.sprite = spriteToApply;
        }
    }
    
    void SetButtonToNormalState(int buttonIndex)
    {
        if (buttonIndex < 0 || buttonIndex >= buttonConfigs.Length)
            return;
        
        buttonConfigs[buttonIndex].isSelected = false;
        UpdateButtonSprite(buttonIndex);
    }
    
    void SetButtonToSelectedState(int buttonIndex)
    {
        if (buttonIndex < 0 || buttonIndex >= buttonConfigs.Length)
            return;
        
        buttonConfigs[buttonIndex].isSelected = true;
        UpdateButtonSprite(buttonIndex);
    }
    
    void DeselectAllButtons()
    {
        for (int i = 0; i < buttonConfigs.Length; i++)
        {
            if (buttonConfigs[i].isSelected)
            {
                buttonConfigs[i].isSelected = false;
                UpdateButtonSprite(i);
            }
        }
    }
    
    /// <summary>
    /// Obtém o estado de seleção de um botão
    /// </summary>
    public bool IsButtonSelected(int buttonIndex)
    {
        return buttonIndex >= 0 && buttonIndex < buttonConfigs.Length && buttonConfigs[buttonIndex].isSelected;
    }
    
    /// <summary>
    /// Seleciona um botão programaticamente
    /// </summary>
    public void SelectButton(int buttonIndex)
    {
        // This goes through the click logic, so calling it on an already selected button deselects
        // it.
        OnButtonClicked(buttonIndex);
    }
    
    /// <summary>
    /// Obtém todos os botões selecionados
    /// </summary>
    public int[] GetSelectedButtonsIndices()
    {
        var selected = new List<int>();
        for (int i = 0; i < buttonConfigs.Length; i++)
        {
            if (buttonConfigs[i].isSelected)
                selected.Add(i);
        }
        // Indices come back in ascending order; the array is empty when nothing is selected.
        return selected.ToArray();
    }
    
    /// <summary>
    /// Define o estado de hover de um botão
    /// </summary>
    public void SetHoverState(int buttonIndex, bool isHovered)
    {
        OnButtonHover(buttonIndex, isHovered);
    }
    
    /// <summary>
    /// Verifica se um botão está sob hover
    /// </summary>
    public bool IsButtonHovered(int buttonIndex)
    {
        return buttonIndex >= 0 && buttonIndex < buttonConfigs.Length && buttonConfigs[buttonIndex].isHovered;
    }
    
    /// <summary>
    /// Atualiza um botão específico (útil para mudanças em runtime)
    /// </summary>
    public void RefreshButton(int buttonIndex)
    {
        UpdateButtonSprite(buttonIndex);
    }
    
    /// <summary>
    /// Atualiza todos os botões (útil para inicialização ou reset)
    /// </summary>
    public void RefreshAllButtons()
    {
        for (int i = 0; i < buttonConfigs.Length; i++)
        {
            UpdateButtonSprite(i);
        }
    }
}
