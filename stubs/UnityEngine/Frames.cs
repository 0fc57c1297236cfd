// Stands in for Unity's clock, keyboard and player loop: the host runs frames of a given length,
// and each frame moves the clock and calls Update on every live behaviour in an active hierarchy.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
    }

    public class Input
    {
        private static readonly HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_pressed.Contains(key);

        /// <summary>The host presses these keys together for the next frame.</summary>
        public static void Press(params KeyCode[] keys) => s_pressed.UnionWith(keys);

        internal static void Release() => s_pressed.Clear();
    }

    /// <summary>The engine's frame loop, run by the host.</summary>
    public static class FrameLoop
    {
        public static void Run(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartupAsDouble += dt;
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_components.ToArray())
                    if (!c.m_destroyed && c.m_awoken) c.Send("Update");
            }
            Input.Release();
        }
    }
}
