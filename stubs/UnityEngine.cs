// Stand-in for the Unity engine: a plain scene of named GameObjects and components, with the engine's
// calls that the plug-in and the stand-in game make (Awake on AddComponent, Start and Update each
// frame, coroutines, Destroy, FindObjectOfType, ScriptableObject, Mathf, audio). No renderer: what a
// player would see or hear is printed. EngineLoop.Step runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = string.Empty;
        internal bool destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed)
                return;
            // Destruction happens at once, with OnDestroy called inside the call; Unity defers
            // destroying the object until the end of the current frame.
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                GameObject.Scene.Remove(go);
                foreach (Component c in go.components)
                {
                    c.destroyed = true;
                    EngineLoop.Invoke(c, "OnDestroy");
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                EngineLoop.Invoke(component, "OnDestroy");
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.Scene.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components.Cast<Object>().Prepend(go))
                .OfType<T>()
                .ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Scene.Add(this);
        }

        /// <summary>
        /// Objects cannot be deactivated in this stub, so only a destroyed object is inactive,
        /// whereas Unity also checks the active flags of the object and its parents.
        /// </summary>
        public bool activeInHierarchy => !destroyed;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>As the engine does, Awake runs inside AddComponent.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            EngineLoop.Invoke(component, "Awake");
            if (component is MonoBehaviour behaviour)
                EngineLoop.NotStarted.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set
            {
                if (gameObject != null) gameObject.name = value;
                else base.name = value;
            }
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine at once up to its first yield, then one step a frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine, this);
            if (coroutine.Advance())
                EngineLoop.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator _routine;
        internal readonly MonoBehaviour Owner;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner)
        {
            _routine = routine;
            Owner = owner;
        }

        /// <summary>Returns false once the routine has ended.</summary>
        internal bool Advance()
        {
            if (_routine.Current is CustomYieldInstruction wait && wait.keepWaiting)
                return true;
            try
            {
                return _routine.MoveNext();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[Engine] Coroutine failed: " + ex);
                return false;
            }
        }
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly float _seconds;

        public WaitForSecondsRealtime(float time) => _seconds = time;

        public override bool keepWaiting => _clock.Elapsed.TotalSeconds < _seconds;
    }

    /// <summary>The engine's frame: Start for new behaviours, Update, then one coroutine step.</summary>
    public static class EngineLoop
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<MonoBehaviour> NotStarted = new List<MonoBehaviour>();

        public static void Step()
        {
            // A routine started during this frame takes its next step in the next frame.
            Coroutine[] running = Coroutines.ToArray();
            foreach (MonoBehaviour behaviour in NotStarted.ToArray())
            {
                if (!behaviour.isActiveAndEnabled)
                    continue;
                NotStarted.Remove(behaviour);
                Invoke(behaviour, "Start");
            }

            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour.isActiveAndEnabled)
                    Invoke(behaviour, "Update");
            }

            foreach (Coroutine coroutine in running)
            {
                if (!coroutine.Owner.isActiveAndEnabled || !coroutine.Advance())
                    Coroutines.Remove(coroutine);
            }
        }

        /// <summary>Unloads the scene: every object is destroyed and every coroutine stopped.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.Scene.ToArray())
                Object.Destroy(go);
            Coroutines.Clear();
            NotStarted.Clear();
        }

        internal static void Invoke(object target, string method)
        {
            for (Type type = target.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null)
                {
                    info.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    /// <summary>Where ES3 keeps files named without a folder.</summary>
    public static class Application
    {
        /// <summary>
        /// A fixed, settable folder, whereas Unity gives a read-only, platform-specific path.
        /// </summary>
        public static string persistentDataPath = ".";
    }

    public enum AudioDataLoadState
    {
        Unloaded,
        Loading,
        Loaded,
        Failed
    }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = lengthSamples / (float)frequency };
        }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }
    }

    /// <summary>Plays by printing the clip's name, which is what a player would hear.</summary>
    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public bool loop;
        public float spatialBlend;
        public float volume = 1f;
        public bool ignoreListenerPause;
        public int priority = 128;
        public bool bypassEffects;
        public bool bypassListenerEffects;
        public bool bypassReverbZones;

        public void PlayOneShot(AudioClip clip)
        {
            Console.WriteLine("[Sound] " + clip.name);
        }
    }

    public static class AudioListener
    {
        public static float volume = 1f;
    }
}
