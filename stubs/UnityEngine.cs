// Stand-in for the Unity engine: not the engine, only the members that src/ and the example host
// call, doing just enough for the plugin to run outside the game.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Component
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject
    {
        public string name;
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        // Like the engine, runs the new component's Awake before handing it back.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            _components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in _components)
                if (c is T found) return found;
            return null;
        }

        // The host drives the engine's messages (Update each frame, OnDestroy at exit) through this.
        public void SendMessage(string methodName)
        {
            foreach (Component c in _components.ToArray())
                Call(c, methodName);
        }

        private static void Call(Component component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(component, null);
        }
    }

    public static class Time
    {
        private static readonly DateTime Started = Process.GetCurrentProcess().StartTime.ToUniversalTime();

        // Real seconds since the process started.
        public static float unscaledTime => (float)(DateTime.UtcNow - Started).TotalSeconds;
    }

    public static class Mathf
    {
        // Equal within a millionth of the larger magnitude, so float rounding is not a difference.
        public static bool Approximately(float a, float b)
        {
            return Math.Abs(a - b) <= Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-38f);
        }

        public static int Max(int a, int b) => Math.Max(a, b);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}
