/*
 * Drives the login screen of a Unity app through the static WelvanoWebsiteClient. OnAwake copies
 * the UI references from the sibling UserManager, reads Version, offline, Unreal and English
 * settings from UpdateManager by reflection, and adjusts the title texts. It then either jumps
 * past login in offline mode or starts polling network reachability. OnUpdate runs each frame: it
 * steps SyncDataManager and the client, and mirrors the profile and captcha image into the UI.
 * Login copies the inputs into the client's static settings and starts an asynchronous login.
 * LoginCallback then switches menus or shows a localized error, and may request a new captcha.
 * Every other method relies on OnAwake having filled the UI fields first.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using WELVANO.Core;
using WELVANOLib.Editor.NetWork;
using eWebSite = WELVANO.Core.Localization.eWebSite;
using eLocale = WELVANO.Core.Localization.eLocale;

[RequireComponent(typeof(UserManager))]
public class UserManagerImpl : MonoBehaviour, UserManager.IUserManager
{
    /// <summary>
    /// LogInfo and LogType hold the most recent message and its type as set by ShowHelpLog, and are
    /// kept out of Unity serialization.
    /// </summary>
    [System.NonSerialized]
    string LogInfo = null;

    [System.NonSerialized]
    UserManager.MessageType LogType = UserManager.MessageType.Null;
    
    /// <summary>
    /// Changed through State so the login button's interactability follows it.
    /// </summary>
    UserState _state = UserState.Logout;
    bool _online = false; //服务器是否可访问
    bool _localServer = false;

    /// <summary>
    /// Null until RegisterLogPanelCallback is called; ShowLogPanel then drops messages when Version
    /// is not 1.
    /// </summary>
    Action<string> onShowLogPanel;

    /// <summary>
    /// OnAwake overwrites this from UpdateManager, and Logout resets it to false; while it is true,
    /// the Online setter stores false for any value.
    /// </summary>
    public bool OfflineUse = false; //离线测试模式

    /// <summary>
    /// Every reference below is replaced in OnAwake by the matching field of the sibling
    /// UserManager, so values set here in the inspector do not survive.
    /// </summary>
    public InputField UserNameInput;
    public InputField PasswordInput;
    public InputField AuthCodeInput;
    public GameObject UserPanel;
    public Button LoginButton;
    public RawImage UserIcon;
    public RawImage AuthCodeImage;
    public Image OnlineStateImage;
    public Toggle RememberToggle;
    public Text UserDisplayName;
    public Text HelpText;

    /// <summary>
    /// Both flags are static, so every instance shares them; OnAwake sets them from UpdateManager's
    /// private _unreal and _en fields.
    /// </summary>
    public static bool Unreal = false; //是否虚幻模式
    public static bool En = false; //是否英文 有兩套website


    public enum UserState
    {
        Logout,
        Loging,
        Logged
    }

    UserState State
    {
        get
        {
            return _state;
        }

        // The button can be clicked only in Logout, so it stays disabled during a login attempt
        // and after a successful one.
        set
        {
            _state = value;
            LoginButton.interactable = (_state == UserState.Logout);
        }
    }

    /// <summary>
    /// Runs until the component's coroutines stop, re-checking every 5 seconds; it tests only
    /// whether the device has any network, not whether the server answers.
    /// </summary>
    IEnumerator CheckOnlineState()
    {
        while (true)
        {
            Online = Application.internetReachability != NetworkReachability.NotReachable;
            yield return new WaitForSeconds(5);
        }
    }

    public void CheckOnlineStateIM()
    {
        Online = Application.internetReachability != NetworkReachability.NotReachable;
    }

    public void RegisterLogPanelCallback(Action<string> callback)
    {
        onShowLogPanel = callback;
    }

    /// <summary>
    /// Version 1 shows the text in the help label as a warning; any other Version forwards it to
    /// the registered callback.
    /// </summary>
    public void ShowLogPanel(string content)
    {
        if (Version == 1)
        {
            ShowHelpLog(content, UserManager.MessageType.Warning);
        }
        else
        {
            if (onShowLogPanel != null)
                onShowLogPanel(content);
        }
    }

    /// <summary>
    /// A null or empty log counts as closing the message; only Version 2 hides the label and plays
    /// the open animation, while Version 1 just sets the text.
    /// </summary>
    public void ShowHelpLog(string log, UserManager.MessageType type = UserManager.MessageType.Info)
    {
        WelvanoWebsiteClient.Log("ShowHelpLog : " + log);
        LogType = type;
        LogInfo = log;
        var open = !string.IsNullOrEmpty(log);

        if (Version == 2)
        {
            if (open)
            {
                // The Animator is looked up two levels above the help text; if none is found, the
                // text is shown without animation.
                var ani = HelpText.transform.parent.parent.gameObject.GetComponent<Animator>();
                if (ani != null)
                    ani.Play("WarnningPanelOpen");
            }
            HelpText.enabled = open;

            if (type == UserManager.MessageType.Warning)
                HelpText.color = new Color32(255, 255, 255, 255);
            else
                HelpText.color = new Color32(255, 255, 255, 255);
        }
        

        HelpText.text = log;
    }

    /// <summary>
    /// Serves as the error callback for MainUserIcon; code 20303 also logs out, and an empty
    /// message still reaches ShowHelpLog, which clears the help text.
    /// </summary>
    public void ShowLogAndHelp(int errorCode, string errorMessage)
    {
        if (errorCode == 20303) {
            Logout();
        }
        if (!string.IsNullOrEmpty(errorMessage))
        {
            WelvanoWebsiteClient.Log(errorMessage);
        }
        ShowHelpLog(errorMessage, UserManager.MessageType.Warning);
    }

    //得到版本信息 1 infinity 2 got 服務器驗證開關 和 地區
    public static int Version = 1;

    /// <summary>
    /// Both properties write straight through to the client's static settings, so changes affect
    /// every user of WelvanoWebsiteClient.
    /// </summary>
    public bool RememberMe
    {
        get { return WelvanoWebsiteClient.RememberSession; }
        set { WelvanoWebsiteClient.RememberSession = value; }
    }

    public bool? UploadScreen
    {
        get { return WelvanoWebsiteClient.UploadScreen; }
        set { WelvanoWebsiteClient.UploadScreen = value; }
    }

    /// <summary>
    /// On desktop the window is forced to 405x720 unless the screen already matches that size
    /// scaled by dpi/96. Example: at 96 dpi the target is 405x720, but at 144 dpi it is 607x1080,
    /// so SetResolution runs on every start.
    /// </summary>
    public void OnAwake()
    {
        if (!Application.isMobilePlatform)
        {
            int width = (int)(405 * Screen.dpi / 96);
            int height = (int)(720 * Screen.dpi / 96);
            if (Screen.width != width || Screen.height != height)
            {
                Screen.SetResolution(405, 720, false);
            }
        }

        // RequireComponent guarantees the UserManager is present, so this lookup finds it.
        var manager = gameObject.GetComponent<UserManager>();
        UserNameInput = manager.UserNameInput;
        PasswordInput = manager.PasswordInput;
        AuthCodeInput = manager.AuthCodeInput;
        UserPanel = manager.UserPanel;
        LoginButton = manager.LoginButton;
        UserIcon = manager.UserIcon;
        AuthCodeImage = manager.AuthCodeImage;
        OnlineStateImage = manager.OnlineStateImage;
        RememberToggle = manager.RememberToggle;
        UserDisplayName = manager.UserDisplayName;
        HelpText = manager.HelpText;

        // Must follow the copying above, because it writes into RememberToggle and the input
        // fields.
        RefreashUserInput();

        //try to load from Version config
        try
        {
            // Each UpdateManager setting is read in its own try block, so a missing field, a null
            // Instance or a failed cast leaves only that value at its default. Version starts at 1
            // and becomes AppVerison's value; later code branches on 1 or 2.
            var f = typeof(UpdateManager).GetField("AppVerison", BindingFlags.Public | BindingFlags.Instance);
            if (f != null && UpdateManager.Instance != null)
            {
                Version = (int) f.GetValue(UpdateManager.Instance);
            }
        }
        catch (Exception e)
        {
        }

        try
        {
            var f = typeof(UpdateManager).GetField("_online", BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null && UpdateManager.Instance != null)
            {
                // The flag is the inverse of UpdateManager's _online: an offline UpdateManager
                // turns on offline use.
                OfflineUse = !(bool) f.GetValue(UpdateManager.Instance);
            }
        }
        catch (Exception e)
        {
        }

        try
        {
            var f = typeof(UpdateManager).GetField("_unreal", BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null && UpdateManager.Instance != null)
            {
                Unreal = (bool) f.GetValue(UpdateManager.Instance);
            }
        }
        catch (Exception e)
        {
        }

        try
        {
            var f = typeof(UpdateManager).GetField("_en", BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null && UpdateManager.Instance != null)
            {
                En = (bool)f.GetValue(UpdateManager.Instance);
            }

            // English forces the US site and en_US locale; on Version 2, OnWebSiteChanged and
            // OnLocaleChanged later replace both with UpdateManager's choice.
            if (En)
            {
                WelvanoWebsiteClient.WebSite = eWebSite.US;

                Localization.Instance.SetLocale(eLocale.en_US);
            }

        }
        catch (Exception e)
        {
        }

        //set core version
        if (Version == 1)
        {
            //set core version
            try
            {
                // Replaces "Engine" in the title with Unreal or Unity, then adds a 200x30 child
                // anchored to the panel's bottom-right corner that shows the core version. A
                // missing TittlePanel throws, which is caught and logged.
                var gotStartVersion = GameObject.Find("TittlePanel").transform.FindChild("Text").GetComponent<Text>();
                if (gotStartVersion == null)
                    gotStartVersion = GameObject.Find("TittlePanel").transform.FindChild("Text").GetComponent<Text>();
                if (gotStartVersion != null)
                {
                    gotStartVersion.text = gotStartVersion.text.Replace("Engine", Unreal ? "Unreal" : "Unity");
                    var parent = GameObject.Find("TittlePanel").transform;
                    var t = new GameObject("Version Text");
                    t.transform.SetParent(parent, false);
                    var r = t.AddComponent<RectTransform>();
                    r.anchorMin = new Vector2(1, 0);
                    r.anchorMax = new Vector2(1, 0);
                    r.anchoredPosition = new Vector2(0, 0);
                    r.pivot = new Vector2(1, 0);
                    r.sizeDelta = new Vector2(200, 30);
                    var tt = t.AddComponent<Text>();
                    tt.font = gotStartVersion.font;
                    tt.fontSize = 15;
                    tt.text = "Core Ver. " + SyncDataManager.GetCoreVersion() + "   ";
                    tt.alignment = TextAnchor.LowerRight;
                }
            }
            catch (Exception e)
            {
                Debug.Log("Core Ver Text not found");
            }

            try
            {
                // Appends a second, smaller rich-text line whose site address depends on En.
                var gotStartVersion = GameObject.Find("EndPanel").transform.FindChild("Text").GetComponent<Text>();
                if (gotStartVersion != null)
                {
                    gotStartVersion.supportRichText = true;
                    gotStartVersion.text = gotStartVersion.text + (En ? "\r\n<size=20>en.dataportal.example</size>" : "\r\n<size=20>www.dataportal.example</size>");
                }
            }
            catch (Exception e)
            {
            }
        }

        if (Version == 2)
        {
            OnWebSiteChanged();
            OnLocaleChanged();
        }

        // Login is skipped only for non-Unreal apps whose Version is not 2. Example: with
        // OfflineUse true, Version 1 goes straight to the button menu, while Version 2 starts
        // polling, but Online stays false because OfflineUse is set.
        bool new_types = (Version == 2);

        if (OfflineUse && !Unreal && !new_types)
        {
            Online = false;
            StartCoroutine(SkipLogin());
        }
        else
            StartCoroutine(CheckOnlineState());

        // Runs on both paths above.
        SyncDataManager.Init();
    }

    /// <summary>
    /// Used to switch to offline mode after startup: it marks the app offline, moves past login on
    /// the next frame and reloads data.
    /// </summary>
    public void DelayOfflineUse()
    {
        Online = false;
        OfflineUse = true;
        StartCoroutine(SkipLogin());
        DataManager.Instance.Refreash();
    }

    public void OnWebSiteChanged()
    {
        try
        {
            var info = typeof(UpdateManager).GetMethod("GetWebSite", BindingFlags.Public | BindingFlags.Static);
            if (info != null)
            {
                var site = (string) info.Invoke(null, null); //value确认方法调用的对象,null对静态方法是必须的
                // Enum.Parse is case-sensitive; an unknown name throws, is swallowed, and leaves
                // the previous site in place.
                var s = (eWebSite) Enum.Parse(typeof(eWebSite), site);
                Localization.Instance.SetWebSite(s);
                WelvanoWebsiteClient.WebSite = s;
                WelvanoWebsiteClient.Log("Change Website: " + s);
            }
        }
        catch (Exception e)
        {
        }
    }

    /// <summary>
    /// Works the same way as OnWebSiteChanged, but for the locale: an unparsable name leaves the
    /// current locale.
    /// </summary>
    public void OnLocaleChanged()
    {
        try
        {
            var info = typeof(UpdateManager).GetMethod("GetLocale", BindingFlags.Public | BindingFlags.Static);
            if (info != null)
            {
                var c = (string)info.Invoke(null, null); //value确认方法调用的对象,null对静态方法是必须的
                Localization.Instance.SetLocale((eLocale)Enum.Parse(typeof(eLocale), c));

                WelvanoWebsiteClient.Log("Change Locale: " + c);
            }
        }
        catch (Exception e)
        {
        }
    }

    /// <summary>
    /// Yields one frame before asking the menu to play its switch.
    /// </summary>
    IEnumerator SkipLogin()
    {
        yield return null;
        MenuManager.Instance.PlaySwitch("move2button");
    }

    /// <summary>
    /// A null username shows as empty, and the stored password is filled in only when the session
    /// is remembered.
    /// </summary>
    public void RefreashUserInput()
    {
        RememberToggle.isOn = RememberMe;
        UserNameInput.text = WelvanoWebsiteClient.Username ?? "";

        if (WelvanoWebsiteClient.RememberSession)
        {
            PasswordInput.text = WelvanoWebsiteClient.Password ?? "";
        }
        else
        {
            PasswordInput.text = "";
        }
    }

    /// <summary>
    /// Matching ignores case, so "Lua" gives 6; an unknown name gives -1, and a null mode throws.
    /// </summary>
    public int GetProjectTypeByName(string mode)
    {
        switch (mode.ToLower())
        {
            case "mono":
                return 3;
            case "overview":
                return 4;
            case "assets":
                return 5;
            case "lua":
                return 6;
        }
        return -1;
    }

    /// <summary>
    /// Shows or hides the user panel by scaling it to 1 or 0 rather than deactivating it.
    /// </summary>
    public void OnUpdate()
    {
        //refreash popuppanel
        SyncDataManager.Update();

        WelvanoWebsiteClient.Update();
        if (WelvanoWebsiteClient.userProfile != null)
        {
            UserPanel.transform.localScale = new Vector3(1, 1, 1);
            if (UserDisplayName.text != WelvanoWebsiteClient.userProfile.Name)
            {
                UserDisplayName.text = WelvanoWebsiteClient.userProfile.Name;
            }

            // Runs only when the client holds a different texture; the old one is destroyed first,
            // including asset-backed textures, since allowDestroyingAssets is true.
            if (UserIcon.texture != WelvanoWebsiteClient.userProfile.IconImage)
            {
                if (UserIcon.texture != null)
                    GameObject.DestroyImmediate(UserIcon.texture, true);
                UserIcon.texture = WelvanoWebsiteClient.userProfile.IconImage;
            }
        }
        else
        {
            UserPanel.transform.localScale = new Vector3(0, 0, 0);
        }

        // The captcha image and its input are visible only while the client holds a login captcha
        // texture.
        if (WelvanoWebsiteClient.LoginAuthImage != null)
        {
            AuthCodeImage.texture = WelvanoWebsiteClient.LoginAuthImage;
            AuthCodeImage.gameObject.SetActive(true);
            AuthCodeInput.gameObject.SetActive(true);
        }
        else
        {
            AuthCodeImage.texture = null;
            AuthCodeImage.gameObject.SetActive(false);
            AuthCodeInput.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Resetting State re-enables the login button; clearing OfflineUse lets the next reachability
    /// poll set Online to true again.
    /// </summary>
    public void Logout()
    {
        RefreashUserInput();
        MenuManager.Instance.PlaySwitch("move2login");

        //断开连接
        if (WelvanoWebsiteClient.IsLoggedIn)
        {
            WelvanoWebsiteClient.Logout();
        }
        State = UserState.Logout;
        OfflineUse = false;
    }

    public bool LocalServer
    {
        get { return _localServer; }
        set
        {
            _localServer = value;
        }
    }

    /// <summary>
    /// Setting true while OfflineUse stores false and leaves the indicator colour unchanged.
    /// Example: _online false, value true, OfflineUse false → UpdateGotProject runs once, _online
    /// becomes true and the indicator changes colour; setting true again does not refresh projects.
    /// </summary>
    public bool Online
    {
        get { return _online; }
        set
        {
            if (value && OfflineUse)
            {
                _online = false;
            }
            else
            {
                if (!_online && value)
                {
                    SyncDataManager.UpdateGotProject();
                }
                _online = value;
                OnlineStateImage.color = _online ? new Color32(127, 201, 171, 255) : new Color32(234, 89, 86, 255);
            }
        }
    }

    /// <summary>
    /// When offline, the method warns and returns without touching State. Otherwise it disables the
    /// button until LoginCallback runs.
    /// </summary>
    public void Login()
    {
        if (!_online)
        {
            ShowHelpLog(Localization.Instance.Get("Check net"), UserManager.MessageType.Warning);
            return;
        }
        //show wait
        State = UserState.Loging;

        //登录信息
        WelvanoWebsiteClient.Username = UserNameInput.text;
        WelvanoWebsiteClient.Password = PasswordInput.text;
        // The typed code is sent only while a captcha image is displayed; otherwise AuthCode is
        // null.
        WelvanoWebsiteClient.AuthCode = (WelvanoWebsiteClient.LoginAuthImage != null) ? AuthCodeInput.text : null;

        // This replaces the certificate check process-wide for every HTTPS request made through
        // ServicePointManager, not just this login.
        ServicePointManager.ServerCertificateValidationCallback = WelvanoWebsiteClient.MyRemoteCertificateValidationCallback;
        if (WelvanoWebsiteClient.IsLoggedIn)
        {
            WelvanoWebsiteClient.Logout();
        }
        WelvanoWebsiteClient.LoginWithCredentials(WelvanoWebsiteClient.Username, WelvanoWebsiteClient.Password, WelvanoWebsiteClient.AuthCode,  WelvanoWebsiteClient.RememberSession, LoginCallback);
    }

    /// <summary>
    /// On success, the captcha texture is freed and the auth code cleared before the icon fetch and
    /// menu switch; Unreal goes to move2data and also schedules RefreashUnreal. On failure, code 0
    /// shows "Check net"; any other code becomes a localization key, e.g. 20313 → "Login Rsp
    /// 20313". On the US site, a new captcha is requested only on 20603, or on 20313 when an auth
    /// code was sent; after success AuthCode is already null, so the 20313 case cannot fire.
    /// </summary>
    void LoginCallback(int errorCode, string errorMessage)
    {
        if (WelvanoWebsiteClient.IsLoggedIn)
        {
            if (WelvanoWebsiteClient.LoginAuthImage != null)
            {
                GameObject.DestroyImmediate(WelvanoWebsiteClient.LoginAuthImage);
                WelvanoWebsiteClient.LoginAuthImage = null;
            }
            WelvanoWebsiteClient.AuthCode = null;
            ShowHelpLog(null, UserManager.MessageType.Info);
            WelvanoWebsiteClient.MainUserIcon(ShowLogAndHelp);
            SyncDataManager.UpdateGotProject();
            MenuManager.Instance.PlaySwitch(Unreal ? "move2data" : "move2button");
            if (Unreal)
            {
                StartCoroutine(RefreashUnreal());
            }
            State = UserState.Logged;

            if (Version == 2)
            {
                //刷新popwindow
                DataManager.Instance.Refreash();
            }
        }
        else
        {
            if (errorCode == 0)
                ShowHelpLog(Localization.Instance.Get("Check net"), UserManager.MessageType.Warning);
            else
                ShowHelpLog(Localization.Instance.Get("Login Rsp " + errorCode), UserManager.MessageType.Warning);
            State = UserState.Logout;
        }

        //update authcode
        if (WelvanoWebsiteClient.WebSite != eWebSite.US)
        {
            // Outside the US site, a new captcha image is requested whenever the client reports
            // that one is needed, whatever the result.
            if (WelvanoWebsiteClient.NeedAuthCode)
                WelvanoWebsiteClient.MainAuthcodeImage(false, null);
        }
        else
        {
            //报错or不需要验证码(过期）
            if (errorCode == 20603 || (WelvanoWebsiteClient.AuthCode != null && errorCode == 20313))
                WelvanoWebsiteClient.MainAuthcodeImage(false, null);
        }
    }


    /// <summary>
    /// After one second, disables EndPanel's "Button" and shows the Image under "Button (1)".
    /// Missing objects are ignored, and the data refresh still runs one frame later.
    /// </summary>
    IEnumerator RefreashUnreal()
    {
        yield return new WaitForSeconds(1);
        if (Unreal)
        {
            try
            {
                GameObject.Find("EndPanel").transform.FindChild("Button").gameObject.GetComponent<Button>().interactable = false;
                GameObject.Find("EndPanel").transform.FindChild("Button (1)").FindChild("Image").gameObject.SetActive(true);
            }
            catch (Exception e)
            {
            }
            yield return null;
            //刷新
            DataManager.Instance.Refreash();
        }
    }

    /// <summary>
    /// Signup, Reset
    /// </summary>
    public enum UrlType
    {
        /// <summary>
        /// Only Signup and ResetPwd are opened from this class; the ads entries are reachable only
        /// through GetUrl.
        /// </summary>
        Signup,
        ResetPwd,
        AdsImage,
        AdsConfig,
    }

    public void Signup()
    {
        Application.OpenURL(GetUrl(UrlType.Signup));
    }

    public void Reset()
    {
        // The editor sends this name when the component is added or reset: open nothing then.
        if (!Application.isPlaying)
            return;
        Application.OpenURL(GetUrl(UrlType.ResetPwd));
    }

    /// <summary>
    /// Maps each link type, then each site, to a URL; an empty string means the site has no URL of
    /// that type.
    /// </summary>
    static Dictionary<UrlType, Dictionary<eWebSite, string>> urls = new Dictionary<UrlType, Dictionary<eWebSite, string>>()
    {
        {
            UrlType.Signup, new Dictionary<eWebSite, string>()
            {
                {eWebSite.CN, "https://www.dataportal.example/signin.html#signup"},
                {eWebSite.US, "https://en.dataportal.example/signin.html#signup"},
                {eWebSite.JP, "https://jp.dataportal.example/signup"},
            }
        },
        {
            UrlType.ResetPwd, new Dictionary<eWebSite, string>()
            {
                {eWebSite.CN, "https://www.dataportal.example/signin.html#resetpwd"},
                {eWebSite.US, "https://en.dataportal.example/signin.html#resetpwd"},
                {eWebSite.JP, "https://jp.dataportal.example/password-reset"},
            }
        },
        {
            UrlType.AdsImage, new Dictionary<eWebSite, string>()
            {
                {eWebSite.CN, ""},
                {eWebSite.US, ""},
                {eWebSite.JP, "https://public-jp-bucket.assets.example/got/Ads/BannerAd.png"},
            }
        },
        {
            UrlType.AdsConfig, new Dictionary<eWebSite, string>()
            {
                {
                    eWebSite.CN,
                    "https://public-cn-bucket.assets.example/got%2Fads%2Fconfig.json"
                },
                {eWebSite.US, ""},
                {eWebSite.JP, "https://public-jp-bucket.assets.example/got/Ads/config.json"},
            }
        },
    };

    /// <summary>
    /// Uses Localization's site, which OnWebSiteChanged sets together with the client's site.
    /// </summary>
    public string GetUrl(UrlType type)
    {
        var r = "";
        Dictionary<eWebSite, string> siteUrls;
        // An unknown type returns the empty string set above.
        if (!urls.TryGetValue(type, out siteUrls))
            return r;

        // TryGetValue resets r to null on a miss, so a site absent from the inner table gives
        // null, while a listed empty entry gives "".
        siteUrls.TryGetValue(Localization.Instance.WebSite, out r);
        return r;
    }
}
