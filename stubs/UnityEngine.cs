// Stand-in for the Unity engine, which can't be had here: only the members that the plug-in and
// the example use. The renderer is a text window on the console; JSON is handed on to
// Newtonsoft.Json.
using Newtonsoft.Json;
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class Transform
    {
        public Vector3 position { get; set; }
    }

    public class Component
    {
        public Transform transform { get; } = new Transform();
    }

    public class MonoBehaviour : Component
    {
    }

    public static class Time
    {
        static readonly DateTime processStart = Process.GetCurrentProcess().StartTime;

        /// <summary>
        /// Real seconds since the process started.
        /// </summary>
        public static float realtimeSinceStartup
        {
            get { return (float)(DateTime.Now - processStart).TotalSeconds; }
        }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint)
        {
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None);
        }

        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }

    public enum KeyCode
    {
        None,
        F8,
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

    public enum EventType
    {
        MouseUp,
        KeyDown,
        Repaint,
        Used,
    }

    public class Event
    {
        /// <summary>
        /// The event being handled; the host sets it before each OnGUI call.
        /// </summary>
        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        // Nothing to drag without a screen.
        public static void DragWindow()
        {
        }
    }

    public class GUILayoutOption
    {
        public float width;
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            Console.WriteLine("=== " + text + " ===");
            func(id);
            return screenRect;
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption { width = width };
        }

        public static void Label(string text)
        {
            Console.WriteLine(text);
        }

        /// <summary>
        /// True when the current event is a click.
        /// </summary>
        public static bool Button(string text)
        {
            Console.WriteLine("[ " + text + " ]");
            return Event.current != null && Event.current.type == EventType.MouseUp;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
    }

    public enum LoadSceneMode
    {
        Single,
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName)
        {
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}
