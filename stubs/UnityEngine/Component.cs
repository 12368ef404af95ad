// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: the component side of a GameObject,
// the enabled flag, coroutines and Invoke/InvokeRepeating. The messages (Awake, OnEnable, Start, Update ...)
// are called by the engine loop (Lifecycle.cs) on the most-derived declaration, found by reflection.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject _gameObject;
        // lifecycle state, driven by Lifecycle
        internal bool _awoken, _enableCalled, _started, _destroyPending;

        internal void Attach(GameObject go) => _gameObject = go;
        internal virtual bool IsEnabledSelf => true;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => _gameObject.GetComponentsInChildren(results);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        internal override bool IsEnabledSelf => _enabled;
        internal void SetEnabledSilently(bool value) => _enabled = value;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject != null) Lifecycle.Reconcile(this);
            }
        }
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy && _enableCalled;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();
        internal readonly List<InvokeEntry> _invokes = new List<InvokeEntry>();

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!IsAlive(this) || _gameObject == null || !_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine, null);
            _coroutines.Add(co);
            co.Step();
            return co;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var result = Messages.CallByName(this, methodName, value, out bool found);
            if (!found) { Debug.LogError($"Coroutine '{methodName}' couldn't be started!"); return null; }
            if (result is not IEnumerator e) return null;
            var co = StartCoroutine(e);
            if (co != null) co.methodName = methodName;
            return co;
        }
        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            _coroutines.Remove(routine);
        }
        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null) return;
            foreach (var co in _coroutines.ToArray())
                if (ReferenceEquals(co.root, routine)) StopCoroutine(co);
        }
        public void StopCoroutine(string methodName)
        {
            foreach (var co in _coroutines.ToArray())
                if (co.methodName == methodName) StopCoroutine(co);
        }
        public void StopAllCoroutines()
        {
            foreach (var co in _coroutines.ToArray()) co.Stop();
            _coroutines.Clear();
        }

        // ---- Invoke ----
        internal sealed class InvokeEntry { public string method; public float due; public float rate; }

        public void Invoke(string methodName, float time)
            => _invokes.Add(new InvokeEntry { method = methodName, due = Time.time + Math.Max(0f, time), rate = -1f });
        /// <summary>
        /// Any repeatRate is stored as given in this stub; Unity's InvokeRepeating throws a
        /// UnityException when repeatRate is at most 0.00001 and not zero.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate)
            => _invokes.Add(new InvokeEntry { method = methodName, due = Time.time + Math.Max(0f, time), rate = repeatRate });
        public void CancelInvoke() => _invokes.Clear();
        public void CancelInvoke(string methodName) => _invokes.RemoveAll(e => e.method == methodName);
    }
}
