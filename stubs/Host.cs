// Host side of the Unity stand-in, used by the example and the tests only (the game's scripts
// never call it): reset to an empty scene, build prefab assets, step frames, press keys, click on
// the screen, turn the mouse wheel, read the recorded screen, draw gizmos, set the data folder and
// the screen size.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace UnityStandIn
{
    public static class Host
    {
        public const float FrameTime = 1f / 60f;

        /// <summary>An empty scene at time 0, Random seeded, no network, no input, nothing recorded.</summary>
        public static void Reset(int seed = 1)
        {
            Engine.Clear();
            UnityEngine.Random.InitState(seed);
            NetworkManager.Singleton = null;
            Input.Pressed.Clear();
            GUI.Screen.Clear();
            GUI.PendingClick = null;
            GUI.PendingScroll = null;
            AudioSource.OneShots.Clear();
            Gizmos.Drawn.Clear();
        }

        /// <summary>Builds a prefab: objects made inside are assets, outside the scene, and get no messages.</summary>
        public static T Asset<T>(Func<T> build)
        {
            Engine.BuildingAssets = true;
            try { return build(); }
            finally { Engine.BuildingAssets = false; }
        }

        public static void Step(float dt = FrameTime) => Engine.Frame(dt);

        public static void Run(float seconds, float dt = FrameTime)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Engine.Frame(dt);
        }

        /// <summary>The key is down during the next frame.</summary>
        public static void Press(KeyCode key) => Input.Pressed.Add(key);

        /// <summary>Clicks at a screen point in the next frame's OnGUI pass, and runs that frame.</summary>
        public static void Click(Vector2 screenPoint)
        {
            GUI.PendingClick = screenPoint;
            Step();
        }

        /// <summary>Turns the mouse wheel at a screen point in the next frame's OnGUI pass (positive scrolls down), and runs that frame.</summary>
        public static void Scroll(Vector2 screenPoint, float pixels)
        {
            GUI.PendingScroll = (screenPoint, pixels);
            Step();
        }

        /// <summary>Clicks the centre of the button or toggle with this text (or starting with it) on the last screen.</summary>
        public static void Click(string text)
        {
            GuiItem item = Find(text, "Button", "Toggle") ?? throw new InvalidOperationException($"No button '{text}' on screen:\n" + string.Join("\n", Screen));
            Click(item.rect.center);
        }

        /// <summary>The first control of those kinds whose text is, or else starts with, the given text.</summary>
        public static GuiItem? Find(string text, params string[] kinds)
        {
            IEnumerable<GuiItem> items = Screen.Where(i => kinds.Length == 0 || kinds.Contains(i.kind));
            GuiItem found = items.FirstOrDefault(i => i.text == text);
            if (found.kind == null) found = items.FirstOrDefault(i => i.text != null && i.text.StartsWith(text));
            return found.kind == null ? (GuiItem?)null : found;
        }

        /// <summary>The last frame's OnGUI pass.</summary>
        public static IReadOnlyList<GuiItem> Screen => GUI.Screen;
        public static string ScreenText => string.Join("\n", GUI.Screen.Where(i => !string.IsNullOrEmpty(i.text)).Select(i => i.text));

        public static void SetScreenSize(int width, int height)
        {
            UnityEngine.Screen.width = width;
            UnityEngine.Screen.height = height;
        }

        public static string DataPath
        {
            get => Application.persistentDataPath;
            set => Application.persistentDataPath = value;
        }

        /// <summary>Calls OnDrawGizmos on the live behaviours and returns what they drew.</summary>
        public static List<(string kind, Vector3 center, Vector3 size, Color color)> DrawGizmos()
        {
            Gizmos.Drawn.Clear();
            foreach (MonoBehaviour mb in Engine.Live.OfType<MonoBehaviour>().ToArray())
            {
                Gizmos.matrix = Matrix4x4.identity;
                Engine.Send(mb, "OnDrawGizmos");
            }
            return Gizmos.Drawn.ToList();
        }

        public static IReadOnlyList<string> Logs => Engine.Logs;
        public static IReadOnlyList<Exception> Exceptions => Engine.Exceptions;
        public static IReadOnlyList<(AudioSource source, AudioClip clip, float volume)> OneShots => AudioSource.OneShots;

        /// <summary>A silent clip of the given length.</summary>
        public static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 1000), 1, 1000, false);
    }
}
