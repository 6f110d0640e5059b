/*
 * Forwards each item row's members to an implementation chosen in Awake. That implementation is an
 * IItemAction already on the same object, or else a newly added ItemActionImpl, and its OnAwake
 * runs at once. The public fields hold the row's UI, which the scene wires on the template before
 * any copy wakes. Every property and method calls the member of the same name on that
 * implementation.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One session row of the item prefab: it holds the row's UI references that ItemActionImpl
/// copies, and hands every call on to the IItemAction on the same object.
/// </summary>
public class ItemAction : MonoBehaviour
{
    /// <summary>
    /// The contract an implementation fills. The toggles write the two Send flags, the dropdown
    /// calls ChangeProjectId, and the buttons call SubmitData and ClearData.
    /// </summary>
    public interface IItemAction
    {
        void OnAwake();
        bool SendToLocalServer { get; set; }
        bool SendToWelvanoOnline { get; set; }
        string pkgName { get; }
        string testTime { get; }
        string testMode { get; }
        string deviceModel { get; }
        string dataPath { get; }
        int Duration { get; }
        int ProjectId { get; }
        void Setup(string path);
        void ChangeProjectId(int value);
        void UpdateSubmitState();
        void OnSubmitOK();
        void OnSubmitCancel();
        void SubmitData();
        void ClearData();
    }

    public Text AppNameText;
    public Text TestTimeText;
    public Text FrameText;
    public Text ModeText;
    public Toggle SendLocalToggle;
    public Toggle SendOnlineToggle;
    public Dropdown ProjectSelect;
    public Button Submit;

    /// <summary>
    /// Null until Awake runs, so no member can be used on a row that has never been active.
    /// </summary>
    IItemAction _impl;

    void Awake()
    {
        _impl = GetComponent<IItemAction>() ?? gameObject.AddComponent<ItemActionImpl>();
        // Runs in the same Awake that picks the implementation, so the implementation's own setup
        // happens before any listener reaches it.
        _impl.OnAwake();
    }

    public bool SendToLocalServer
    {
        get => _impl.SendToLocalServer;
        set => _impl.SendToLocalServer = value;
    }

    public bool SendToWelvanoOnline
    {
        get => _impl.SendToWelvanoOnline;
        set => _impl.SendToWelvanoOnline = value;
    }

    public string pkgName => _impl.pkgName;
    public string testTime => _impl.testTime;
    public string testMode => _impl.testMode;
    public string deviceModel => _impl.deviceModel;
    public string dataPath => _impl.dataPath;
    public int Duration => _impl.Duration;
    public int ProjectId => _impl.ProjectId;
    public void Setup(string path) => _impl.Setup(path);
    public void ChangeProjectId(int value) => _impl.ChangeProjectId(value);
    public void UpdateSubmitState() => _impl.UpdateSubmitState();
    public void OnSubmitOK() => _impl.OnSubmitOK();
    public void OnSubmitCancel() => _impl.OnSubmitCancel();
    public void SubmitData() => _impl.SubmitData();
    public void ClearData() => _impl.ClearData();
}
