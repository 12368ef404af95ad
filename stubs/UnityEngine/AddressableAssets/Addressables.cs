// Stand-in for UnityEngine.AddressableAssets.Addressables (scene loading only, as the scripts use it):
// a key names a scene builder the host registered (Engine.RegisterScene); loading builds it through the
// engine's scene queue, activateOnLoad:false completes the handle with the scene built but asleep until
// SceneInstance.ActivateAsync. A key with no builder fails the handle with an InvalidKeyException.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public partial class InvalidKeyException : Exception
    {
        public object Key { get; }
        public InvalidKeyException(object key) : base($"Exception of type 'UnityEngine.AddressableAssets.InvalidKeyException' was thrown. No Location found for Key={key}") { Key = key; }
    }

    public static partial class Addressables
    {
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
            => LoadSceneAsync(key, new LoadSceneParameters(loadMode), activateOnLoad, priority);

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneParameters loadSceneParameters, bool activateOnLoad = true, int priority = 100)
            => LoadSceneAsync(key, loadSceneParameters, SceneReleaseMode.ReleaseSceneWhenSceneUnloaded, activateOnLoad, priority);

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneParameters loadSceneParameters, SceneReleaseMode releaseMode, bool activateOnLoad = true, int priority = 100)
        {
            // releaseMode is ignored here, whereas in Addressables OnlyReleaseSceneOnHandleRelease
            // keeps the load handle valid after the scene unloads.
            var state = new HandleState { debugName = $"Scene({key})" };
            var k = key?.ToString();
            if (!SceneRegistry.HasBuilder(k))
            {
                var e = new InvalidKeyException(key);
                Lifecycle.Context?.Post(_ =>
                {
                    Debug.LogError($"OperationException : {e.GetType().FullName} : {e.Message}");
                    state.Fail(e);
                }, null);
                return new AsyncOperationHandle<SceneInstance>(state);
            }
            var op = new SceneOp { key = k, mode = loadSceneParameters.loadSceneMode, operation = new AsyncOperation { allowSceneActivation = activateOnLoad, priority = priority } };
            op.onBuilt = d => { if (!activateOnLoad) state.Succeed(new SceneInstance(op, d, state)); else state.progress = 0.9f; };
            op.onActivated = d => state.Succeed(new SceneInstance(op, d, state));
            SceneOps.Enqueue(op);
            return new AsyncOperationHandle<SceneInstance>(state);
        }

        /// <summary>
        /// Every overload here ignores unloadOptions, so UnloadAllEmbeddedSceneObjects has no
        /// effect, unlike Addressables, which passes it on to the scene unload.
        /// </summary>
        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, UnloadSceneOptions unloadOptions = UnloadSceneOptions.None, bool autoReleaseHandle = true)
            => Unload(scene, scene.loadState, autoReleaseHandle);

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, bool autoReleaseHandle)
            => Unload(scene, scene.loadState, autoReleaseHandle);

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle handle, UnloadSceneOptions unloadOptions = UnloadSceneOptions.None, bool autoReleaseHandle = true)
        {
            var instance = handle.IsValid() && handle.state.result is SceneInstance si ? si : default;
            return Unload(instance, handle.state ?? instance.loadState, autoReleaseHandle);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, UnloadSceneOptions unloadOptions = UnloadSceneOptions.None, bool autoReleaseHandle = true)
            => UnloadSceneAsync((AsyncOperationHandle)handle, unloadOptions, autoReleaseHandle);

        private static AsyncOperationHandle<SceneInstance> Unload(SceneInstance scene, HandleState loadState, bool autoRelease)
        {
            var state = new HandleState { debugName = "UnloadScene" };
            if (scene.data == null || SceneRegistry.Get(scene.data.handle) == null)
            {
                var e = new Exception("Addressables.UnloadSceneAsync() - Cannot unload a scene that is not loaded or whose load handle is invalid.");
                Lifecycle.Context?.Post(_ => { Debug.LogError(e.Message); state.Fail(e); }, null);
                return new AsyncOperationHandle<SceneInstance>(state);
            }
            var op = new SceneOp { unload = scene.data, operation = new AsyncOperation() };
            op.operation.completed += _ =>
            {
                if (autoRelease && loadState != null) loadState.released = true;
                state.Succeed(scene);
            };
            SceneOps.Enqueue(op);
            return new AsyncOperationHandle<SceneInstance>(state);
        }

        /// <summary>
        /// A handle becomes invalid on its first release here, whereas Addressables counts
        /// references, so a handle whose count was raised stays valid until the count drops to
        /// zero.
        /// </summary>
        public static void Release(AsyncOperationHandle handle) { if (handle.state != null) handle.state.released = true; }
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { if (handle.state != null) handle.state.released = true; }
    }
}
