using System;
using UnityEngine;

/// <summary>
/// LiveKit Platform Abstraction Interface
/// Allows the LiveKit service to work across different platforms (iOS, Android, etc.)
/// without requiring platform-specific code in the service itself.
/// </summary>
public interface ILiveKitPlatform
{
    /// <summary>
    /// Connection and room state properties
    /// </summary>
    bool IsConnected { get; }
    /// <summary>
    /// Properties describe the current room only and are meaningful only while IsConnected is true.
    /// </summary>
    string RoomName { get; }
    string LocalParticipantSid { get; }
    /// <summary>
    /// Lets listeners match the agent among remote participants.
    /// </summary>
    string AgentName { get; }
    
    /// <summary>
    /// Event fired when data is received from the room
    /// </summary>
    event Action<string, byte[], object, object> DataReceived; // (topic, data, participant, kind)
    
    /// <summary>
    /// Event fired when a track is subscribed
    /// </summary>
    event Action<object, object, object> TrackSubscribed; // (track, publication, participant)
    
    /// <summary>
    /// Event fired when a track is unsubscribed
    /// </summary>
    event Action<object, object, object> TrackUnsubscribed; // (track, publication, participant)
    
    /// <summary>
    /// Event fired when connection state changes
    /// </summary>
    event Action<object> ConnectionStateChanged; // (connectionState)
    
    /// <summary>
    /// Event fired when connection quality changes
    /// </summary>
    event Action<object, object> ConnectionQualityChanged; // (quality, participant)
    
    /// <summary>
    /// Event fired when an agent connects
    /// </summary>
    event Action<string> AgentConnected;
    
    /// <summary>
    /// Event fired when an agent disconnects
    /// </summary>
    event Action AgentDisconnected;
    
    /// <summary>
    /// Available participants
    /// </summary>
    object LocalParticipant { get; }
    /// <summary>
    /// Keyed by string; values are typed object so platforms can expose their own participant types
    /// without a shared dependency.
    /// </summary>
    System.Collections.Generic.IReadOnlyDictionary<string, object> RemoteParticipants { get; }
    
    /// <summary>
    /// Connect to a LiveKit room
    /// </summary>
    /// <param name="url">LiveKit server URL</param>
    /// <param name="token">Authentication token</param>
    /// <param name="coroutineRunner">MonoBehaviour to run coroutines</param>
    /// <returns>True if connection succeeded</returns>
    System.Threading.Tasks.Task<bool> ConnectAsync(string url, string token, MonoBehaviour coroutineRunner);
    
    /// <summary>
    /// Disconnect from the current room
    /// </summary>
    /// <returns>Task that completes when disconnection is done</returns>
    System.Threading.Tasks.Task DisconnectAsync();
    
    /// <summary>
    /// Publish data to all participants in the room
    /// </summary>
    /// <param name="data">Data bytes to send</param>
    /// <param name="reliable">Whether to use reliable delivery</param>
    void PublishData(byte[] data, bool reliable = true);
    
    /// <summary>
    /// Clean up platform resources
    /// </summary>
    void Cleanup();
}
