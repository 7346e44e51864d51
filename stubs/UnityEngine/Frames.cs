// Stand-in for Unity's player loop, Time and Input: not Unity's code. The host steps frames: each frame runs
// Start on new scripts, then Update on every live script, then the destruction that Destroy asked for.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public static class Time
    {
        private static double now;

        public static float time { get { return (float)now; } }
        public static float unscaledTime { get { return (float)now; } }
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            now += seconds;
            frameCount++;
        }
    }

    public enum KeyCode
    {
        R = 114
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return Down.Contains(key);
        }

        /// <summary>The host's key press: the key reads as pressed until the end of the next frame.</summary>
        public static void PressForOneFrame(KeyCode key)
        {
            Down.Add(key);
        }

        internal static void EndFrame()
        {
            Down.Clear();
        }
    }

    /// <summary>The host's side of the player loop.</summary>
    public static class Frames
    {
        public const float DeltaTime = 0.02f;

        public static void Run(float seconds)
        {
            for (int frame = Mathf.CeilToInt(seconds / DeltaTime); frame > 0; frame--) { Step(); }
        }

        public static void Step()
        {
            Time.Advance(DeltaTime);
            List<MonoBehaviour> running = new List<MonoBehaviour>();
            foreach (GameObject gameObject in GameObject.Live.ToArray())
            {
                if (!gameObject.activeInHierarchy) { continue; }
                foreach (Component component in gameObject.components)
                {
                    if (component is MonoBehaviour behaviour && behaviour.awoken && behaviour.enabled) { running.Add(behaviour); }
                }
            }
            foreach (MonoBehaviour behaviour in running)
            {
                if (behaviour && !behaviour.started) { behaviour.started = true; behaviour.Call("Start"); }
            }
            foreach (MonoBehaviour behaviour in running)
            {
                if (behaviour && behaviour.enabled) { behaviour.Call("Update"); }
            }
            Object.DestroyPending();
            Input.EndFrame();
        }
    }
}
