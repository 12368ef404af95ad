/*
 * Finds or creates a single shared T: first the cached reference, then the first instance in the
 * scene, then a Resources prefab named exactly after T, which is instantiated and kept across
 * scene loads.
 */
using UnityEngine;

public abstract class LazySingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;
    public static T Instance
    {
        get
        {
            if (_instance) return _instance;

            _instance = FindFirstObjectByType<T>();
            if (_instance) return _instance;

            T prefab = Resources.Load<T>(typeof(T).Name);
            if (prefab)
            {
                _instance = Instantiate(prefab);
                DontDestroyOnLoad(_instance);
                return _instance;
            }

            Debug.LogError($"Singleton<{typeof(T).Name}>: Não encontrado em cena nem em Resources.");
            // Nothing is cached on failure, so the next access repeats the whole search.
            return null;
        }
    }
}
