/*
 * Measures latency by sending a Ping with the current time every five seconds while connected. It
 * stores the delay reported in each Pong and publishes it through OnPingUpdated. Connection events
 * turn pinging on and off. Enabling or disabling the component adds or removes the Pong
 * subscription and those event handlers.
 */
using System;
using LiveKit;
using Metaverse;
using UnityEngine;

[RequireComponent(typeof(BaseConnection))]
public abstract class HandShake : MonoBehaviour
{
    public const int PING_INTERVAL_MS = 5000;
    private float timeSinceLastPingMs = 0f;
    private int pingDelayMs;
    public int PingDelayMs => pingDelayMs;

    public Action<int> OnPingUpdated;

    MessageSubscription<Pong> pongSubscription;
    private BaseConnection connection;
    private bool canPing = false;
    protected virtual void Awake()
    {
        connection = GetComponent<BaseConnection>();

        pongSubscription = new MessageSubscription<Pong>(OnReceivePong);
    }

    protected virtual void OnEnable()
    {
        connection.SubscribeMessage("Pong", pongSubscription);
        connection.OnConnected += OnConnected;
        connection.OnDisconnected += OnDisconnected;
    }
    protected virtual void OnDisable()
    {
        connection.UnsubscribeMessage("Pong", pongSubscription);
        connection.OnConnected -= OnConnected;
        connection.OnDisconnected -= OnDisconnected;
    }
    void Update()
    {
        if (!canPing) return;

        // Elapsed time adds up in milliseconds from frame deltas. At 60 frames per second each
        // frame adds about 16.7, so a ping goes out after roughly 300 frames. Resetting to zero
        // discards any overshoot past 5000.
        timeSinceLastPingMs += Time.deltaTime * 1000f;
        if (timeSinceLastPingMs >= PING_INTERVAL_MS)
        {
            timeSinceLastPingMs = 0;

            var ping = new Metaverse.Ping
            {
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // Sent with the default lossy kind, so a lost ping is not retried; the next one
            // follows one interval later.
            connection.SendData("Ping", ping);
        }
    }

    void SetPinging(bool v) => canPing = v;

    void OnConnected(Room room) => SetPinging(true);
    void OnDisconnected(Room room) => SetPinging(false);

    void OnReceivePong(Room room, Pong msg)
    {
        // The delay value comes from the Pong as its sender computed it. This side only casts it
        // to int and publishes it.
        pingDelayMs = (int)msg.DelayMs;
        OnPingUpdated?.Invoke(pingDelayMs);
    }

}
