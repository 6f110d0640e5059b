/*
 * Drives one list entry for a captured test-data folder. Setup reads the folder's key:value
 * systemInfo file, fills the labels, and destroys the entry when the folder, the file or a
 * required key is missing. Two toggle-backed properties pick local-server and online upload, and
 * each refuses to turn on while its target is not connected. The project dropdown is rebuilt from
 * SyncDataManager's display list on Setup and whenever OnUpdateProjectList fires, and it stores
 * the chosen project id that the balance requests use. SubmitData checks the balance for Unity
 * captures bound for online upload and confirms through a shared notice panel before DataManager
 * sends the files.
 */
using UnityEngine;
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine.UI;
using WELVANO.Core;
using WELVANODataExport;
using WELVANOLib.Editor.NetWork;

[RequireComponent(typeof(ItemAction))]
internal class ItemActionImpl : MonoBehaviour, ItemAction.IItemAction
{ 

    /// <summary>
    /// Lazily built confirmation dialog shared by every entry. It is instantiated from a Resources
    /// prefab, kept across scene loads, and rebuilt on the next Instance access if its root was
    /// destroyed.
    /// </summary>
    public class NoticePanel
    {
        private GameObject _panelRoot = null;
        private Text _content = null;
        private Text _okTxt = null;
        private Text _cancelTxt = null;
        private Button _okBtn = null;
        private Button _cancelBtn = null;
        private static NoticePanel _instance = null;

        public static NoticePanel Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NoticePanel();
                }

                // Unity's overloaded null check reports a destroyed GameObject as null, so a
                // destroyed canvas is detected here even though the reference field is still set.
                if (_instance._panelRoot == null) //Destroyed
                {
                    GameObject noticePanelPrefab = Resources.Load<GameObject>("Prefabs/NoticeCanvas");
                    // Instance yields null when the prefab cannot be loaded, so callers have to
                    // check before using it.
                    if (noticePanelPrefab == null)
                        return null;

                    _instance._panelRoot = GameObject.Instantiate(noticePanelPrefab);
                    GameObject.DontDestroyOnLoad(_instance._panelRoot);

                    Transform content = _instance._panelRoot.transform.Find("Bkg/Frame/Tips");
                    Transform okText = _instance._panelRoot.transform.Find("Bkg/Frame/Buttons/OK/Text");
                    Transform cancelText = _instance._panelRoot.transform.Find("Bkg/Frame/Buttons/Cancel/Text");
                    Transform okBtn = _instance._panelRoot.transform.Find("Bkg/Frame/Buttons/OK");
                    Transform cancelBtn = _instance._panelRoot.transform.Find("Bkg/Frame/Buttons/Cancel");

                    // References are cleared first so that a child path missing from a rebuilt
                    // prefab leaves null instead of a reference into the destroyed copy; every
                    // later use is null-guarded.
                    _instance._okTxt = null;
                    _instance._cancelTxt = null;
                    _instance._content = null;
                    _instance._okBtn = null;
                    _instance._cancelBtn = null;

                    if (content != null) _instance._content = content.GetComponent<Text>();
                    if (okText != null) _instance._okTxt = okText.GetComponent<Text>();
                    if (cancelText != null) _instance._cancelTxt = cancelText.GetComponent<Text>();
                    if (okBtn != null) _instance._okBtn = okBtn.GetComponent<Button>();
                    if (cancelBtn != null) _instance._cancelBtn = cancelBtn.GetComponent<Button>();
                    
                    // A fresh panel starts hidden, with both buttons inactive and no listeners.
                    _instance.Hide();
                }

