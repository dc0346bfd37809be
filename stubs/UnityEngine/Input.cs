// Stand-in for the Unity engine's keyboard input, written for this project: the host presses a key for one frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_queued = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKey(KeyCode key) => s_down.Contains(key);
        public static bool anyKeyDown => s_down.Count > 0;

        /// The host presses a key: it reads as down during the next frame only.
        public static void Press(KeyCode key) => s_queued.Add(key);

        internal static void BeginFrame()
        {
            s_down.Clear();
            s_down.UnionWith(s_queued);
            s_queued.Clear();
        }

        internal static void EndFrame() => s_down.Clear();
    }
}
