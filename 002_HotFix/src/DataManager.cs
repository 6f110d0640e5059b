/*
 * Forwards the data screen's calls to an implementation chosen when the object wakes. Awake sets
 * the static Instance and takes an IDataManager already on the same object, or else adds a
 * DataManagerImpl. Unity's Start and Update reach OnStart and OnUpdate through it, and every
 * public member calls the same member on that implementation. Nothing can be called before Awake,
 * because until then _impl is null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The data screen's component that the scene wires: it holds the UI references that
/// DataManagerImpl copies, and hands every call on to the IDataManager on the same object.
/// </summary>
public class DataManager : MonoBehaviour
{
    /// <summary>
    /// The contract an implementation fills. Each member matches a public DataManager member of the
    /// same name, plus OnStart and OnUpdate, which are driven by Unity's Start and Update.
    /// </summary>
    public interface IDataManager
    {
        void OnStart();
        void OnUpdate();
        void SwitchVersion(bool debug);
        void Refreash();
        void SendFiles(ItemAction item);
        void TrySubmitBatchedAsync(Action<bool> ac);
        void SendFilesBatched();
        void InitDropdownTemplate(GameObject go);
        List<string> GetTips();
        void UpdateUploadCount();
        void GetAdsAsync(Action<Texture2D> action);
        void GetAdsGroupAsync(Action<List<Texture2D>, List<string>> action);
        int GetUserBalanceS();
        int GetUploadCount();
        HashSet<string> GetBalanceLackProj();
        Dictionary<string, int> GetUploadProfile();
        bool TestConnection(bool useConfigIp);
        void DoSocketTest();
        void DoSocketTestAsync(Action<bool> cb);
        void AddToMainThreadCallback(Action ac);
    }

    /// <summary>
    /// Set in Awake, so it is null until a DataManager wakes, and if several wake, the one that
    /// woke last is kept.
    /// </summary>
    public static DataManager Instance;

    /// <summary>
    /// The scene assigns these references before the object is activated, so they are already in
    /// place when the implementation starts.
    /// </summary>
    public GameObject ItemPrefab;
    public GameObject ItemPanel;
    public InputField ipText;
    public Image colorFlag;
    public GameObject ProcessPanel;
    public Slider progress;
    public Text version;

    IDataManager _impl;

    void Awake()
    {
        Instance = this;
        // An implementation that is already on the object takes precedence, so a different one can
        // be put in place before activation. Otherwise a DataManagerImpl is added.
        _impl = GetComponent<IDataManager>() ?? gameObject.AddComponent<DataManagerImpl>();
    }

    void Start() => _impl.OnStart();
    void Update() => _impl.OnUpdate();
    public void SwitchVersion(bool debug) => _impl.SwitchVersion(debug);
    public void Refreash() => _impl.Refreash();
    public void SendFiles(ItemAction item) => _impl.SendFiles(item);
    public void TrySubmitBatchedAsync(Action<bool> ac) => _impl.TrySubmitBatchedAsync(ac);
    public void SendFilesBatched() => _impl.SendFilesBatched();
    public void InitDropdownTemplate(GameObject go) => _impl.InitDropdownTemplate(go);
    public List<string> GetTips() => _impl.GetTips();
    public void UpdateUploadCount() => _impl.UpdateUploadCount();
    public void GetAdsAsync(Action<Texture2D> action) => _impl.GetAdsAsync(action);
    public void GetAdsGroupAsync(Action<List<Texture2D>, List<string>> action) => _impl.GetAdsGroupAsync(action);
    public int GetUserBalanceS() => _impl.GetUserBalanceS();
    public int GetUploadCount() => _impl.GetUploadCount();
    public HashSet<string> GetBalanceLackProj() => _impl.GetBalanceLackProj();
    public Dictionary<string, int> GetUploadProfile() => _impl.GetUploadProfile();
    public bool TestConnection(bool useConfigIp) => _impl.TestConnection(useConfigIp);
    public void DoSocketTest() => _impl.DoSocketTest();
    public void DoSocketTestAsync(Action<bool> cb) => _impl.DoSocketTestAsync(cb);
    public void AddToMainThreadCallback(Action ac) => _impl.AddToMainThreadCallback(ac);
}
