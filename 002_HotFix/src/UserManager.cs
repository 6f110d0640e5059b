/*
 * Forwards the sign-in screen's members to an implementation chosen in Awake. That implementation
 * is an IUserManager already on the object, or else a newly added UserManagerImpl. Awake also sets
 * the static Instance and calls OnAwake, and Unity's Update reaches OnUpdate. The public fields
 * hold the login panel's UI, which the scene assigns before activation. Every property and method
 * forwards unchanged except Reset, which is guarded.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The sign-in screen's component that the scene wires: it holds the UI references that
/// UserManagerImpl copies, and hands every call on to the IUserManager on the same object.
/// </summary>
public class UserManager : MonoBehaviour
{
    /// <summary>
    /// Warn is a second name for Warning with the same value, so the two compare equal and switch
    /// on the same case.
    /// </summary>
    public enum MessageType
    {
        Null,
        Info,
        Warning,
        Error,
        Success,
        Warn = Warning,
    }

    /// <summary>
    /// The contract an implementation fills. Its optional MessageType parameter defaults to Info,
    /// matching the forwarding method below.
    /// </summary>
    public interface IUserManager
    {
        void OnAwake();
        void OnUpdate();
        bool RememberMe { get; set; }
        bool? UploadScreen { get; set; }
        bool LocalServer { get; set; }
        bool Online { get; set; }
        void CheckOnlineStateIM();
        void RegisterLogPanelCallback(Action<string> callback);
        void ShowLogPanel(string content);
        void ShowHelpLog(string log, MessageType type = MessageType.Info);
        void ShowLogAndHelp(int errorCode, string errorMessage);
        void DelayOfflineUse();
        void OnWebSiteChanged();
        void OnLocaleChanged();
        void RefreashUserInput();
        int GetProjectTypeByName(string mode);
        void Logout();
        void Login();
        void Signup();
        void Reset();
        string GetUrl(UserManagerImpl.UrlType type);
    }

    /// <summary>
    /// Assigned in Awake, so it is null before the sign-in object wakes. The scene's site command
    /// relies on it.
    /// </summary>
    public static UserManager Instance;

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

    IUserManager _impl;

    void Awake()
    {
        Instance = this;
        _impl = GetComponent<IUserManager>() ?? gameObject.AddComponent<UserManagerImpl>();
        // Runs only after _impl is set, so the implementation can start using the component at
        // once.
        _impl.OnAwake();
    }

    void Update() => _impl.OnUpdate();

    public bool RememberMe
    {
        get => _impl.RememberMe;
        set => _impl.RememberMe = value;
    }

    public bool? UploadScreen
    {
        get => _impl.UploadScreen;
        set => _impl.UploadScreen = value;
    }

    public bool LocalServer
    {
        get => _impl.LocalServer;
        set => _impl.LocalServer = value;
    }

    public bool Online
    {
        get => _impl.Online;
        set => _impl.Online = value;
    }

    public void CheckOnlineStateIM() => _impl.CheckOnlineStateIM();
    public void RegisterLogPanelCallback(Action<string> callback) => _impl.RegisterLogPanelCallback(callback);
    public void ShowLogPanel(string content) => _impl.ShowLogPanel(content);
    public void ShowHelpLog(string log, MessageType type = MessageType.Info) => _impl.ShowHelpLog(log, type);
    public void ShowLogAndHelp(int errorCode, string errorMessage) => _impl.ShowLogAndHelp(errorCode, errorMessage);
    public void DelayOfflineUse() => _impl.DelayOfflineUse();
    public void OnWebSiteChanged() => _impl.OnWebSiteChanged();
    public void OnLocaleChanged() => _impl.OnLocaleChanged();
    public void RefreashUserInput() => _impl.RefreashUserInput();
    public int GetProjectTypeByName(string mode) => _impl.GetProjectTypeByName(mode);
    public void Logout() => _impl.Logout();
    public void Login() => _impl.Login();
    public void Signup() => _impl.Signup();
    /// <summary>
    /// Unity also calls a MonoBehaviour's Reset in the editor when the component is added or reset.
    /// This check lets through only calls made while playing, such as the Reset button's.
    /// </summary>
    public void Reset()
    {
        if (Application.isPlaying)
            _impl.Reset();
    }
    public string GetUrl(UserManagerImpl.UrlType type) => _impl.GetUrl(type);
}
