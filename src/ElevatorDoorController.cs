/*
 * Moves a pair of door transforms apart and back together along one local axis, driven by UI
 * button clicks. Awake records the door positions as the closed pose and derives the open pose
 * from them. Start wires the configured buttons to Toggle, Open or Close, and OnDestroy detaches
 * those listeners again. Open and Close each stop any running move and start DoorRoutine, which
 * eases both doors from wherever they currently are to the target pose. The _isOpen flag, which
 * Toggle reads, is written by Awake, by SetOpenImmediate and at the end of each completed move.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ElevatorDoorController : MonoBehaviour
{
    public enum MoveAxis { LocalX, LocalY, LocalZ }

    [Header("Doors")]
    public Transform leftDoor;
    public Transform rightDoor;

    [Header("Movement")]
    [Tooltip("Eixo local usado para deslocar as portas (LocalX = esquerda/direita, LocalY = cima/baixo, LocalZ = frente/trás)")]
    public MoveAxis moveAxis = MoveAxis.LocalX;
    [Tooltip("Distância em unidades locais que cada porta deve mover quando abrir")]
    public float openDistance = 1.5f;
    [Tooltip("Duração da animação de abrir/fechar (segundos)")]
    public float openDuration = 1f;
    [Tooltip("Se true, começa com as portas abertas")]
    public bool startOpen = false;

    [Header("Animation")]
    [Tooltip("Curva usada para a interpolação das portas (permite ease in/out)")]
    public AnimationCurve doorCurve = AnimationCurve.EaseInOut(0,0,1,1);


    [Header("Trigger")]
    [Tooltip("Botão opcional que chama Toggle() automaticamente no Start")]
    public Button triggerButton;

    [Tooltip("Lista opcional de botões adicionais que também disparam Toggle()")]
    public Button[] triggerButtons;

    [Tooltip("Se atribuído, todos os Buttons filhos deste GameObject serão registrados automaticamente")]
    public GameObject buttonsContainer;

    [Header("Open/Close Buttons")]
    [Tooltip("Botões que disparam Open() quando clicados")]
    public Button[] openButtons;
    [Tooltip("Botões que disparam Close() quando clicados")]
    public Button[] closeButtons;

    /// <summary>
    /// Closed poses are the doors' local positions at Awake, and open poses are derived from them,
    /// so all four stay fixed after Awake even if openDistance or moveAxis change later.
    /// </summary>
    Vector3 _leftClosedLocal;
    Vector3 _rightClosedLocal;
    Vector3 _leftOpenLocal;
    Vector3 _rightOpenLocal;
    Coroutine _doorRoutine;
    Coroutine _lightRoutine;
    /// <summary>
    /// Updated only when a move finishes or SetOpenImmediate runs, so while a move is under way
    /// Toggle still sees the state of the last finished move.
    /// </summary>
    bool _isOpen = false;

    void Awake()
    {
        // Whatever positions the doors have in the scene at Awake count as closed, even when
        // startOpen is set; an unassigned door keeps a closed pose of Vector3.zero.
        if (leftDoor != null) _leftClosedLocal = leftDoor.localPosition;
        if (rightDoor != null) _rightClosedLocal = rightDoor.localPosition;

        Vector3 dir = Vector3.right;
        if (moveAxis == MoveAxis.LocalY) dir = Vector3.up;
        else if (moveAxis == MoveAxis.LocalZ) dir = Vector3.forward;

        // The doors move in opposite directions along the chosen local axis: with LocalX,
        // openDistance 1.5 and a left door closed at (0,0,0), the left open pose is (-1.5,0,0),
        // while the right door moves +1.5 from its own closed pose.
        _leftOpenLocal = _leftClosedLocal + (-dir * openDistance);
        _rightOpenLocal = _rightClosedLocal + ( dir * openDistance);

        _isOpen = startOpen;

        if (startOpen)
        {
            if (leftDoor != null) leftDoor.localPosition = _leftOpenLocal;
            if (rightDoor != null) rightDoor.localPosition = _rightOpenLocal;
        }
        else
        {
            if (leftDoor != null) leftDoor.localPosition = _leftClosedLocal;
            if (rightDoor != null) rightDoor.localPosition = _rightClosedLocal;
        }
    }

    
    /// <summary>
    /// These lists record which buttons already carry each kind of listener, so registration never
    /// adds a duplicate and OnDestroy knows what to remove.
    /// </summary>
    private List<Button> _toggleRegistered = new List<Button>();
    private List<Button> _openRegistered = new List<Button>();
    private List<Button> _closeRegistered = new List<Button>();

    void Start()
    {
        if (triggerButton != null) RegisterToggleButton(triggerButton);
        if (triggerButtons != null)
        {
            foreach (var b in triggerButtons) RegisterToggleButton(b);
        }
        if (buttonsContainer != null)
        {
            // Passing true includes inactive children, and a Button on the container itself is
            // found too; buttons already registered through triggerButton or triggerButtons are
            // skipped by RegisterToggleButton.
            var found = buttonsContainer.GetComponentsInChildren<Button>(true);
            foreach (var b in found) RegisterToggleButton(b);
        }
        // Each kind of listener keeps its own list, so a button listed here and also as a toggle
        // trigger gets both listeners.
        if (openButtons != null)
        {
            foreach (var b in openButtons) RegisterOpenButton(b);
        }
        if (closeButtons != null)
        {
            foreach (var b in closeButtons) RegisterCloseButton(b);
        }
    }

    /// <summary>
    /// Removes only the listeners this component added, so buttons that outlive it stop calling
    /// into a destroyed controller; buttons destroyed first are skipped by the null check.
    /// </summary>
    void OnDestroy()
    {
        if (_toggleRegistered != null)
        {
            foreach (var b in _toggleRegistered)
            {
                if (b != null) b.onClick.RemoveListener(Toggle);
            }
            _toggleRegistered.Clear();
        }
        if (_openRegistered != null)
        {
            foreach (var b in _openRegistered)
            {
                if (b != null) b.onClick.RemoveListener(Open);
            }
            _openRegistered.Clear();
        }
        if (_closeRegistered != null)
        {
            foreach (var b in _closeRegistered)
            {
                if (b != null) b.onClick.RemoveListener(Close);
            }
            _closeRegistered.Clear();
        }
    }

    // Register a Button so that clicking it triggers Toggle() (avoids duplicates)
    public void RegisterToggleButton(Button b)
    {
        if (b == null) return;
        if (_toggleRegistered.Contains(b)) return;
        b.onClick.AddListener(Toggle);
        _toggleRegistered.Add(b);
    }

    // Register a Button so that clicking it triggers Open() (avoids duplicates)
    public void RegisterOpenButton(Button b)
    {
        if (b == null) return;
        if (_openRegistered.Contains(b)) return;
        b.onClick.AddListener(Open);
        _openRegistered.Add(b);
    }

    // Register a Button so that clicking it triggers Close() (avoids duplicates)
    public void RegisterCloseButton(Button b)
    {
        if (b == null) return;
        if (_closeRegistered.Contains(b)) return;
        b.onClick.AddListener(Close);
        _closeRegistered.Add(b);
    }

    // Optionally remove registered handlers
    public void UnregisterButton(Button b)
    {
        // A button can sit in more than one list, so each list is checked and every listener this
        // component put on it is removed.
        if (b == null) return;
        if (_toggleRegistered.Contains(b))
        {
            b.onClick.RemoveListener(Toggle);
            _toggleRegistered.Remove(b);
        }
        if (_openRegistered.Contains(b))
        {
            b.onClick.RemoveListener(Open);
            _openRegistered.Remove(b);
        }
        if (_closeRegistered.Contains(b))
        {
            b.onClick.RemoveListener(Close);
            _closeRegistered.Remove(b);
        }
    }

    public void Toggle()
    {
        if (_isOpen) Close();
        else Open();
    }

    public void Open()
    {
        // Stopping the running move first means the new move starts from the doors' current,
        // possibly mid-way, positions instead of jumping.
        if (_doorRoutine != null) StopCoroutine(_doorRoutine);
        _doorRoutine = StartCoroutine(DoorRoutine(true));
    }

    public void Close()
    {
        if (_doorRoutine != null) StopCoroutine(_doorRoutine);
        _doorRoutine = StartCoroutine(DoorRoutine(false));
    }

    IEnumerator DoorRoutine(bool opening)
    {
        float elapsed = 0f;
        Vector3 leftStart = leftDoor != null ? leftDoor.localPosition : Vector3.zero;
        Vector3 rightStart = rightDoor != null ? rightDoor.localPosition : Vector3.zero;
        Vector3 leftEnd = opening ? _leftOpenLocal : _leftClosedLocal;
        Vector3 rightEnd = opening ? _rightOpenLocal : _rightClosedLocal;

        // The duration is scaled by how much of the full left-door travel remains: with
        // openDuration 1 and openDistance 1.5, a left door 0.75 from its target moves in 0.5 s. A
        // zero openDistance falls back to a divisor of 1, and the 0.02 s floor makes a move
        // already at its target still run for at least one frame.
        float totalDistance = Vector3.Distance(_leftClosedLocal, _leftOpenLocal);
        if (totalDistance <= 0.0001f) totalDistance = 1f;
        float leftDistance = Vector3.Distance(leftStart, leftEnd);
        float effectiveDuration = openDuration * (leftDistance / totalDistance);
        effectiveDuration = Mathf.Max(0.02f, effectiveDuration);

        while (elapsed < effectiveDuration)
        {
            elapsed += Time.deltaTime;
            // The curve remaps linear time, so with the default EaseInOut the doors start and end
            // slowly; a null curve falls back to linear motion.
            float t = effectiveDuration > 0f ? Mathf.Clamp01(elapsed / effectiveDuration) : 1f;
            float curveT = (doorCurve != null) ? doorCurve.Evaluate(t) : t;
            if (leftDoor != null) leftDoor.localPosition = Vector3.Lerp(leftStart, leftEnd, curveT);
            if (rightDoor != null) rightDoor.localPosition = Vector3.Lerp(rightStart, rightEnd, curveT);
            yield return null;
        }

        // The final assignment lands exactly on the target even if the last frame's curve value
        // was not exactly 1.
        if (leftDoor != null) leftDoor.localPosition = leftEnd;
        if (rightDoor != null) rightDoor.localPosition = rightEnd;
        _isOpen = opening;
        // Cleared so a later Open or Close does not try to stop a routine that has already ended.
        _doorRoutine = null;
    }

    // call to set immediately without animation
    public void SetOpenImmediate(bool open)
    {
        // A running DoorRoutine is not stopped here, so a move in progress keeps overwriting these
        // positions and sets _isOpen again when it ends.
        if (leftDoor != null) leftDoor.localPosition = open ? _leftOpenLocal : _leftClosedLocal;
        if (rightDoor != null) rightDoor.localPosition = open ? _rightOpenLocal : _rightClosedLocal;
        _isOpen = open;
    }
}
