// Plain stand-in for the rest of the engine's runtime that the project calls (see Object.cs). What
// the engine reports and the scripts only read, Application's platform and network state among
// them, the host sets.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum RuntimePlatform { LinuxPlayer, WindowsPlayer, WindowsEditor, Android }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public enum TextAnchor { UpperLeft, LowerRight }

    public enum TextureWrapMode { Repeat, Clamp }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent)
        {
        }
    }

    public static class Application
    {
        public static RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform;
        public static bool isPlaying = true;
        public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static string persistentDataPath = Path.GetFullPath("AppData");

        /// <summary>No browser here: the address is printed.</summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static float dpi = 96;
        public static int width = 405, height = 720;
        public static int sleepTimeout = SleepTimeout.SystemSetting;

        public static void SetResolution(int w, int h, bool fullscreen)
        {
            width = w;
            height = h;
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color red => new Color(1, 0, 0);
        public static Color black => new Color(0, 0, 0);
        public static Color white => new Color(1, 1, 1);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class Font : Object
    {
    }

    public class Texture : Object
    {
    }

    /// <summary>Holds the encoded image bytes it was loaded from; nothing is decoded or drawn.</summary>
    public class Texture2D : Texture
    {
        byte[] data = new byte[0];
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height)
        {
        }

        public bool LoadImage(byte[] bytes)
        {
            data = bytes;
            return true;
        }

        public byte[] GetRawTextureData() => data;
    }

    /// <summary>Plays nothing: it keeps the last trigger or state it was given, so a switch can be seen.</summary>
    public class Animator : Behaviour
    {
        public string lastPlayed;

        public void SetTrigger(string name) => lastPlayed = name;

        public void Play(string stateName) => lastPlayed = stateName;
    }

    public static class Resources
    {
        static readonly System.Collections.Generic.Dictionary<string, Object> prefabs = new System.Collections.Generic.Dictionary<string, Object>();

        /// <summary>Registers a prefab under a resource path; the host does this for the scene's prefabs.</summary>
        public static void Add(string path, Object prefab) => prefabs[path] = prefab;

        public static T Load<T>(string path) where T : Object => prefabs.TryGetValue(path, out var o) ? o as T : null;
    }

    /// <summary>
    /// Fetches a file:// or http(s) address on a worker. The environment variable DATA_WEBSITE, when
    /// set, sends every http(s) request to that server instead, path and query kept.
    /// </summary>
    public class WWW
    {
        readonly Task fetch;
        byte[] data = new byte[0];

        public WWW(string url)
        {
            fetch = Task.Run(async () =>
            {
                try
                {
                    data = await Fetch(url);
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
            });
        }

        public bool isDone => fetch.IsCompleted;
        public string error { get; private set; }
        public byte[] bytes => data;
        public string text => Encoding.UTF8.GetString(data);

        public Texture2D texture
        {
            get
            {
                var t = new Texture2D(2, 2);
                t.LoadImage(data);
                return t;
            }
        }

        static async Task<byte[]> Fetch(string url)
        {
            if (url.StartsWith("file://"))
            {
                var path = url.Substring(7).TrimStart('/');
                return File.ReadAllBytes(Path.IsPathRooted(path) ? path : "/" + path);
            }
            var uri = new Uri(url);
            var site = Environment.GetEnvironmentVariable("DATA_WEBSITE");
            if (!string.IsNullOrEmpty(site)) uri = new Uri(site.TrimEnd('/') + uri.PathAndQuery);
            using (var http = new HttpClient())
                return await http.GetByteArrayAsync(uri);
        }
    }

    /// <summary>
    /// Device stand-in for the Java bridge: only getExternalStorageDirectory().getCanonicalPath(),
    /// which gives the storage folder named by the environment variable EXTERNAL_STORAGE. As on a
    /// device, a call with arguments the Java method does not take finds no method.
    /// </summary>
    public class AndroidJavaObject
    {
        readonly string file;

        internal AndroidJavaObject(string file)
        {
            this.file = file;
        }

        public T Call<T>(string methodName, params object[] args) =>
            methodName == "getCanonicalPath" && args.Length == 0 ? (T)(object)Path.GetFullPath(file) : throw new MissingMethodException(methodName);
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(null)
        {
        }

        public T CallStatic<T>(string methodName, params object[] args) =>
            methodName == "getExternalStorageDirectory" && args.Length == 0 ? (T)(object)new AndroidJavaObject(Environment.GetEnvironmentVariable("EXTERNAL_STORAGE")) : throw new MissingMethodException(methodName);
    }
}
