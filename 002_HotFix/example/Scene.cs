// The engine's part of the app, and no more: a console host that builds the scene the app's scripts
// look up, wires its buttons, toggles and dropdown as the scene does, runs frames, and reads typed
// commands. Flags: --version 1|2, --offline, --unreal, --en, --site CN|US|JP, --storage <folder>,
// --website <address>. Commands: see Do.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Scene
{
    /// <summary>
    /// Holds the last text delivered through the log-panel callback registered at the end of the
    /// constructor. Show prints it.
    /// </summary>
    public string LogPanel = "";

    static void Main(string[] args)
    {
        // The scene is built on this thread, and every command and frame runs on this thread too.
        // Only line reading happens elsewhere.
        var scene = new Scene(args);
        var input = new BlockingCollection<string>();
        // Console.ReadLine blocks, so it runs on its own thread. IsBackground lets the process end
        // after Main returns even while that thread is waiting for input.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) input.Add(line);
            // At the end of input, CompleteAdding lets IsCompleted turn true once the queued
            // commands are drained, and that ends the loop.
            input.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (!input.IsCompleted)
        {
            // When no command arrives within 16 ms, a frame runs instead, so frames keep going at
            // about 60 per second while idle.
            if (!input.TryTake(out var command, 16)) MonoBehaviour.RunFrame();
            else if (command == "quit") break;
            else scene.Do(command);
        }
    }

    /// <summary>Builds the scene as the device would load it, runs as Android with the storage folder given, and runs the first frame.</summary>
    public Scene(params string[] args)
    {
        // Returns the word after the first occurrence of name. It gives null when the flag is
        // absent or is the last word; for example, --version 2 gives 2.
        string Flag(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var storage = Path.GetFullPath(Flag("--storage") ?? "storage");
        // Set before any component exists, so whatever reads it while the scene wakes already sees
        // the storage folder.
        Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", storage);
        if (Flag("--website") != null) Environment.SetEnvironmentVariable("DATA_WEBSITE", Flag("--website"));
        // The platform values and persistentDataPath are assigned before the components are added,
        // so code that checks them on waking already sees Android and a path under the storage
        // folder.
        Application.platform = RuntimePlatform.Android;
        Application.isMobilePlatform = true;
        Application.persistentDataPath = storage + "/AppData";

        var canvas = new GameObject("Canvas");
        // The canvas stays inactive while it is built. As in Unity, the components' Awake then
        // waits until the canvas is activated, when every reference below has been wired.
        canvas.SetActive(false);
        var settings = Add<UpdateManager>(canvas, "UpdateManager");
        // A value that is not a whole number makes int.Parse throw here, which ends construction.
        settings.AppVerison = int.Parse(Flag("--version") ?? "1");
        // These fields are private, so they are set by reflection. A misspelt name makes GetField
        // return null, and the SetValue call then throws.
        SetField(settings, "_online", !args.Contains("--offline"));
        SetField(settings, "_unreal", args.Contains("--unreal"));
        SetField(settings, "_en", args.Contains("--en"));
        SetField(settings, "_webSite", Flag("--site") ?? "CN");
        Add<Animator>(canvas, "Menu").gameObject.AddComponent<MenuManager>();
        Add<Text>(canvas, "TittlePanel/Text").text = "Engine Data Center";
        Add<Text>(canvas, "EndPanel/Text").text = "Thanks for using";
        Add<Button>(canvas, "EndPanel/Button");
        Add<Image>(canvas, "EndPanel/Button (1)/Image").gameObject.SetActive(false);

        var user = Add<UserManager>(canvas, "Login");
        var login = user.gameObject;
        user.UserNameInput = Add<InputField>(login, "UserName");
        user.PasswordInput = Add<InputField>(login, "Password");
        user.AuthCodeInput = Add<InputField>(login, "AuthCode");
        user.AuthCodeImage = Add<RawImage>(login, "AuthImage");
        user.RememberToggle = Add<Toggle>(login, "Remember");
        user.LoginButton = Add<Button>(login, "LoginButton");
        user.OnlineStateImage = Add<Image>(login, "OnlineState");
        user.UserIcon = Add<RawImage>(login, "UserPanel/Icon");
        // The Icon path created UserPanel as its parent, so the panel object comes from there
        // rather than from a separate Add.
        user.UserPanel = user.UserIcon.transform.parent.gameObject;
        user.UserDisplayName = Add<Text>(login, "UserPanel/Name");
        Add<Animator>(login, "Warn");
        user.HelpText = Add<Text>(login, "Warn/Panel/HelpText");
        // The listener is bound to the RememberMe setter itself, so each toggle change writes the
        // property directly.
        user.RememberToggle.onValueChanged.AddListener(Setter<bool>(user, nameof(UserManager.RememberMe)));
        user.LoginButton.onClick.AddListener(user.Login);
        Add<Button>(login, "Signup").onClick.AddListener(user.Signup);
        Add<Button>(login, "Reset").onClick.AddListener(user.Reset);
        Add<Button>(login, "Offline").onClick.AddListener(user.DelayOfflineUse);
        Add<Button>(login, "UserPanel/Logout").onClick.AddListener(user.Logout);

        var data = Add<DataManager>(canvas, "Data");
        var dataPanel = data.gameObject;
        data.ipText = Add<InputField>(dataPanel, "IP");
        data.colorFlag = Add<Image>(dataPanel, "Flag");
        data.version = Add<Text>(dataPanel, "Version");
        data.version.text = "Data Center";
        data.ItemPanel = Add<Transform>(dataPanel, "Items").gameObject;
        data.ProcessPanel = Add<Animator>(dataPanel, "Process").gameObject;
        data.progress = Add<Slider>(dataPanel, "Process/Progress");
        Add<Toggle>(dataPanel, "Debug").onValueChanged.AddListener(data.SwitchVersion);
        Add<Button>(dataPanel, "Test").onClick.AddListener(data.DoSocketTest);
        Add<Button>(dataPanel, "TestAsync").onClick.AddListener(() => data.DoSocketTestAsync(ok => Debug.Log("Local server test: " + ok)));
        Add<Button>(dataPanel, "Refresh").onClick.AddListener(data.Refreash);
        // SendFilesBatched runs only when TrySubmitBatchedAsync reports true to its callback.
        Add<Button>(dataPanel, "SubmitAll").onClick.AddListener(() => data.TrySubmitBatchedAsync(ok =>
        {
            if (ok) data.SendFilesBatched();
        }));

        // Add builds the TipsPanel/ProjectNamePanel/Item/Item Label chain. tipsItem is the Item
        // object, its parent is ProjectNamePanel, and tips, two levels up, is TipsPanel.
        var tipsItem = Add<Text>(canvas, "TipsPanel/ProjectNamePanel/Item/Item Label").transform.parent;
        tipsItem.gameObject.AddComponent<Toggle>();
        tipsItem.parent.gameObject.AddComponent<RectTransform>();
        var tips = tipsItem.parent.parent.gameObject;

        var prefabs = new GameObject("Prefabs");
        // The prefabs root is kept inactive. As in Unity, its templates do not wake, and
        // GameObject.Find, which Show and Find use, cannot reach them.
        prefabs.SetActive(false);
        var item = Add<ItemAction>(prefabs, "Item");
        var row = item.gameObject;
        item.AppNameText = Add<Text>(row, "AppName");
        item.TestTimeText = Add<Text>(row, "TestTime");
        item.FrameText = Add<Text>(row, "Frame");
        item.ModeText = Add<Text>(row, "Mode");
        item.SendLocalToggle = Add<Toggle>(row, "Operation2/Local");
        item.SendOnlineToggle = Add<Toggle>(row, "Operation2/Online");
        item.ProjectSelect = Add<Dropdown>(row, "Project");
        item.Submit = Add<Button>(row, "Submit");
        // The property setters are added before UpdateSubmitState, and UnityEvent calls listeners
        // in the order they were added. The send flags have therefore already changed when the
        // submit state is recomputed.
        item.SendLocalToggle.onValueChanged.AddListener(Setter<bool>(item, nameof(ItemAction.SendToLocalServer)));
        item.SendOnlineToggle.onValueChanged.AddListener(Setter<bool>(item, nameof(ItemAction.SendToWelvanoOnline)));
        item.SendLocalToggle.onValueChanged.AddListener(item.UpdateSubmitState);
        item.SendOnlineToggle.onValueChanged.AddListener(item.UpdateSubmitState);
        item.ProjectSelect.onValueChanged.AddListener(item.ChangeProjectId);
        item.Submit.onClick.AddListener(item.SubmitData);
        Add<Button>(row, "Clear").onClick.AddListener(item.ClearData);
        data.ItemPrefab = row;

        // Tips lives under Frame, so notice is Frame and notice.parent.parent is the NoticeCanvas
        // root. The OK and Cancel buttons are placed under Frame/Buttons.
        var notice = Add<Text>(prefabs, "NoticeCanvas/Bkg/Frame/Tips").transform.parent;
        foreach (var name in new[] { "OK", "Cancel" })
        {
            Add<Button>(notice.gameObject, "Buttons/" + name);
            Add<Text>(notice.gameObject, "Buttons/" + name + "/Text");
        }
        // The NoticeCanvas is registered under a resource path. When Unity instantiates it, the
        // copy is named NoticeCanvas(Clone), the name Show looks for.
        Resources.Add("Prefabs/NoticeCanvas", notice.parent.parent.gameObject);

        // Activation wakes every component under the canvas. Only after that does the constructor
        // call into the managers.
        canvas.SetActive(true);
        data.InitDropdownTemplate(tips);
        user.RegisterLogPanelCallback(text => LogPanel = text);
        // The first frame lets the components run Start before any command arrives.
        MonoBehaviour.RunFrame();
    }

    /// <summary>
    /// Walks the path from root one name at a time and creates each missing child. An existing
    /// component of that type is reused rather than duplicated; for example, Add of
    /// Warn/Panel/HelpText after Warn exists reuses Warn and creates Panel and HelpText beneath it.
    /// </summary>
    static T Add<T>(GameObject root, string path) where T : Component, new()
    {
        var t = root.transform;
        foreach (var name in path.Split('/'))
        {
            // Find here searches only the direct children of t, which is why the path is split and
            // walked one level at a time.
            var child = t.Find(name);
            if (child == null)
            {
                child = new GameObject(name).transform;
                // Passing false keeps the new child's local position, rotation and scale as they
                // are rather than adjusting them to preserve world values.
                child.SetParent(t, false);
            }
            t = child;
        }
        return t.GetComponent<T>() ?? t.gameObject.AddComponent<T>();
    }

    static void SetField(object target, string name, object value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    /// <summary>A listener that sets the component's property, bound to the component as a scene binds it.</summary>
    static UnityAction<T> Setter<T>(Component target, string property) =>
        (UnityAction<T>)Delegate.CreateDelegate(typeof(UnityAction<T>), target, target.GetType().GetProperty(property).SetMethod);

    /// <summary>
    /// Runs one command, then a frame, and returns what it printed. Paths name objects from an active
    /// object down, a number standing for the child at that place (Items/0 is the first row):
    /// type PATH TEXT, click PATH, toggle PATH on|off, pick PATH INDEX, wait SECONDS, show,
    /// site CN|US|JP (Version 2), call DATAMANAGER-MEMBER (GetTips, GetUploadCount, GetUploadProfile,
    /// GetBalanceLackProj, GetUserBalanceS), ads, adsgroup.
    /// </summary>
    public string Do(string command)
    {
        // The split is limited to three parts, so the text after the path keeps its spaces; type
        // Login/Password a b c sets rest to a b c.
        var words = command.Split(new[] { ' ' }, 3);
        var arg = words.Length > 1 ? words[1] : "";
        var rest = words.Length > 2 ? words[2] : "";
        var console = Console.Out;
        var output = new StringWriter();
        // Everything the command and its frame write to Console is captured. The finally block
        // restores the real writer even when the command throws.
        Console.SetOut(output);
        try
        {
            switch (words[0])
            {
                case "type":
                    Find(arg).GetComponent<InputField>().text = rest;
                    break;
                case "click":
                    var button = Find(arg).GetComponent<Button>();
                    // A disabled button is not clicked, as with a pointer, and the command reports
                    // that instead.
                    if (button.interactable) button.onClick.Invoke();
                    else Console.WriteLine(arg + " is not interactable");
                    break;
                case "toggle":
                    // Any word other than on turns the toggle off.
                    Find(arg).GetComponent<Toggle>().isOn = rest == "on";
                    break;
                case "pick":
                    // Setting value raises onValueChanged when the value changes, which for a
                    // row's Project dropdown reaches ChangeProjectId.
                    Find(arg).GetComponent<Dropdown>().value = int.Parse(rest);
                    break;
                case "wait":
                    // Frames keep running about every 10 ms until the given number of real seconds
                    // has passed, so pending work and callbacks can complete.
                    var until = Time.realtimeSinceStartup + float.Parse(arg);
                    while (Time.realtimeSinceStartup < until)
                    {
                        MonoBehaviour.RunFrame();
                        Thread.Sleep(10);
                    }
                    break;
                case "show":
                    Console.Write(Show());
                    break;
                case "site":
                    // The private site field is changed first, and then the sign-in screen is told
                    // so it can react to the new site.
                    SetField(UpdateManager.Instance, "_webSite", arg);
                    UserManager.Instance.OnWebSiteChanged();
                    break;
                case "call":
                    // Invoke passes no arguments, so only parameterless public members work; a
                    // member that takes parameters throws, and the catch below reports it.
                    // Collections print joined by commas, so a dictionary prints as entries like
                    // [3, 2].
                    var result = typeof(DataManager).GetMethod(arg).Invoke(DataManager.Instance, null);
                    Console.WriteLine(arg + ": " + (result is IEnumerable list ? string.Join(", ", list.Cast<object>()) : result));
                    break;
                case "ads":
                    DataManager.Instance.GetAdsAsync(t => Console.WriteLine("Ad banner: " + t.GetRawTextureData().Length + " bytes"));
                    break;
                case "adsgroup":
                    DataManager.Instance.GetAdsGroupAsync((images, urls) => Console.WriteLine("Ads: " + string.Join(", ", urls)));
                    break;
                default:
                    Console.WriteLine("Unknown command: " + command);
                    break;
            }
            // One frame runs after the command so its immediate effects are visible to the next
            // show.
            MonoBehaviour.RunFrame();
        }
        catch (Exception e)
        {
            // A failed command is reported as text in the captured output rather than ending the
            // host.
            Console.WriteLine(command + ": " + e.Message);
        }
        finally
        {
            Console.SetOut(console);
        }
        // The captured text goes to the real console only after it has been restored. The same
        // text is also returned to the caller.
        console.Write(output);
        return output.ToString();
    }

    /// <summary>
    /// The first segment must name an active object that GameObject.Find can reach. Later segments
    /// are child indices when numeric and child names otherwise, so a missing object or an
    /// out-of-range index throws.
    /// </summary>
    public static Transform Find(string path)
    {
        var names = path.Split('/');
        var t = GameObject.Find(names[0]).transform;
        foreach (var name in names.Skip(1))
            t = int.TryParse(name, out var index) ? t.GetChild(index) : t.Find(name);
        return t;
    }

    /// <summary>What the screen holds: each active object's texts, fields, toggles, colours and menu.</summary>
    public string Show()
    {
        var text = new StringBuilder();
        void Walk(Transform t, string indent)
        {
            // Inactive objects and objects with zero x scale are treated as off screen, and their
            // children are skipped with them.
            if (!t.gameObject.activeSelf || t.localScale.x == 0) return;
            // Components that Describe does not know give null and are dropped from the line.
            var parts = t.gameObject.GetComponents<Component>().Select(Describe).Where(d => d != null);
            text.AppendLine(indent + t.gameObject.name + " " + string.Join(" ", parts));
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), indent + "  ");
        }
        Walk(GameObject.Find("Canvas").transform, "");
        // The notice dialog only exists as an instantiated copy, so it is walked separately when
        // present.
        var notice = GameObject.Find("NoticeCanvas(Clone)");
        if (notice != null) Walk(notice.transform, "");
        text.AppendLine("Log panel: " + LogPanel);
        return text.ToString();
    }

    /// <summary>
    /// Gives one short label per kind of UI component and null for any other component, which Show
    /// leaves out.
    /// </summary>
    static string Describe(Component c) => c switch
    {
        Text t => t.enabled ? $"\"{t.text}\" {t.color}" : "(hidden text)",
        InputField f => $"[{f.text}]",
        Toggle t => t.isOn ? "(on)" : "(off)",
        Button b => b.interactable ? "(button)" : "(button, disabled)",
        Dropdown d => $"<{string.Join("|", d.options.Select(o => o.text))}> #{d.value}",
        Image i => i.color.ToString(),
        RawImage r => r.texture ? "(image)" : "(no image)",
        Slider s => $"{s.value:F2}",
        Animator a => "menu: " + a.lastPlayed,
        _ => null,
    };
}
