using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using WELVANOLib.Editor.NetWork;
using Xunit;

// The app's state is static, as on the device: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the example's scene on a storage folder of the test's own and reads its screen.</summary>
static class App
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    public static Scene Scene;
    public static string Storage;

    public static Scene Start(params string[] flags) => Restart(Directory.CreateTempSubdirectory().FullName, flags);

    /// <summary>Unloads the previous scene, then starts the app again on that storage folder.</summary>
    public static Scene Restart(string storage, params string[] flags)
    {
        var old = GameObject.Find("Canvas");
        if (old != null)
        {
            // Requests still on their way land before the scene goes.
            Do("wait 0.5");
            UnityEngine.Object.Destroy(old);
            MonoBehaviour.RunFrame();
        }
        WelvanoWebsiteClient.Logout();
        _shown = "";
        Storage = storage;
        return Scene = new Scene(flags.Concat(new[] { "--storage", storage }).ToArray());
    }

    public static string Profile => Storage + "/WELVANO-DataCenter/ProfileData/";

    /// <summary>A recorded session folder: systemInfo, a done file, a .gc and a .jpg file.</summary>
    public static string Session(string name, string mode = "Mono", int frame = 1200, string engine = "UnityVersion:2021.3", string time = "20240101093000", string app = "Demo Game")
    {
        var dir = Profile + name;
        Directory.CreateDirectory(dir);
        File.WriteAllText(dir + "/systemInfo", $"PackageName:com.demo.game\nAppName:{app}\nDeviceModel:Pixel 7\nStartTime:{time}\nTestMode:{mode}\n{engine}\nPlatform:Android\n");
        File.WriteAllText(dir + "/done", $"Frame:{frame}\nDuration:135\n");
        File.WriteAllText(dir + "/a.gc", "gc");
        File.WriteAllText(dir + "/shot.jpg", "jpg");
        return dir;
    }

    static string _shown = "";

    public static string Do(string command)
    {
        var output = Scene.Do(command);
        _shown += output;
        return output;
    }

    /// <summary>
    /// Runs frames until the app has shown that message since the last one waited for. A reply
    /// that lands later, such as a second balance, may already have replaced it on the screen.
    /// </summary>
    public static void Says(string message)
    {
        var line = "[Website] ShowHelpLog : " + message + "\n";
        Until(() => _shown.Contains(line));
        _shown = _shown.Substring(_shown.IndexOf(line) + line.Length);
    }

    public static T Get<T>(string path) => Scene.Find(path).GetComponent<T>();
    public static Transform Row(int i) => Scene.Find("Data/Items").GetChild(i);
    public static string Help => Get<Text>("Login/Warn/Panel/HelpText").text;
    public static string Menu => Get<Animator>("Menu").lastPlayed;
    public static bool Shown(string path) => Scene.Find(path).gameObject.activeSelf;

    /// <summary>Runs frames until the condition holds, failing after the time given.</summary>
    public static void Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end) Do("wait 0.1");
        Assert.True(condition());
    }
}