                return _instance;
            }
        }

        /// <summary>
        /// A button is shown only when its label is non-empty. Listeners are added, never replaced,
        /// so Hide (which removes them all) has to run between two Shows or earlier callbacks fire
        /// too.
        /// </summary>
        public void Show(string content, string ok, string cancel, UnityEngine.Events.UnityAction okClk, UnityEngine.Events.UnityAction cancelClk)
        {
            if (_panelRoot != null)
                _panelRoot.SetActive(true);

            if (_content != null)
                _content.text = content == null ? "" : content;

            if (!String.IsNullOrEmpty(ok))
            {
                if (_okBtn != null)
                {
                    _okBtn.gameObject.SetActive(true);
                    _okBtn.onClick.AddListener(okClk);
                }

                if (_okTxt != null)
                    _okTxt.text = ok;
            }

            if (!String.IsNullOrEmpty(cancel))
            {
                if (_cancelBtn != null)
                {
                    _cancelBtn.gameObject.SetActive(true);
                    _cancelBtn.onClick.AddListener(cancelClk);
                }

                if (_cancelTxt != null)
                    _cancelTxt.text = cancel;
            }
        }

        public void Hide()
        {
            if (_panelRoot != null)
                _panelRoot.SetActive(false);

            if (_content != null)
                _content.text = "";

            if (_okBtn != null)
            {
                _okBtn.gameObject.SetActive(false);
                _okBtn.onClick.RemoveAllListeners();
            }

            if (_cancelBtn != null)
            {
                _cancelBtn.gameObject.SetActive(false);
                _cancelBtn.onClick.RemoveAllListeners();
            }
        }
    }

    private enum GameEngine
    {
        Unity,
        Unreal,
        Unknown
    }
    /// <summary>
    /// 0 when the Platform key is absent or unrecognised, 1 for Android, 2 for WindowsPlayer; it
    /// indexes SyncDataManager's per-platform name lists.
    /// </summary>
    int platform = 0;

    string appName;

    /// <summary>
    /// Capture length in seconds, or -1 when Setup could not read frame and duration.
    /// </summary>
    float duration;
    int frame;

    String version;

    private bool _sendToLocalServer = false;
    private bool _sendToWelvanoOnline = false;

    private GameEngine _engine = GameEngine.Unknown;
    /// <summary>
    /// Holds the data type derived from the test mode (-1 when unknown) and the selected project id
    /// (-1 for a new project).
    /// </summary>
    private WelvanoWebsiteClient.UserProfile.GotDataInfo _dataInfo = new WelvanoWebsiteClient.UserProfile.GotDataInfo();

    public Text AppNameText;
    public Text TestTimeText;
    public Text FrameText;
    public Text ModeText;
    public Toggle SendLocalToggle;
    public Toggle SendOnlineToggle;
    public Dropdown ProjectSelect;
    public Button Submit;

    /// <summary>
    /// Static, so one panel assigned anywhere supplies the dropdown template for every entry that
    /// runs OnAwake afterwards.
    /// </summary>
    static public GameObject TipsPanel;

    public string pkgName { get; set; }
    public string testTime { get; set; }
    public string testMode { get; set; }
    public string deviceModel { get; set; }
    public string dataPath { get; set; }

    /// <summary>
    /// Resets all parsed fields and scans systemInfo line by line. It succeeds only when
    /// PackageName, StartTime, TestMode and one of the engine version keys are present; AppName,
    /// DeviceModel and Platform are optional. If both engine keys appear, the later line decides
    /// _engine and version. For example, the line "Platform:Android" sets platform to 1.
    /// </summary>
    bool GetAppNameTestTimePackageNameKey()
    {
        pkgName = "";
        appName = "";
        testTime = "";
        testMode = "";
        deviceModel = "";

        version = "";

        platform = 0;

        StreamReader sr = new StreamReader(dataPath + "/systemInfo");
        while (true)
        {
            string line = sr.ReadLine();
            if (line == null) break;

            if (line.Equals("\n") || line.Equals("") || !line.Contains(":"))
            {
                continue; 
            }
            // Splits on every colon, so a value that holds a colon keeps only its text before the
            // second colon. Lines without a colon are skipped above.
            String[] strArray = Regex.Split(line, ":", RegexOptions.IgnoreCase);
            if (strArray[0].Equals("PackageName"))
            {
                pkgName = strArray[1];
            }
            if (strArray[0].Equals("AppName"))
            {
                appName = strArray[1];
            }
            if (strArray[0].Equals("DeviceModel"))
            {
                deviceModel = strArray[1];
            }
            if (strArray[0].Equals("StartTime"))
            {
                testTime = strArray[1];
            }
            if (strArray[0].Equals("TestMode"))
            {
                testMode = strArray[1];
            }
            if (strArray[0].Equals("UnityVersion"))
            {
                _engine = GameEngine.Unity;
                version = strArray[1];
            }
            if (strArray[0].Equals("UnrealVersion"))
            {
                _engine = GameEngine.Unreal;
                version = strArray[1];
            }
            if (strArray[0].Equals("Platform"))
            {
                if (strArray[1].Equals("Android"))
                    platform = 1;

                if (strArray[1].Equals("WindowsPlayer"))
                    platform = 2;
            } 
        }
        sr.Close();

        if (
            !pkgName.Equals("")
            && !testTime.Equals("")
            && !testMode.Equals("")
            && !version.Equals(""))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Fills the labels from the parsed fields. For example, a duration of 125 seconds becomes "2
    /// min 5 s", and the frame label turns red when the frame count is 0.
    /// </summary>
    void InitData(int data, int screen, string mode)
    {
        int min = (int)duration / 60;
        int sec = (int)duration % 60;
        AppNameText.text = pkgName;

        // StartTime must be a 14-digit year-to-second stamp; any other form makes ParseExact throw
        // out of Setup.
        TestTimeText.text = DateTime.ParseExact(testTime, "yyyyMMddHHmmss", null).ToString("yyyy-MM-dd HH:mm:ss");
        FrameText.text = min + " min " + sec + " s";
        ModeText.text = mode;

        FrameText.color = (frame == 0 ? Color.red : Color.black);
    }

    /// <summary>
    /// Copies the UI references from the sibling ItemAction. When UserManagerImpl.Version is 2 and
    /// TipsPanel is set, it also points the dropdown's template and item label at TipsPanel's
    /// ProjectNamePanel and routes its value changes to ChangeProjectId.
    /// </summary>
    public void OnAwake()
    {
        ItemAction action = GetComponent<ItemAction>();

        AppNameText = action.AppNameText;
        TestTimeText = action.TestTimeText;
        FrameText = action.FrameText;
        ModeText = action.ModeText;
        SendLocalToggle = action.SendLocalToggle;
        SendOnlineToggle = action.SendOnlineToggle;
        ProjectSelect = action.ProjectSelect;
        Submit = action.Submit;

        if (UserManagerImpl.Version == 2)
        {
            if (TipsPanel != null)
            {
                Transform projNameTrans = TipsPanel.transform.Find("ProjectNamePanel");
                Toggle projToggle = projNameTrans.GetComponentInChildren<Toggle>();

                // Clearing the listeners before adding one keeps a repeated OnAwake from
                // registering ChangeProjectId twice.
                ProjectSelect.onValueChanged.RemoveAllListeners();
                ProjectSelect.onValueChanged.AddListener(ChangeProjectId);
                ProjectSelect.template = projNameTrans.GetComponent<RectTransform>();
                ProjectSelect.itemText = projToggle.transform.Find("Item Label").GetComponent<Text>();
            }
        }
    }

    #region SendToLocalServer & SendToWelvanoOnline

    /// <summary>
    /// The early return on an unchanged value makes repeated writes do nothing, including the
    /// toggle writes below if they feed back into this setter.
    /// </summary>
    public bool SendToLocalServer
    {
        get
        {
            return _sendToLocalServer;
        }

        set
        {
            if (_sendToLocalServer == value)
                return;

            // Turning on while the local server is disconnected shows a warning and resets the
            // toggle; the stored flag stays false.
            if (value && !UserManager.Instance.GetComponent<UserManagerImpl>().LocalServer)
            {
                UserManager.Instance.ShowHelpLog(Localization.Instance.Get("Local Server not connected"), UserManager.MessageType.Warning);
                SendLocalToggle.isOn = false;
                return;
            }

            _sendToLocalServer = value;

            if (SendLocalToggle.isOn != value)
                SendLocalToggle.isOn = value;

            // Not debug mode
            if (!WelvanoWebsiteClient.Debug && value && testMode == "Lua")
            {
                UserManager.Instance.ShowHelpLog(Localization.Instance.Get("Lua for online"), UserManager.MessageType.Error);
                SendLocalToggle.isOn = false;
            }
            // Whatever the outcome, the upload count is recalculated after a change.
            DataManager.Instance.GetComponent<DataManagerImpl>().UpdateUploadCount();
        }
    }

    public bool SendToWelvanoOnline
    {
        get
        {
            return _sendToWelvanoOnline;
        }

        set
        {
            if (_sendToWelvanoOnline == value)
                return;

            // Turning on while offline shows a warning and resets the toggle, leaving the flag
            // false.
            if (value && !UserManager.Instance.Online)
            {
                UserManager.Instance.ShowHelpLog(Localization.Instance.Get("Internal not connected"), UserManager.MessageType.Warning);
                SendOnlineToggle.isOn = false;
                return;
            }

            _sendToWelvanoOnline = value;

            if (SendOnlineToggle.isOn != value)
                SendOnlineToggle.isOn = value;

            // Turning online upload on shows the balance of the currently selected project, or the
            // user's balance for a new project.
            if (_sendToWelvanoOnline && UserManager.Instance.Online)
                ShowBalanceLog();

            DataManager.Instance.GetComponent<DataManagerImpl>().UpdateUploadCount();
        }
    }

    #endregion

    #region Setup

    /// <summary>
    /// Order matters here: the entry is destroyed before any UI work if the data is unusable, and
    /// dataType is set before UpdateProjectList, which needs it. Both send flags start false, so
    /// the two false writes stop at their equality check on a first Setup.
    /// </summary>
    public void Setup(string path)
    {
        dataPath = path;

        if (!Directory.Exists(dataPath))
        {
            Destroy(gameObject);
            return;
        }

        if (!File.Exists(dataPath + "/systemInfo"))
        {
            Destroy(gameObject);
            return;
        }

        if (!GetAppNameTestTimePackageNameKey())
        {
            Destroy(gameObject);
            return;
        }


        int durationSec;
        // When frame and duration cannot be read, both become -1.
        if (!SyncDataManager.GetFrameAndDurationInDoneOrLast(dataPath, out frame, out durationSec))
        {
            frame = -1;
            duration = -1;
        }
        else
        {
            duration = durationSec;
        }

        int screenCount = Directory.GetFiles(dataPath, "*.jpg").Length;
        int dataCount = Directory.GetFiles(dataPath, "*.gc").Length;

        InitData(dataCount, screenCount, testMode);

        _dataInfo.dataType = UserManager.Instance.GetProjectTypeByName(testMode);
        UpdateProjectList();

        SendToLocalServer = false;
        SendToWelvanoOnline = false;

        UpdateSubmitState();

        gameObject.SetActive(true);

        // The subscription is made only after all the early Destroy returns, and OnDestroy removes
        // it.
        SyncDataManager.OnUpdateProjectList += UpdateProjectList;
    }

    /// <summary>
    /// Skips unknown data types. Otherwise it rebuilds the options for this type and platform and
    /// preselects the first name that starts with appName. For example, with appName "Demo" and
    /// names ["New", "Demo_Android"], the index is 1; setting the value to 1 changes it and raises
    /// onValueChanged, which calls ChangeProjectId when OnAwake registered that listener.
    /// </summary>
    void UpdateProjectList()
    {
        if (_dataInfo.dataType == -1)
            return;

        int index = SyncDataManager.ProjectDisplayList[_dataInfo.dataType].NameList[platform].FindIndex(x => x.StartsWith(appName, StringComparison.Ordinal));

        ProjectSelect.ClearOptions();
        ProjectSelect.AddOptions(SyncDataManager.ProjectDisplayList[_dataInfo.dataType].NameList[platform]);
        // After ClearOptions the value is already 0, so setting it to 0 raises no onValueChanged:
        // a match at 0, or no match, stores the id of the entry shown by hand (a new project, -1,
        // when the list is empty).
        ProjectSelect.value = (index == -1 ? 0 : index);

        if (index <= 0)
            ChangeProjectId(ProjectSelect.value);
    }

    #endregion

    #region Duration
    /// <summary>
    /// Truncates the stored seconds; returns -1 when the duration was unknown.
    /// </summary>
    public int Duration
    {
        get
        {
            return (int)(this.duration);
        }
    }
    #endregion

    #region Project Select

    /// <summary>
    /// The project id is stored even while the entry is inactive, but the balance message is shown
    /// only for an active entry with online upload on.
    /// </summary>
    public void ChangeProjectId(int value)
    {
        _dataInfo.selectedProjectId = SyncDataManager.GetProjectIdByDisplayIndex(_dataInfo.dataType, platform, value);

        if (!this.gameObject.activeInHierarchy)
            return;

        if (UserManager.Instance.Online && SendToWelvanoOnline)
            ShowBalanceLog();
    }

    /// <summary>
    /// A selectedProjectId of -1 stands for a new project, so the user's own balance is requested
    /// instead of a project's.
    /// </summary>
    void ShowBalanceLog()
    {
        if (_dataInfo.selectedProjectId != -1)
            WelvanoWebsiteClient.GotProjectBalance(_dataInfo.selectedProjectId, OnProjectBalance);
        else
            WelvanoWebsiteClient.GotUserBalance(OnUserBalance);
    }

    /// <summary>
    /// Replies can arrive after online upload was turned off, or after the entry was hidden or the
    /// selection changed. These are dropped, and only a reply for the current project is shown. For
    /// example, a balance of 125 is reported as 2 min 5 s.
    /// </summary>
    void OnProjectBalance(int pid, int balance, string msg)
    {
        if (!SendToWelvanoOnline || !this.gameObject.activeSelf)
            return;

        int min = balance / 60;
        int sec = balance % 60;

        if (pid == -1 || balance == -1)
            UserManager.Instance.ShowHelpLog(Localization.Instance.Get("Cannot Get Balance"), UserManager.MessageType.Error);
        else if (_dataInfo.selectedProjectId == pid)
            UserManager.Instance.ShowHelpLog(String.Format(Localization.Instance.Get("Project Balance Tip"), min, sec), UserManager.MessageType.Error);
    }

    /// <summary>
    /// Same guards as OnProjectBalance, but with no project id check, since a new project has no id
    /// to match.
    /// </summary>
    void OnUserBalance(int pid, int balance, string msg)
    {
        if (!SendToWelvanoOnline || !this.gameObject.activeSelf)
            return;

        int min = balance / 60;
        int sec = balance % 60;

        if (balance == -1)
            UserManager.Instance.ShowHelpLog(Localization.Instance.Get("Cannot Get Balance"), UserManager.MessageType.Error);
        else
            UserManager.Instance.ShowHelpLog(String.Format(Localization.Instance.Get("New Project Balance Tip"), min, sec), UserManager.MessageType.Error);
    }

    public int ProjectId
    {
        get
        {
            return _dataInfo.selectedProjectId;
        }
    }
    #endregion

    /// <summary>
    /// Closes any open dropdown list and detaches from the project-list event, so a destroyed entry
    /// is not called back.
    /// </summary>
    void OnDestroy()
    {
        ProjectSelect.Hide();
        SyncDataManager.OnUpdateProjectList -= UpdateProjectList;
    }

    #region UI Listener
    /// <summary>
    /// Submit is enabled only while at least one upload target is on.
    /// </summary>
    public void UpdateSubmitState()
    {
        if (Submit != null)
        {
            if (!SendToWelvanoOnline && !SendToLocalServer)
            {
                Submit.interactable = false;
            }
            else
            {
                Submit.interactable = true;
            }
        }
    }
    #endregion

    #region Button Listener

    /// <summary>
    /// Hide runs first, which also clears the panel's listeners before the files are sent.
    /// </summary>
    public void OnSubmitOK()
    {
        NoticePanel.Instance.Hide();
        DataManager.Instance.SendFiles(GetComponent<ItemAction>());
    }

    public void OnSubmitCancel()
    {
        NoticePanel.Instance.Hide();
    }

    /// <summary>
    /// BtnListener of submit
    /// </summary>
    public void SubmitData()
    {
        // The balance check and confirmation apply only to Unity captures going online. Balance
        // and duration are both in seconds: a balance of 100 against a duration of 125 is refused,
        // and so is any balance of 0 or less. A new project has owner true, so it gets the
        // user-balance message.
        if (SendToWelvanoOnline && _engine == GameEngine.Unity)
        {
            int balance = -1;
            bool owner = true;

            // Any exception while reading the project or profile balance is reported as an
            // unavailable balance, and nothing is sent.
            try
            {
                if (ProjectId != -1)
                {
                    var targetProj = SyncDataManager.GetProjectInfoByProjectId(ProjectId);
                    balance = targetProj.Balance;
                    owner = targetProj.UserId == WelvanoWebsiteClient.userProfile.UserId;
                }
                else
                {
                    balance = WelvanoWebsiteClient.userProfile.Balance;
                }

                if (balance < duration || balance <= 0)
                {
                    if (owner)
                        UserManager.Instance.ShowHelpLog(Localization.Instance.Get("User Balance Not Enough"), UserManager.MessageType.Error);
                    else
                        UserManager.Instance.ShowHelpLog(Localization.Instance.Get("Project Balance Not Enough"), UserManager.MessageType.Error);
                    return;
                }
            }
            catch (Exception)
            {
                UserManager.Instance.ShowHelpLog(Localization.Instance.Get("Cannot Get Balance"), UserManager.MessageType.Error);
                return;
            }

            // When the panel exists, sending waits for OnSubmitOK. The float duration / 60 fills
            // the tip, so 125 seconds appears as about 2.08. Without the panel, execution falls
            // through and sends directly.
            if (NoticePanel.Instance != null)
            {
                NoticePanel.Instance.Show(
                    String.Format(Localization.Instance.Get("Balance Reduce Tip"), duration / 60), 
                    Localization.Instance.Get("OK"), 
                    Localization.Instance.Get("Cancel"), 
                    OnSubmitOK, OnSubmitCancel);
                return;
            }
        }

        // Local-only uploads and captures from other engines send right away, without a balance
        // check.
        DataManager.Instance.SendFiles(GetComponent<ItemAction>());
    }

    private void OnButonClick()
    {
    }

    /// <summary>
    /// Recursively deletes the capture folder, then asks DataManager to refresh.
    /// </summary>
    public void ClearData()
    {
        Directory.Delete(dataPath, true);

        DataManager.Instance.Refreash();
    }
    #endregion


}
