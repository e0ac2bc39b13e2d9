// Stand-in for the part of Unity's UnityEngine that the plug-in and the example call. Unity cannot
// be had here; this does the plain work of those calls and nothing more.
using System;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }
    }

    public class MonoBehaviour
    {
    }

    public class GameObject
    {
        public GameObject(string name)
        {
        }

        public T AddComponent<T>() where T : MonoBehaviour
        {
            // Unity creates the component and calls its Awake, public or not, before returning.
            T component = (T)Activator.CreateInstance(typeof(T), true);
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null) awake.Invoke(component, null);
            return component;
        }
    }
}
