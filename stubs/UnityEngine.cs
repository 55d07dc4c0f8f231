// Stand-in for the Unity engine (UnityEngine.*), the host this code runs in: only the members that this project calls.
// It is a player (not the editor) that is playing; it is headless when the command line holds -nographics.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Application
    {
        public static bool isEditor => false;

        public static bool isPlaying => true;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Environment.GetCommandLineArgs().Contains("-nographics", StringComparer.OrdinalIgnoreCase)
                ? Rendering.GraphicsDeviceType.Null
                : Rendering.GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null,
        Vulkan
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        public string path { get; }

        internal Scene(string path)
        {
            this.path = path;
        }

        public bool IsValid() => path != null;
    }

    public static class SceneManager
    {
        private static readonly List<Scene> Loaded = new List<Scene>();

        public static int sceneCount => Loaded.Count;

        public static Scene GetSceneAt(int index) => Loaded[index];

        // Loads a map in the single mode: it replaces the maps loaded before.
        public static void LoadScene(string path)
        {
            Loaded.Clear();
            Loaded.Add(new Scene(path));
        }
    }
}
