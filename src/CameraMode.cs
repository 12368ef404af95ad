using UnityEngine;
using Unity.Cinemachine; // Obrigatório

/// <summary>
/// Configured in the Inspector. Only the Cinemachine fields are public; the visual settings are
/// read-only through properties.
/// </summary>
[System.Serializable]
public class CameraMode
{
    [Header("Configuração Visual")]
    [SerializeField] private string modeName;
    [SerializeField] private Sprite modeIcon;
    [SerializeField] private bool showCeiling; // Se o modo mostra o teto ou não
    public string ModeName => modeName;
    public Sprite ModeIcon => modeIcon;
    public bool ShowCeiling => showCeiling; // Se o modo mostra o teto ou não

    [Header("Configuração Cinemachine")]
    public CinemachineCamera VirtualCamera; // A câmera virtual dedicada a este modo

    /// <summary>
    /// Defaults to true, so new entries start as a fixed-look, top-down mode.
    /// </summary>
    [Tooltip("Marque TRUE para Top-Down (olhar fixo). Marque FALSE para 3ª Pessoa (manter ângulo).")]
    public bool UseLookAtTarget = true;
}
