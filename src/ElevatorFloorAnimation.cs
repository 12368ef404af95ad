/*
 * A scene trigger that slides two door transforms apart along one local axis and then reports
 * completion through a callback. Awake takes the doors' scene positions as the closed pose,
 * derives the open pose and applies startOpen. Open, Close and Toggle restart DoorRoutine, which
 * eases both doors from their current positions to the target. Trigger opens the doors and
 * schedules onComplete after openDuration seconds on a separate coroutine, and _isOpen is set as
 * each move begins.
 */
using UnityEngine;
using System;
using System.Collections;
using UnityEngine.UI;

/// <summary>
/// Script para controlar a animação das portas do elevador
/// Herda de SceneTriggerable, abrindo as portas quando disparado
/// </summary>
public class ElevatorFloorAnimation : SceneTriggerable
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

    Vector3 _leftClosedLocal;
    Vector3 _rightClosedLocal;
    Vector3 _leftOpenLocal;
    Vector3 _rightOpenLocal;
    Coroutine _doorRoutine;
    Coroutine _lightRoutine;
    /// <summary>
    /// Holds the target of the latest move, or the startOpen state from Awake; Toggle uses it to
    /// choose Close or Open.
    /// </summary>
    bool _isOpen = false;

    void Awake()
    {
        // store original positions
        if (leftDoor != null) _leftClosedLocal = leftDoor.localPosition;
        // Positions at Awake count as the closed pose even when startOpen is true; an unassigned
        // door keeps Vector3.zero.
        if (rightDoor != null) _rightClosedLocal = rightDoor.localPosition;

    // compute open offsets (move outward along chosen local axis)
    Vector3 dir = Vector3.right;
    if (moveAxis == MoveAxis.LocalY) dir = Vector3.up;
    else if (moveAxis == MoveAxis.LocalZ) dir = Vector3.forward;

    // The left door moves along the negative axis and the right along the positive, each by
    // openDistance; with LocalY the doors part vertically.
    _leftOpenLocal = _leftClosedLocal + (-dir * openDistance);
    _rightOpenLocal = _rightClosedLocal + ( dir * openDistance);

        // apply startOpen state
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

    public void Toggle()
    {
        if (_isOpen) Close(); else Open();
    }

    public void Open()
    {
        // Stopping the current move lets the new one start from the doors' mid-way positions.
        if (_doorRoutine != null) StopCoroutine(_doorRoutine);
        _doorRoutine = StartCoroutine(DoorRoutine(true));
    }

    public void Close()
    {
        if (_doorRoutine != null) StopCoroutine(_doorRoutine);
        _doorRoutine = StartCoroutine(DoorRoutine(false));
    }

    [Header("Animation")]
    [Tooltip("Curva usada para a interpolação das portas (permite ease in/out)")]
    public AnimationCurve doorCurve = AnimationCurve.EaseInOut(0,0,1,1);

    /// <summary>
    /// Implementação do trigger de SceneTriggerable
    /// Abre as portas do elevador e chama o callback após openDuration segundos
    /// </summary>
    public override void Trigger(Action onComplete = null)
    {
        Open();
        // wait for door animation to complete, then call callback
        float wait = Mathf.Max(0f, openDuration);
        if (wait > 0f)
        {
            // The wait runs on its own coroutine, so a later Open or Close that stops _doorRoutine
            // does not cancel the callback.
            StartCoroutine(TriggerCompleteRoutine(wait, onComplete));
        }
        else
        {
            // A zero or negative openDuration invokes the callback at once, within the same call
            // as Open.
            onComplete?.Invoke();
        }
    }

    IEnumerator TriggerCompleteRoutine(float waitTime, Action onComplete)
    {
        yield return new WaitForSeconds(waitTime);
        onComplete?.Invoke();
    }

    IEnumerator DoorRoutine(bool opening)
    {
        // Recorded as the move starts, so a Toggle during the move reverses it.
        _isOpen = opening;
        float elapsed = 0f;
        Vector3 leftStart = leftDoor != null ? leftDoor.localPosition : Vector3.zero;
        Vector3 rightStart = rightDoor != null ? rightDoor.localPosition : Vector3.zero;
        Vector3 leftEnd = opening ? _leftOpenLocal : _leftClosedLocal;
        Vector3 rightEnd = opening ? _rightOpenLocal : _rightClosedLocal;

        // Same scaling as a full move: with openDuration 1 and openDistance 1.5, reversing after
        // the left door has moved 0.5 leaves 0.5 to travel back, which takes about 0.33 s; the
        // 0.02 s floor keeps at least one frame.
        float totalDistance = Vector3.Distance(_leftClosedLocal, _leftOpenLocal);
        if (totalDistance <= 0.0001f) totalDistance = 1f;
        float leftDistance = Vector3.Distance(leftStart, leftEnd);
        float effectiveDuration = openDuration * (leftDistance / totalDistance);
        effectiveDuration = Mathf.Max(0.02f, effectiveDuration);

        while (elapsed < effectiveDuration)
        {
            elapsed += Time.deltaTime;
            float t = effectiveDuration > 0f ? Mathf.Clamp01(elapsed / effectiveDuration) : 1f;
            // The curve shapes progress over time; a null curve gives linear motion.
            float curveT = (doorCurve != null) ? doorCurve.Evaluate(t) : t;
            if (leftDoor != null) leftDoor.localPosition = Vector3.Lerp(leftStart, leftEnd, curveT);
            if (rightDoor != null) rightDoor.localPosition = Vector3.Lerp(rightStart, rightEnd, curveT);
            yield return null;
        }

        // Snaps exactly to the target.
        if (leftDoor != null) leftDoor.localPosition = leftEnd;
        if (rightDoor != null) rightDoor.localPosition = rightEnd;
        // Cleared so the next Open or Close skips stopping a finished routine; _isOpen was already
        // set when this move began.
        _doorRoutine = null;
    }
}
