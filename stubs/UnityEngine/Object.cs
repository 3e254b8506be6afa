// Stands in for the Unity engine: Object, GameObject, MonoBehaviour and Coroutine, with only the members the SDK calls.
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>The stand-in has no scenes to load, so every object already lives until the host ends.</summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>Creates the component, even through a private constructor, and sends it Awake as the engine does.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            T component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            component.gameObject = this;
            component.name = name;
            Host.Behaviours.Add(component);
            Host.SendMessage(component, "Awake");
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }

        /// <summary>Runs the routine up to its first yield at once, then a step a frame in Host.Frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            Host.Start(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        private readonly System.Collections.Generic.Stack<IEnumerator> stack = new System.Collections.Generic.Stack<IEnumerator>();

        internal Coroutine(IEnumerator routine)
        {
            stack.Push(routine);
        }

        internal bool Done { get; private set; }

        /// <summary>
        /// Runs until the routine waits: null or any other object waits a frame, a nested IEnumerator
        /// (a CustomYieldInstruction too) or a Coroutine is waited for. An exception is logged and ends
        /// only this coroutine.
        /// </summary>
        internal void Step()
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    stack.Clear();
                    break;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                    stack.Push(nested);
                else if (current is Coroutine other)
                    stack.Push(WaitFor(other));
                else
                    return;
            }
            Done = true;
        }

        private static IEnumerator WaitFor(Coroutine other)
        {
            while (!other.Done)
                yield return null;
        }
    }

    /// <summary>The host's part: what the engine does for a game. The example and the tests call it.</summary>
    public static class Host
    {
        internal static readonly System.Collections.Generic.List<MonoBehaviour> Behaviours = new System.Collections.Generic.List<MonoBehaviour>();
        private static readonly System.Collections.Generic.List<Coroutine> running = new System.Collections.Generic.List<Coroutine>();
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private static double lastFrame;

        /// <summary>One frame: sets Time.deltaTime (capped at a third of a second, as the engine does; the stand-in has no time scale, so unscaledDeltaTime is the same) and steps every started coroutine once.</summary>
        public static void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            Time.deltaTime = Time.unscaledDeltaTime = (float)Math.Min(now - lastFrame, 1.0 / 3);
            lastFrame = now;
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (!coroutine.Done)
                    coroutine.Step();
            }
            running.RemoveAll(c => c.Done);
        }

        /// <summary>Runs frames about 100 a second until the condition holds or the time is up; tells which.</summary>
        public static bool RunUntil(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                System.Threading.Thread.Sleep(10);
                Frame();
            }
            return true;
        }

        /// <summary>Runs frames for the given time.</summary>
        public static void RunFor(double seconds)
        {
            RunUntil(() => false, seconds);
        }

        internal static void Start(Coroutine coroutine)
        {
            running.Add(coroutine);
            coroutine.Step();
        }

        internal static void SendMessage(MonoBehaviour behaviour, string method)
        {
            for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null)
                {
                    info.Invoke(behaviour, null);
                    return;
                }
            }
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return !predicate(); }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }
}
