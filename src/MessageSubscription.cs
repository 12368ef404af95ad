/*
 * Binds a protobuf message type to a callback and can drop stale messages. Before invoking the
 * callback, a subscription parses each envelope's Payload with a parser for T. When a tag function
 * is given, messages are grouped by the tag it returns. A message is rejected if its envelope
 * Timestamp is not newer than the last one kept for its tag. Messages with a null or empty tag
 * always pass.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using LiveKit;
using Metaverse;
using UnityEngine;

public class MessageSubscription<T> : MessageSubscriptionBase where T : IMessage<T>, new()
{
    private readonly MessageParser<T> parser;
    private readonly Action<Room, T> callback;

    private readonly Func<T, string> ReliabilityFunctionInternal;
    /// <summary>
    /// Holds the newest kept envelope timestamp per tag, in the sender's Unix milliseconds.
    /// </summary>
    private readonly Dictionary<string, long> lastReceivedTimestamps = new();

    public MessageSubscription(Action<Room, T> callback, Func<T, string> reliabilityTagFunction = null)
    {
        this.callback = callback;
        parser = new MessageParser<T>(() => new T());
        ReliabilityFunctionInternal = reliabilityTagFunction;

    }
    public override void Invoke(Room room, Envelope env)
    {
        T data = parser.ParseFrom(env.Payload);
        callback?.Invoke(room, data);
    }

    public override bool ShouldDropMessage(Envelope env)
    {
        if (ReliabilityFunctionInternal == null) return false;

        // Parsed here separately from Invoke, so a message that is kept gets parsed twice.
        T data = parser.ParseFrom(env.Payload);

        string tag = ReliabilityFunctionInternal(data);
        if (string.IsNullOrEmpty(tag)) return false;

        long timestamp = env.Timestamp;

        // Equal timestamps count as stale. With 1000 recorded for a tag, a message at 1000 is
        // dropped and one at 1001 is kept and recorded.
        if (lastReceivedTimestamps.TryGetValue(tag, out var lastTimestamp) && timestamp <= lastTimestamp)
            return true;

        UpdateTimestampForTag(tag, timestamp);
        return false;
    }

    /// <summary>
    /// Records the newest timestamp of a tag; ShouldDropMessage calls it for each message it keeps.
    /// </summary>
    public void UpdateTimestampForTag(string tag, long timestamp)
    {
        lastReceivedTimestamps[tag] = timestamp;
    }
    /// <summary>
    /// After a tag is removed, the next message with that tag passes whatever its timestamp.
    /// </summary>
    public void DeleteTimestampForTag(string tag)
    {
        if (lastReceivedTimestamps.ContainsKey(tag))
        {
            lastReceivedTimestamps.Remove(tag);
        }
    }
    public void ClearAllTimestamps()
    {
        lastReceivedTimestamps.Clear();
    }
}
public abstract class MessageSubscriptionBase
{
    public abstract void Invoke(Room room, Envelope env);
    public abstract bool ShouldDropMessage(Envelope env);
}
