// Stand-in for what the Unity player does around the scripts: the play session, the frame loop
// (Start, FixedUpdate, Update, Invoke, coroutines, LateUpdate, OnGUI, end-of-frame Destroy),
// messages sent by reflection, Instantiate's cloning and the scene load's serialized-field
// setter. Also Time and Debug. Not Unity: a plain replacement, stepped by the host or a test.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<MonoBehaviour> Behaviours = new();
        internal static readonly List<Coroutine> Coroutines = new();
        internal static readonly List<(MonoBehaviour owner, string method, float time)> Invokes = new();
        internal static readonly List<Action> NextFrame = new();
        internal static readonly List<Func<float, bool>> Ticks = new();
        private static readonly List<Object> DestroyQueue = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static float _fixedTime;

        /// <summary>Every log line of the session: Debug output and each sound played.</summary>
        public static readonly List<string> LogLines = new();
        /// <summary>Where log lines go as they come; the host prints them.</summary>
        public static Action<string> Output;

        public static IReadOnlyList<GameObject> AllObjects => Objects;
        /// <summary>The keyboard keys the host holds down, by their names ("w").</summary>
        public static readonly HashSet<string> HeldKeys = new();

        /// <summary>
        /// Starts play as entering play mode does: the old world is destroyed, time restarts,
        /// the game's static fields return to their defaults (a domain reload) and the
        /// [RuntimeInitializeOnLoadMethod] methods run.
        /// </summary>
        public static void StartPlaySession(int seed = 0)
        {
            foreach (GameObject go in Objects.ToList())
                if (go.transform.parent == null) DestroyQueue.Add(go);
            ProcessDestroyQueue();
            Objects.Clear(); Behaviours.Clear(); Coroutines.Clear(); Invokes.Clear(); NextFrame.Clear(); Ticks.Clear();
            LogLines.Clear();
            Time.Reset();
            _fixedTime = 0f;
            // Each session seeds Random with the given seed, 0 by default, so runs repeat exactly;
            // Unity gives Random a different seed on each launch.
            Random.InitState(seed);
            SceneManager.ActiveScene = new Scene(SceneManager.ActiveScene.handle + 1);
            HeldKeys.Clear();
            GUI.Click(null);
            Assembly game = Assembly.Load("Assembly-CSharp");
            foreach (Type type in game.GetTypes().Where(t => !t.IsGenericTypeDefinition))
            {
                // Static fields are reset to zero or null rather than to their initializers'
                // values, and readonly statics keep what they hold. A real domain reload runs the
                // static initializers again, so a field declared = 5 reads 5 there but 0 here.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly && !field.IsLiteral) field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) method.Invoke(null, null);
            }
        }

        /// <summary>Runs the given game time in frames of 1/60 s.</summary>
        public static void Run(float seconds)
        {
            for (int frames = Mathf.CeilToInt(seconds * 60f - 0.001f); frames > 0; frames--) Frame();
        }

        public static void Frame(float deltaTime = 1f / 60f)
        {
            // Each frame is a fixed 1/60 s of game time unless the caller passes another length,
            // whereas Unity's deltaTime comes from measured frame time.
            Time.Advance(deltaTime);
            foreach (Action action in TakeAll(NextFrame)) action();
            // Start runs before a script's first update, also for scripts made by another Start.
            for (List<MonoBehaviour> pending; (pending = Behaviours.Where(b => !b.started && b.awakeState == 2 && b.isActiveAndEnabled).ToList()).Count > 0;)
                foreach (MonoBehaviour behaviour in pending)
                    if (!behaviour.started && behaviour.isActiveAndEnabled)
                    {
                        behaviour.started = true;
                        Send(behaviour, "Start");
                    }
            while (_fixedTime + Time.fixedDeltaTime <= Time.time + 0.00001f)
            {
                _fixedTime += Time.fixedDeltaTime;
                SendAll("FixedUpdate");
            }
            SendAll("Update");
            foreach (var invoke in Invokes.Where(i => i.time <= Time.time).ToList())
            {
                Invokes.Remove(invoke);
                if (invoke.owner) Send(invoke.owner, invoke.method);
            }
            foreach (Coroutine coroutine in Coroutines.ToList())
                if (Coroutines.Contains(coroutine)) Step(coroutine);
            foreach (Func<float, bool> tick in Ticks.ToList())
                if (!tick(Time.deltaTime)) Ticks.Remove(tick);
            SendAll("LateUpdate");
            GUI.BeginFrame();
            SendAll("OnGUI");
            GUI.EndFrame();
            ProcessDestroyQueue();
        }

        /// <summary>Sets a field as a scene or asset load does, private serialized ones too.</summary>
        public static void SetSerialized(object target, string fieldName, object value)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(fieldName, Members | BindingFlags.DeclaredOnly);
                if (field == null) continue;
                field.SetValue(target, value);
                return;
            }
            // A field name found nowhere up the type chain throws here, whereas Unity's scene load
            // passes over serialized data that has no matching field.
            throw new MissingFieldException(target.GetType().Name, fieldName);
        }

        internal static void Log(string line)
        {
            LogLines.Add(line);
            Output?.Invoke(line);
        }

        private static List<T> TakeAll<T>(List<T> list)
        {
            var taken = list.ToList();
            list.Clear();
            return taken;
        }

        private static void SendAll(string message)
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToList())
                if (behaviour.started && behaviour.isActiveAndEnabled) Send(behaviour, message);
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, Members | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                // As in the engine, a script's exception is logged and the frame goes on.
                Log("Exception: " + exception.InnerException);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        // Every yielded value waits for the next frame; the scripts yield only null.
        private static void Step(Coroutine coroutine)
        {
            if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy || !coroutine.routine.MoveNext())
                Coroutines.Remove(coroutine);
        }

        /// <summary>Sends Awake, OnEnable and OnDisable as the object's active state now asks.</summary>
        internal static void Refresh(GameObject go)
        {
            if (go.destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (Behaviour behaviour in go.components.OfType<Behaviour>().ToList())
            {
                if (behaviour.destroyed) continue;
                if (active && behaviour.awakeState == 0)
                {
                    behaviour.awakeState = 1;
                    if (behaviour is MonoBehaviour awake) Send(awake, "Awake");
                    behaviour.awakeState = 2;
                }
                bool enabled = behaviour.enabled && go.activeInHierarchy && behaviour.awakeState == 2;
                if (enabled == behaviour.notifiedEnabled) continue;
                behaviour.notifiedEnabled = enabled;
                if (behaviour is MonoBehaviour script)
                {
                    Send(script, enabled ? "OnEnable" : "OnDisable");
                    if (!go.activeInHierarchy) Coroutines.RemoveAll(c => c.owner == script);
                }
            }
            foreach (Transform child in go.transform.children.ToList()) Refresh(child.gameObject);
        }

        internal static void QueueDestroy(Object value) => DestroyQueue.Add(value);

        private static void ProcessDestroyQueue()
        {
            while (DestroyQueue.Count > 0)
                foreach (Object value in TakeAll(DestroyQueue))
                {
                    if (value.destroyed) continue;
                    if (value is GameObject go)
                    {
                        go.transform.SetParent(null, false);
                        DestroyTree(go);
                    }
                    else if (value is Component component)
                    {
                        DestroyComponent(component);
                        component.gameObject.components.Remove(component);
                    }
                    else value.destroyed = true;
                }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform.children.ToList()) DestroyTree(child.gameObject);
            foreach (Component component in go.components.ToList()) DestroyComponent(component);
            go.destroyed = true;
            Objects.Remove(go);
        }

        private static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour script)
            {
                if (script.notifiedEnabled) Send(script, "OnDisable");
                if (script.awakeState == 2) Send(script, "OnDestroy");
                Behaviours.Remove(script);
                Coroutines.RemoveAll(c => c.owner == script);
            }
            component.destroyed = true;
        }

        internal static T Clone<T>(T original) where T : Object
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject root = CloneObjects(source, null, map);
            root.name = source.name + "(Clone)";
            root.transform.localPosition = source.transform.position;
            foreach (var pair in map.ToList())
                if (pair.Key is Component component && component is not Transform) CopyFields(component, pair.Value, map);
            Engine.Refresh(root);
            return (T)map[original];
        }

        private static GameObject CloneObjects(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var transform = (Transform)Activator.CreateInstance(source.transform.GetType(), true);
            CopyFields(source.transform, transform, map);
            var go = new GameObject(source.name, transform) { layer = source.layer };
            go.SetActiveQuietly(source.activeSelf);
            map[source] = go;
            map[source.transform] = transform;
            if (parent != null) transform.SetParent(parent, false);
            foreach (Component component in source.components)
                if (component is not Transform) map[component] = go.Attach(component.GetType());
            foreach (Transform child in source.transform.children) CloneObjects(child.gameObject, transform, map);
            return go;
        }

        // Copies what the engine serializes: public and [SerializeField] fields of scripts, the
        // state of built-in components, with references inside the copied tree remapped.
        private static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Object) && type != typeof(Component)
                 && type != typeof(Behaviour) && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
            {
                bool builtIn = type.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo field in type.GetFields(Members | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute)) || !(builtIn || field.IsPublic || field.IsDefined(typeof(SerializeField))))
                        continue;
                    if (TryCopy(field.GetValue(source), map, out object value)) field.SetValue(target, value);
                }
            }
        }

        private static bool TryCopy(object value, Dictionary<object, object> map, out object copy)
        {
            copy = value;
            if (value == null || value is string) return true;
            if (value is Object asset)
            {
                if (map.TryGetValue(asset, out object mapped)) copy = mapped;
                return true;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return true;
            if (value is Array array)
            {
                Array items = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    if (TryCopy(array.GetValue(i), map, out object item)) items.SetValue(item, i);
                copy = items;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object element in (IList)value)
                    if (TryCopy(element, map, out object item)) list.Add(item);
                copy = list;
                return true;
            }
            if (!type.IsDefined(typeof(SerializableAttribute))) return type.IsValueType;
            if (!type.IsValueType && map.TryGetValue(value, out copy)) return true;
            copy = type.IsValueType ? value : Activator.CreateInstance(type, true);
            if (!type.IsValueType) map[value] = copy;
            CopyFields(value, copy, map);
            return true;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Reset()
        {
            time = deltaTime = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
        }

        internal static void Advance(float frameLength)
        {
            frameCount++;
            deltaTime = frameLength * timeScale;
            time += deltaTime;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Log(message?.ToString());
        /// <summary>
        /// The context object is ignored here, while Unity uses it to link the console entry to
        /// that object.
        /// </summary>
        public static void LogWarning(object message, Object context = null) => Engine.Log("Warning: " + message);
        public static void LogError(object message, Object context = null) => Engine.Log("Error: " + message);
    }
}
