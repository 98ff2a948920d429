// Stand-in for the UnityEngine members the plug-in calls. Nothing is rendered, opened or copied:
// drawing, URLs and the clipboard are kept so the host can read them, and the host sets the
// screen, display and input state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Application
    {
        public static bool isMobilePlatform = false;
        public static int targetFrameRate = -1;
        /// <summary>
        /// The last URL asked to open; no browser is started.
        /// </summary>
        public static string openedURL;

        public static void OpenURL(string url) { openedURL = url; }
    }

    public class Display
    {
        public static Display main = new Display();
        public int systemWidth = 1920;
        public int systemHeight = 1080;
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public static class Screen
    {
        public static Resolution currentResolution = new Resolution { width = 1920, height = 1080 };
        public static int width = 800;
        public static int height = 600;
        public static bool fullScreen = false;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public enum KeyCode { A, D, J, K, L, S, W, Escape, UpArrow, DownArrow, LeftArrow, RightArrow }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>
    /// The host holds keys in held, presses them this frame in pressed, and sets the wheel.
    /// </summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        public static Vector2 mouseScrollDelta;

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }
    }

    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 1,
        DontUnloadUnusedAsset = 2
    }

    public class Object
    {
        public HideFlags hideFlags;

        public static void DontDestroyOnLoad(Object target) { }
    }

    public class Texture2D : Object
    {
        public readonly int width;
        public readonly int height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public enum ScaleMode { StretchToFill }

    public static class GUI
    {
        /// <summary>
        /// Every texture drawn, in screen pixels, in order.
        /// </summary>
        public static readonly List<(Rect rect, Texture2D texture)> drawn = new List<(Rect rect, Texture2D texture)>();

        public static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode, bool alphaBlend)
        {
            drawn.Add((position, image));
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer;
    }

    public static class Time
    {
        public static float timeScale = 1f;
    }
}
