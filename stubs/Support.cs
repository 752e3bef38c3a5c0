// Stand-in for the Unity engine's UnityEvent, ObjectPool, Scene and SceneManager: the members the
// scripts call, working as their names say. Not Unity: a plain replacement.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>Listeners added at run time are not serialized, so a clone starts with none.</summary>
    [Serializable]
    public class UnityEvent
    {
        /// <summary>
        /// Only listeners added from code exist here; Unity's events also call persistent listeners
        /// set up in the Inspector.
        /// </summary>
        [NonSerialized] private readonly List<Action> _listeners = new();
        public void AddListener(Action listener) => _listeners.Add(listener);
        public void RemoveListener(Action listener) => _listeners.Remove(listener);

        public void Invoke()
        {
            foreach (Action listener in _listeners.ToArray()) listener();
        }
    }

    [Serializable]
    public class UnityEvent<T>
    {
        [NonSerialized] private readonly List<Action<T>> _listeners = new();
        public void AddListener(Action<T> listener) => _listeners.Add(listener);
        public void RemoveListener(Action<T> listener) => _listeners.Remove(listener);

        public void Invoke(T argument)
        {
            foreach (Action<T> listener in _listeners.ToArray()) listener(argument);
        }
    }
}

namespace UnityEngine.Pool
{
    public class ObjectPool<T> : IDisposable where T : class
    {
        private readonly Stack<T> _inactive = new();
        private readonly Func<T> _create;
        private readonly Action<T> _onGet, _onRelease, _onDestroy;
        private readonly bool _collectionCheck;
        private readonly int _maxSize;

        /// <summary>
        /// Unlike Unity, which throws ArgumentException when maxSize is zero or less, this
        /// constructor accepts such a value. It also ignores defaultCapacity, which Unity uses only
        /// to presize its storage.
        /// </summary>
        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null,
            Action<T> actionOnDestroy = null, bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            _create = createFunc;
            _onGet = actionOnGet;
            _onRelease = actionOnRelease;
            _onDestroy = actionOnDestroy;
            _collectionCheck = collectionCheck;
            _maxSize = maxSize;
        }

        public T Get()
        {
            T item;
            if (_inactive.Count > 0) item = _inactive.Pop();
            else item = _create();
            _onGet?.Invoke(item);
            return item;
        }

        public void Release(T item)
        {
            if (_collectionCheck && _inactive.Contains(item))
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            _onRelease?.Invoke(item);
            if (_inactive.Count < _maxSize) _inactive.Push(item);
            else _onDestroy?.Invoke(item);
        }

        public void Dispose()
        {
            while (_inactive.Count > 0) _onDestroy?.Invoke(_inactive.Pop());
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; }
        public Scene(int handle) => this.handle = handle;
    }

    public static class SceneManager
    {
        /// <summary>Each play session loads one scene with a new handle.</summary>
        internal static Scene ActiveScene { get; set; } = new(1);

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.scene = scene;
    }
}
