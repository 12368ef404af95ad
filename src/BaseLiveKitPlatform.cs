/*
 * Runs the shared lifecycle of a LiveKit room and leaves the SDK-specific work to abstract hooks
 * that a subclass supplies. ConnectAsync creates the room and wires its events. It then runs the
 * platform's connect coroutine inside WaitForOperation on the caller's MonoBehaviour and turns the
 * outcome into a Task through a TaskCompletionSource. Three fields are the shared state:
 * _roomInstance marks an attempt or a live session, _coroutineRunner drives coroutines and
 * logging, and _agentName names the agent currently treated as present. Subclasses report room
 * events through the protected Raise methods, which keep handler exceptions away from the SDK
 * callback and keep the agent state in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Utils;
using static Utils.CustomLogger;

public abstract class BaseLiveKitPlatform : ILiveKitPlatform
{
    /// <summary>
    /// Set by ConnectAsync and used both to start coroutines and as the log context; every log call
    /// here is skipped while it is null.
    /// </summary>
    protected MonoBehaviour _coroutineRunner;
    /// <summary>
    /// Identity of the agent treated as connected, with null or empty meaning none; only
    /// RaiseAgentConnected, RaiseAgentDisconnected and Cleanup write it.
    /// </summary>
    protected string _agentName;
    protected readonly LoggerColor _loggerColor = LoggerColor.Cyan;

    /// <summary>
    /// Opaque room object from CreateRoomInstance; ConnectAsync, DisconnectAsync, PublishData and
    /// Cleanup all branch on whether it is null.
    /// </summary>
    protected object _roomInstance;

    public abstract bool IsConnected { get; }
    public abstract string RoomName { get; }
    public abstract string LocalParticipantSid { get; }
    public abstract object LocalParticipant { get; }
    public abstract IReadOnlyDictionary<string, object> RemoteParticipants { get; }

    /// <summary>
    /// A null room from CreateRoomInstance makes ConnectAsync resolve false; the success of
    /// StartPlatformConnect is judged afterwards by IsPlatformConnected, not by anything the
    /// coroutine yields.
    /// </summary>
    protected abstract object CreateRoomInstance();
    protected abstract IEnumerator StartPlatformConnect(string url, string token);
    protected abstract bool IsPlatformConnected();
    protected abstract void PlatformWireEvents(object room);
    protected abstract void PlatformUnwireEvents(object room);
    protected abstract void PlatformCleanupRoom();
    protected abstract Task PlatformDisconnectAsync();
    protected abstract void PlatformPublishData(byte[] data, bool reliable);

    /// <summary>
    /// Arguments are typed as object so the base stays independent of any SDK; the subclass passes
    /// its SDK objects through unchanged.
    /// </summary>
    public event Action<string, byte[], object, object> DataReceived;
    public event Action<object, object, object> TrackSubscribed;
    public event Action<object, object, object> TrackUnsubscribed;
    public event Action<object> ConnectionStateChanged;
    public event Action<object, object> ConnectionQualityChanged;
    public event Action<string> AgentConnected;
    public event Action AgentDisconnected;

    public string AgentName => _agentName;
    public object RoomInstance => _roomInstance;

    /// <summary>
    /// A null runner throws synchronously before any state changes. Any existing room is torn down
    /// first, so a second call replaces the earlier session instead of running beside it. The
    /// returned Task completes only when the connect coroutine finishes, so the runner must stay
    /// active until then.
    /// </summary>
    public Task<bool> ConnectAsync(string url, string token, MonoBehaviour runner)
    {
        _coroutineRunner = runner ?? throw new ArgumentNullException(nameof(runner));
        if (_roomInstance != null)
        {
            CustomLogger.LogWarning(
                _coroutineRunner,
                $"ConnectAsync called while a room instance exists or connection is in progress. Current state: {(_roomInstance != null ? "Initialized" : "Null")}, Connected: {IsConnected}. Cleaning up first.",
                _loggerColor
            );
            // Cleanup is used here rather than PlatformCleanupRoom alone because it also
            // disconnects and clears _agentName, so nothing from the previous session carries into
            // the new one.
            Cleanup();
        }

        CustomLogger.Log(_coroutineRunner, $"Attempting connection to {url}...", _loggerColor);

        try
        {
            _roomInstance = CreateRoomInstance();
            if (_roomInstance == null)
            {
                CustomLogger.LogError(_coroutineRunner, "Failed to create platform room instance.", _loggerColor);
                return Task.FromResult(false);
            }
            // Events are wired before connecting, so state and track events raised during the
            // connect already reach the handlers.
            PlatformWireEvents(_roomInstance);
        }
        catch (Exception ex)
        {
            CustomLogger.LogError(_coroutineRunner, $"Error during room initialization or event wiring: {ex.Message}", _loggerColor);
            // Only room resources are released here; no disconnect is issued because connecting
            // never began.
            PlatformCleanupRoom();
            return Task.FromResult(false);
        }

        return ConnectAsyncInternal(url, token);
    }

    /// <summary>
    /// There are three outcomes: a throw while obtaining the enumerator faults the Task, a null
    /// enumerator resolves it false, and otherwise WaitForOperation completes it later.
    /// </summary>
    protected Task<bool> ConnectAsyncInternal(string url, string token)
    {
        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
        IEnumerator connectCoroutineEnumerator = null;

        try
        {
            // If StartPlatformConnect is an iterator method, none of its body runs yet, so
            // exceptions thrown inside it surface during MoveNext in WaitForOperation rather than
            // in this catch.
            connectCoroutineEnumerator = StartPlatformConnect(url, token);
        }
        catch (Exception ex)
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogError(
                    _coroutineRunner,
                    $"Failed to start platform connect operation: {ex.Message}",
                    _loggerColor
                );
            PlatformCleanupRoom();
            tcs.TrySetException(ex);
            return tcs.Task;
        }

        // A null enumerator means nothing can be stepped, so the task resolves false and does not
        // fault.
        if (connectCoroutineEnumerator == null)
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogError(_coroutineRunner, "PlatformStartConnect returned null.", _loggerColor);
            PlatformCleanupRoom();
            tcs.TrySetResult(false);
            return tcs.Task;
        }

        if (_coroutineRunner != null)
        {
            // Unity stops a coroutine when its MonoBehaviour is destroyed or its GameObject is
            // deactivated; in that case tcs is never completed and the awaiting caller keeps
            // waiting.
            _coroutineRunner.StartCoroutine(WaitForOperation(connectCoroutineEnumerator, tcs));
        }
        else
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogError(
                    _coroutineRunner,
                    "Coroutine runner became null before starting WaitForOperation.",
                    _loggerColor
                );
            PlatformCleanupRoom();
            tcs.TrySetResult(false);
        }
        return tcs.Task;
    }

    /// <summary>
    /// Steps the platform connect to its end, yielding what it yields. A throw partway through
    /// cleans the room and faults the Task. Success is then read from the platform state rather
    /// than from the coroutine itself.
    /// </summary>
    protected IEnumerator WaitForOperation(IEnumerator operation, TaskCompletionSource<bool> tcs)
    {
        // The enumerator is stepped by hand because C# does not allow yield return inside a try
        // block that has a catch, so MoveNext is guarded and the yield sits outside it.
        while (true)
        {
            try
            {
                if (!operation.MoveNext()) break;
            }
            catch (Exception ex)
            {
                if (_coroutineRunner is not null)
                    CustomLogger.LogError(_coroutineRunner, $"Platform connect operation failed: {ex.Message}", _loggerColor);
                // Full Cleanup is used because a failure partway through may leave a partly
                // established connection that needs disconnecting.
                Cleanup();
                tcs.TrySetException(ex);
                yield break;
            }
            yield return operation.Current;
        }

        // For example, when the SDK connect reports an error, the native coroutine ends early,
        // this check reads false, Cleanup runs and the caller's Task resolves false.
        bool connected = IsPlatformConnected();
        if (!connected)
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogWarning(
                    _coroutineRunner,
                    "WaitForOperation completed, but platform is not connected (IsPlatformConnected = false).",
                    _loggerColor
                );
            Cleanup();
        }
        // TrySetResult is used because the catch path above may already have completed tcs.
        tcs.TrySetResult(connected);
    }

    /// <summary>
    /// Does nothing when no room exists. Exceptions from the platform disconnect are logged and not
    /// rethrown, and the finally block releases room resources either way. Unlike Cleanup, it
    /// leaves _agentName as it is and clears _roomInstance only through PlatformCleanupRoom.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_roomInstance == null)
        {
            if (_coroutineRunner is not null)
                CustomLogger.Log(_coroutineRunner, $"[{GetType().Name}] Disconnect called but room instance is null.", _loggerColor);
            return;
        }

        if (_coroutineRunner is not null)
            CustomLogger.Log(_coroutineRunner, $"Disconnecting...", _loggerColor);

        try
        {
            await PlatformDisconnectAsync();
        }
        catch (Exception ex)
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogError(_coroutineRunner, $"Error during PlatformDisconnectAsync: {ex.Message}", _loggerColor);
        }
        finally
        {
            PlatformCleanupRoom();
            if (_coroutineRunner is not null)
                CustomLogger.Log(_coroutineRunner, $"Disconnected.", _loggerColor);
        }
    }

    /// <summary>
    /// When not connected, the data is dropped with a warning. Exceptions from the platform send
    /// are logged and swallowed, so the caller gets no signal of failure.
    /// </summary>
    public void PublishData(byte[] data, bool reliable = true)
    {
        if (!IsConnected || _roomInstance == null)
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogWarning(
                    _coroutineRunner,
                    $"Cannot publish data: Not connected or room instance is null. IsConnected: {IsConnected}",
                    _loggerColor
                );
            return;
        }
        try
        {
            PlatformPublishData(data, reliable);
        }
        catch (Exception ex)
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogError(_coroutineRunner, $"Error during PlatformPublishData: {ex.Message}", _loggerColor);
        }
    }

    /// <summary>
    /// Can run with no room, and then only _agentName is cleared. _agentName is cleared directly,
    /// so no AgentDisconnected event is raised.
    /// </summary>
    public virtual void Cleanup()
    {
        if (_coroutineRunner is not null)
            CustomLogger.Log(_coroutineRunner, $"[{GetType().Name}] Cleaning up...");
        if (_roomInstance != null)
        {
            // The returned Task is discarded instead of awaited, which keeps Cleanup synchronous
            // so catch blocks and coroutines can call it.
            PlatformDisconnectAsync();
            PlatformCleanupRoom();
            _roomInstance = null;
        }
        _agentName = null;
        if (_coroutineRunner is not null)
            CustomLogger.Log(_coroutineRunner, $"[{GetType().Name}] Cleanup complete.");
    }

    /// <summary>
    /// Each Raise helper catches handler exceptions so they do not propagate into the SDK callback.
    /// With several subscribers, a throw from one stops delegates later in the invocation list.
    /// </summary>
    protected void RaiseDataReceived(string topic, byte[] data, object participant, object kind)
    {
        try { DataReceived?.Invoke(topic, data, participant, kind); }
        catch (Exception ex)
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogError(_coroutineRunner, $"Exception in DataReceived event handler: {ex.Message}\n{ex.StackTrace}", _loggerColor);
        }
    }
    protected void RaiseTrackSubscribed(object track, object publication, object participant)
    {
        try { TrackSubscribed?.Invoke(track, publication, participant); }
        catch (Exception ex)
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogError(_coroutineRunner, $"Exception in TrackSubscribed event handler: {ex.Message}\n{ex.StackTrace}", _loggerColor);
        }
    }
    protected void RaiseTrackUnsubscribed(object track, object publication, object participant)
    {
        try { TrackUnsubscribed?.Invoke(track, publication, participant); }
        catch (Exception ex)
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogError(_coroutineRunner, $"Exception in TrackUnsubscribed event handler: {ex.Message}\n{ex.StackTrace}", _loggerColor);
        }
    }
    protected void RaiseConnectionStateChanged(object connectionState)
    {
        try { ConnectionStateChanged?.Invoke(connectionState); }
        catch (Exception ex)
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogError(_coroutineRunner, $"Exception in ConnectionStateChanged event handler: {ex.Message}\n{ex.StackTrace}", _loggerColor);
        }
        // This check runs after the handlers. For example, with _agentName set to an agent
        // identity, any change to a non-connected state raises AgentDisconnected once;
        // RaiseAgentDisconnected then clears the name, so later state changes do not repeat it.
        if (!IsPlatformConnected() && !string.IsNullOrEmpty(_agentName))
        {
            if (_coroutineRunner is not null)
                CustomLogger.Log(_coroutineRunner, $"Agent '{_agentName}' presumed disconnected due to room state change to non-connected.", _loggerColor);
            RaiseAgentDisconnected();
        }
    }
    protected void RaiseConnectionQualityChanged(object quality, object participant)
    {
        try { ConnectionQualityChanged?.Invoke(quality, participant); }
        catch (Exception ex)
        {
            if (_coroutineRunner is not null)
                CustomLogger.LogError(_coroutineRunner, $"Exception in ConnectionQualityChanged event handler: {ex.Message}\n{ex.StackTrace}", _loggerColor);
        }
    }
    /// <summary>
    /// Fires only when the name changes, so a repeated name just logs. A different name while one
    /// is already set replaces it without an AgentDisconnected event for the earlier agent.
    /// </summary>
    protected void RaiseAgentConnected(string agentName)
    {
        if (_agentName != agentName)
        {
            _agentName = agentName;
            try { AgentConnected?.Invoke(agentName); }
            catch (Exception ex) 
            {
                if (_coroutineRunner is not null)
                    CustomLogger.LogError(_coroutineRunner, $"Exception in AgentConnected event handler: {ex.Message}\n{ex.StackTrace}", _loggerColor);
            }
        }
        else
        {
            if (_coroutineRunner is not null)
                CustomLogger.Log(_coroutineRunner, $"RaiseAgentConnected called for '{agentName}', but this agent is already marked as connected.", _loggerColor);
        }
    }
    protected void RaiseAgentDisconnected()
    {
        if (!string.IsNullOrEmpty(_agentName))
        {
            // The name is copied and cleared before handlers run, so handlers see no agent set and
            // a re-entrant call does nothing.
            string disconnectedAgent = _agentName;
            _agentName = null;
            if (_coroutineRunner is not null)
                CustomLogger.Log(_coroutineRunner, $"Raising AgentDisconnected event for '{disconnectedAgent}'.", _loggerColor);
            try { AgentDisconnected?.Invoke(); }
            catch (Exception ex)
            {
                if (_coroutineRunner is not null)
                    CustomLogger.LogError(_coroutineRunner, $"Exception in AgentDisconnected event handler: {ex.Message}\n{ex.StackTrace}", _loggerColor);
            }
        }
    }
}
