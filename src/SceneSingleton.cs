/*
 * Caches the first object of type T found in the scene; when the cache is empty it searches the
 * scene again, and it never creates an instance.
 */
using UnityEngine;

public class SceneSingleton<T> where T : MonoBehaviour
{
    private static T _instance;
    public static T Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = Object.FindFirstObjectByType<T>();
                return _instance;
            }
            return _instance;
        }
    }
}
