// Stand-in for the Unity engine: the player's settings, which the host sets, and the small static services that scripts call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        LinuxPlayer,
        Android,
        IPhonePlayer,
        OSXEditor,
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork,
    }

    public enum KeyCode
    {
        Escape,
    }

    public static class Application
    {
        /// <summary>
        /// Unity has these read-only and fills them itself; here the host sets them, and they stay
        /// null until then.
        /// </summary>
        public static string dataPath { get; set; }
        public static string persistentDataPath { get; set; }
        public static string temporaryCachePath { get; set; }
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>
        /// Calls each component's OnApplicationQuit and ends the frame loop.
        /// </summary>
        public static void Quit()
        {
            foreach (MonoBehaviour component in Engine.Components.ToArray())
            {
                Engine.Send(component, "OnApplicationQuit");
            }
            Engine.HasQuit = true;
        }
    }

    /// <summary>
    /// Kept in a file in persistentDataPath, so that the next launch sees it.
    /// </summary>
    public static class PlayerPrefs
    {
        private static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); }
        }

        public static string GetString(string key, string defaultValue = "")
        {
            string value;
            return Load().TryGetValue(key, out value) ? value : defaultValue;
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            int value;
            return int.TryParse(GetString(key, null), out value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Dictionary<string, string> prefs = Load();
            prefs[key] = value;
            Directory.CreateDirectory(Application.persistentDataPath);
            // Every set rewrites the whole file as key=value lines, unlike Unity, which keeps
            // prefs in platform storage until Save or quit.
            File.WriteAllLines(FilePath, prefs.Select(pref => pref.Key + "=" + pref.Value));
        }

        public static void SetInt(string key, int value)
        {
            SetString(key, value.ToString());
        }

        private static Dictionary<string, string> Load()
        {
            if (!File.Exists(FilePath))
            {
                return new Dictionary<string, string>();
            }
            return File.ReadAllLines(FilePath).Select(line => line.Split('=', 2)).ToDictionary(pref => pref[0], pref => pref[1]);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Counts from this class's first use, not from launch as in Unity.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get { return (float)clock.Elapsed.TotalSeconds; }
        }
    }

    public static class Input
    {
        internal static KeyCode? down;

        public static bool GetKeyDown(KeyCode key)
        {
            return down == key;
        }
    }

    public static class Resources
    {
        /// <summary>
        /// The stand-in loads no assets that could be left unused.
        /// </summary>
        public static void UnloadUnusedAssets()
        {
        }
    }
}
