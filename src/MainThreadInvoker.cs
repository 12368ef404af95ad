/*
 * Runs actions on Unity's main thread. Any caller passes an action to Enqueue, which stores it in
 * a static concurrent queue. Update, on the one kept component, empties that queue each frame. The
 * component is found or created lazily through Instance, which returns null once the application
 * is quitting.
 */
using UnityEngine;
using System.Collections.Concurrent;

public class MainThreadInvoker : MonoBehaviour
{
    private static readonly object _lock = new object();
    private static MainThreadInvoker _instance;
    private static ConcurrentQueue<System.Action> _actionQueue = new ConcurrentQueue<System.Action>();
    private static bool _applicationIsQuitting = false;

    public static MainThreadInvoker Instance
    {
        get
        {
            // This is checked before the lock so that no new GameObject is created after
            // OnApplicationQuit has set the flag.
            if (_applicationIsQuitting)
                return null;

            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = FindFirstObjectByType<MainThreadInvoker>();
                    if (_instance == null)
                    {
                        GameObject singletonObject = new GameObject("MainThreadInvoker");
                        _instance = singletonObject.AddComponent<MainThreadInvoker>();
                        DontDestroyOnLoad(singletonObject);
                    }
                }
                return _instance;
            }
        }
    }

    void Awake()
    {
        // Awake uses the same lock as Instance, so a component placed in the scene and one made by
        // the getter settle on a single kept copy.
        lock (_lock)
        {
            if (_instance == null)
            {
                _instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else if (_instance != this)
            {
                Destroy(gameObject);
            }
        }
    }

    void Update()
    {
        // The loop drains the queue until it is empty, so an action enqueued by another action
        // runs in the same frame. A throwing action is logged, and the rest still run.
        while (_actionQueue.TryDequeue(out var action))
        {
            try
            {
                action?.Invoke();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"Error executing action on main thread: {ex}");
            }
        }
    }

    public static void Enqueue(System.Action action)
    {
        if (action == null) return;

        // The field check comes first. Instance runs only when nothing is cached. It may create
        // the object, and it returns null while quitting, so the action is dropped.
        if (_instance == null && Instance == null)
        {
            Debug.LogError("MainThreadInvoker instance could not be created or found.");
            return;
        }

        _actionQueue.Enqueue(action);
    }

    void OnDestroy()
    {
        // Replacing the static queue drops actions still waiting when the kept instance is
        // destroyed; a second copy that destroyed itself leaves them to the kept one.
        if (_instance == this) _actionQueue = new ConcurrentQueue<System.Action>();
    }

    void OnApplicationQuit()
    {
        _applicationIsQuitting = true;
    }
}
