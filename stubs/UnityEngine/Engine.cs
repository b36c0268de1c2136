// Plain stand-in for the Unity engine (assembly UnityEngine.CoreModule): the engine's static
// services and value types. The host program (example/) advances frames and presses keys.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }
    public struct Vector3 { public float x, y, z; public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; } }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
    public static class Mathf
    {
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int RoundToInt(float value) { return (int)Math.Round(value); }
    }
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static double realtimeSinceStartupAsDouble { get { return clock.Elapsed.TotalSeconds; } }
        /// <summary>Advanced by the host program once a frame.</summary>
        public static int frameCount { get; set; }
        public static float timeScale { get; set; } = 1f;
    }
    public static class Input
    {
        /// <summary>Keys pressed down in the current frame; the host program fills and clears it.</summary>
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
    }
    public static class RectTransformUtility
    {
        /// <summary>The stand-in's cameras map world units to screen pixels one to one.</summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 point) { return new Vector2(point.x, point.y); }
    }
    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
    }
    public sealed class GUISkin { public GUIStyle box { get; } = new GUIStyle(); }
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>The stand-in's screen: the text of each box drawn since the host program last cleared it.</summary>
        public static readonly List<string> drawn = new List<string>();
        public static void Box(Rect position, string text, GUIStyle style) { drawn.Add(text); }
    }
}
namespace UnityEngine.SceneManagement
{
    public struct Scene { public int handle { get; internal set; } }
    /// <summary>The stand-in holds one scene, loaded at start.</summary>
    public static class SceneManager { public static Scene GetActiveScene() { return new Scene { handle = 1 }; } }
}
