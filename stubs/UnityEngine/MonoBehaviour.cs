// Stand-in for the Unity engine: components, coroutines and the frame loop that Unity runs, for a host to drive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float until;

        public WaitForSeconds(float seconds)
        {
            until = Time.realtimeSinceStartup + seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator routine;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        internal bool IsWaitOver()
        {
            switch (routine.Current)
            {
                case WWW www: return www.isDone;
                case Coroutine other: return other.done;
                case WaitForSeconds wait: return Time.realtimeSinceStartup >= wait.until;
                default: return true;
            }
        }

        internal void Step()
        {
            try
            {
                done = !routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                done = true;
            }
        }
    }

    public class MonoBehaviour : Object
    {
        /// <summary>
        /// Runs the routine up to its first yield at once; the frame loop resumes it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            Engine.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            Engine.Components.Add(component);
            Engine.Send(component, "Awake");
            return component;
        }
    }

    /// <summary>
    /// The frame loop: the host calls Frame() where Unity would run a frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Components = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>
        /// Whether Application.Quit() was called, which ends the frame loop.
        /// </summary>
        public static bool HasQuit { get; internal set; }

        /// <summary>
        /// Holds the key down for the next frame.
        /// </summary>
        public static void Press(KeyCode key)
        {
            Input.down = key;
        }

        /// <summary>
        /// Runs one frame: each component's Update, then each coroutine whose wait is over.
        /// </summary>
        /// <returns><c>false</c> once the application has quit.</returns>
        public static bool Frame()
        {
            if (HasQuit)
            {
                return false;
            }
            Coroutine[] coroutines = Coroutines.ToArray();
            foreach (MonoBehaviour component in Components.ToArray())
            {
                Send(component, "Update");
            }
            Input.down = null;
            foreach (Coroutine coroutine in coroutines)
            {
                if (!coroutine.done && coroutine.IsWaitOver())
                {
                    coroutine.Step();
                }
            }
            Coroutines.RemoveAll(coroutine => coroutine.done);
            Thread.Sleep(10);
            return !HasQuit;
        }

        /// <summary>
        /// Drops every component and coroutine, so that the same process can start anew.
        /// </summary>
        public static void Reset()
        {
            Components.Clear();
            Coroutines.Clear();
            Input.down = null;
            HasQuit = false;
        }

        internal static void Send(MonoBehaviour component, string message)
        {
            MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }
}
