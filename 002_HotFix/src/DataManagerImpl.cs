/*
 * Manages recorded profiling sessions stored on disk and uploads them to a local server, an online
 * service, or both, while showing progress in the UI. OnStart copies the UI references from the
 * sibling DataManager, resolves and creates the data-center folders, and restores the last working
 * server IP. OnStart must run before Refreash or any send, because it sets the root path they use.
 * Refreash turns each session folder into an item row. The send methods check the rows, then start
 * coroutines that zip each folder, push it to each chosen target, and delete it after success. The
 * shared uploading field links those coroutines to OnUpdate, which moves the progress slider and
 * runs callbacks queued by background socket-test threads.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using HotFix;
using System;
using System.Collections.Generic;
using WELVANOCore.Util.NetWork;
using System.Threading;

using WELVANOLocal;
using WELVANOLib.Editor.NetWork;
using UnityEngine.UI;
using WELVANO.Core;

/// <summary>
/// RequireComponent guarantees that the DataManager read in OnStart exists on the same GameObject.
/// </summary>
[RequireComponent(typeof(DataManager))]
class DataManagerImpl : MonoBehaviour, DataManager.IDataManager
{

    #region>> Path Define

    string dataCenterPath    = "";       //数据折叠目录

    /// <summary>
    /// These suffixes start with "/", so they are appended straight to dataCenterPath with no
    /// separator added.
    /// </summary>
    string profileData   = "/ProfileData";
    string configData   = "/ConfigData";
    /// <summary>
    /// Holds the last IP that passed a connection test, stored on the file's first line.
    /// </summary>
    string configFileName  = "/WELVANOServer.config";

    static int totalFiles = 0;
    static int zipped = 0;
    static bool useZip = false;

    string[] GetPackageDataPaths()
    {
        // Every subfolder of ProfileData is treated as one recorded session. Refreash skips any
        // folder that has no systemInfo file.
        return Directory.GetDirectories(dataCenterPath + profileData + "/");
    }

    /// <summary>
    /// Returns false as soon as the root, ProfileData or ConfigData folder is missing, so one
    /// missing folder is enough to fail the check.
    /// </summary>
    bool CheckDataCenterPath()
    {
        // check main
        if (!Directory.Exists(dataCenterPath))
        {
            return false;
        }

        // check sub
        if (!Directory.Exists(dataCenterPath + profileData))
        {
            return false;
        }
        if (!Directory.Exists(dataCenterPath + configData))
        {
            return false;
        }

        return true;
    }

    void GetDataCenterPath()
    {
        // The Android path comes from external storage through the Java Environment class,
        // resolved to its canonical form.
        if (Application.platform == RuntimePlatform.Android)
        {
            try
            {
                AndroidJavaClass androidClass = new AndroidJavaClass("android.os.Environment");
                AndroidJavaObject exDirectory = androidClass.CallStatic<AndroidJavaObject>("getExternalStorageDirectory");

                dataCenterPath = exDirectory.Call<string>("getCanonicalPath");
            }
            catch (Exception e)
            {
                // If the lookup fails, the path becomes "/WELVANO-DataCenter".
                dataCenterPath = "";
                Debug.LogError("Get DataCenterPath failed ! : " + e.Message + "; " + e.StackTrace + ";" + e.ToString());
            }
        }
        // On Windows the root is "C:", which gives "C:/WELVANO-DataCenter". On other platforms the
        // prefix stays empty, so the root is "/WELVANO-DataCenter".
        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            dataCenterPath = "C:";
        }



        dataCenterPath = dataCenterPath + "/WELVANO-DataCenter";
        Debug.Log(dataCenterPath);

        // A missing root or subfolder is created; CreateDirectory leaves existing ones as they are.
        if (!CheckDataCenterPath())
        {
            Directory.CreateDirectory(dataCenterPath);
            Directory.CreateDirectory(dataCenterPath + profileData);
            Directory.CreateDirectory(dataCenterPath + configData);
        }

    }
    #endregion

    #region>> Sending Files

    /// <summary>
    /// Non-null only while a single or batched send runs. OnUpdate reads it every frame to drive
    /// the slider, and null means idle.
    /// </summary>
    UploadingInfo uploading       = null;

    /// <summary>
    /// Runs the items strictly one after another and stops at the first item whose upload fails;
    /// later items are not attempted.
    /// </summary>
    IEnumerator SendMultipleFile(List<ItemAction> items)
    {
        uploading = new UploadingInfo();
        uploading.Success = true;
        uploading.TotalData = items.Count;
        uploading.CurrentData = 0;
        uploading.CurrentPercent = 0f;

        // Keeps the screen awake for the whole upload, and the system setting is restored once the
        // loop ends.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        yield return new WaitForSeconds(2f);
        for (int i = 0; i < items.Count; i++)
        {
            // The online submit info is cleared before and after each item so one item's reported
            // percent doesn't carry into the next.
            WelvanoWebsiteClient.gotDataSubmitInfo.Clear();
            yield return StartCoroutine(UploadOne(uploading, items[i]));
            uploading.CurrentData++;
            WelvanoWebsiteClient.gotDataSubmitInfo.Clear();

            if (!uploading.Success)
                break;
        }
        uploading = null;
        Screen.sleepTimeout = SleepTimeout.SystemSetting;

        // Rebuilds the item list, so session folders deleted after a successful upload drop out of
        // it.
        DataManager.Instance.Refreash();
    }

    /// <summary>
    /// Same flow as the batch version with a total of 1. For Version 1 it fires the "switch"
    /// trigger again when done, pairing with the trigger fired in SendFiles.
    /// </summary>
    IEnumerator SendSingleFile(ItemAction item)
    {
        WelvanoWebsiteClient.gotDataSubmitInfo.Clear();
        uploading = new UploadingInfo();
        uploading.Success = true;
        uploading.TotalData = 1;
        uploading.CurrentData = 0;
        uploading.CurrentPercent = 0f;


        Screen.sleepTimeout = SleepTimeout.NeverSleep;

        yield return new WaitForSeconds(2f);

        yield return StartCoroutine(UploadOne(uploading, item));

        uploading = null;
        
        Screen.sleepTimeout = SleepTimeout.SystemSetting;

        if (UserManagerImpl.Version == 1)
        {
            ProcessPanel.GetComponent<Animator>().SetTrigger("switch");
        }


        WelvanoWebsiteClient.gotDataSubmitInfo.Clear();
        DataManager.Instance.Refreash();
    }

    /// <summary>
    /// Progress state for one send run. CurrentData counts finished items and CurrentPercent is the
    /// fraction of the current item, from 0 to 1.
    /// </summary>
    class UploadingInfo
    {
        public int TotalData;
        public int CurrentData;
        public SyncDataManager.FinishType Finish;
        public bool Success;
        public Client LocalClient;
        public ZipFileHelper ZipHelper;
        public float CurrentPercent;
        /// <summary>
        /// For example, with 3 items, 1 finished and the current one at 0.5, this gives (1 + 0.5) /
        /// 3 = 0.5.
        /// </summary>
        public float TotalPercent { get { return (CurrentData + CurrentPercent) / TotalData; } }
    }

    /// <summary>
    /// Zips one session folder, uploads the zip to each chosen target, and deletes the zip and
    /// folder if every step succeeded. Zipping fills the first half of CurrentPercent and the
    /// uploads fill the rest.
    /// </summary>
    IEnumerator UploadOne(UploadingInfo uploading, ItemAction item)
    {
        uploading.CurrentPercent = 0f;

        string pkgName = item.pkgName;
        string testTime = item.testTime;
        // Spaces are removed from the device model, so "Model X" becomes "ModelX" in the remote
        // file name.
        string device = item.deviceModel.Replace(" ", "");
        string testMode = item.testMode;
       
        float startTime = Time.realtimeSinceStartup;

        uploading.ZipHelper = new ZipFileHelper(item.dataPath);
        // Returning here fails the item, and the batch stops.
        if(!uploading.ZipHelper.Do())
        {
            Debug.LogError("ZipFileHelper.Do failed");
            uploading.Success = false;
            UserManager.Instance.ShowHelpLog(Localization.Instance.Get("Failed to send, try again"), UserManager.MessageType.Error);
            yield break;
        }            

        Debug.Log("Zipping...");

        // Polls the zip progress each frame and maps it onto the range 0 to 0.5.
        while (Mathf.Abs(uploading.ZipHelper.Progress - 1f) > float.Epsilon)
        {
            uploading.CurrentPercent = 0.5f * uploading.ZipHelper.Progress;
            yield return null;
        }
        
        // The upload half is split between targets. With both targets, local covers 0.5 to 0.75
        // and online covers 0.75 to 1.0. With one target, that target covers 0.5 to 1.0.
        float leftWeight = 0.5f;
        if (item.SendToLocalServer && item.SendToWelvanoOnline)
            leftWeight = 0.25f;

        yield return new WaitForSeconds(1f);

        string zipPath = item.dataPath + ".zip";
        float duration = Time.realtimeSinceStartup - startTime;
        Debug.Log("Zip finished in " + duration.ToString("F") + " sec");

        startTime = Time.realtimeSinceStartup;

        //localServer  
        if (item.SendToLocalServer)
        {
            // The remote name has the form testMode/device-pkgName-testTime.zip.
            uploading.LocalClient = LogSendController.AddTaskToSend(zipPath, testMode + "/" + device + "-" + pkgName + "-" + testTime + ".zip");

            // Leaving here skips the cleanup below; the item fails and the batch stops.
            if(uploading.LocalClient == null)
            {
                Debug.LogError("LogSendController.AddTaskToSend failed");
                uploading.Success = false;
                UserManager.Instance.ShowHelpLog(Localization.Instance.Get("Failed to send, try again"), UserManager.MessageType.Error);
                yield break;
            }
            
            Debug.Log("Sending to local...");

            // Maps local progress onto 0.5 + leftWeight * progress. A reported failure marks the
            // item failed and leaves the loop, and the online step is then skipped.
            while (Mathf.Abs(uploading.LocalClient.Progress - 1f) > float.Epsilon)
            {
                uploading.CurrentPercent = 0.5f + leftWeight * uploading.LocalClient.Progress;
                if (uploading.LocalClient.Failed)
                {
                    Debug.Log("failed to send to local ...");
                    uploading.Success = false;
                    break;
                }
                yield return null;
            }
            duration = Time.realtimeSinceStartup - startTime;
            Debug.Log("Send to local finished in " + duration.ToString("F") + " sec");

            yield return new WaitForSeconds(2f);
        }

        startTime = Time.realtimeSinceStartup;
        //welvano online, only when the local send did not fail
        if (item.SendToWelvanoOnline && uploading.Success)
        {
            Debug.Log("Sending to online...");
            // Rezip is true only when UploadScreen has a value and that value is false; when it
            // has no value, rezip is false.
            bool rezip = WelvanoWebsiteClient.UploadScreen.HasValue && !WelvanoWebsiteClient.UploadScreen.Value;
            SyncDataManager.AddTask(item.dataPath, item.ProjectId, rezip);
            // Waits until the sync queue is empty and the uploader reports the Finish state.
            while (SyncDataManager.TaskCount > 0 || SyncDataManager.State != SyncDataManager.UploadState.Finish)
            {
                // Math.Max clamps a negative lastPercent to 0. With both targets and lastPercent
                // 0.4, this gives 1 - 0.25 + 0.25 * 0.4 = 0.85.
                uploading.CurrentPercent = 1f - leftWeight + leftWeight * Math.Max(0f, WelvanoWebsiteClient.gotDataSubmitInfo.lastPercent);
                yield return null;
            }

            uploading.Finish = SyncDataManager.Finish;

            if (SyncDataManager.Finish != SyncDataManager.FinishType.Success)
            {
                // A failed online sync pushes the item's progress to full before it is marked
                // failed.
                uploading.CurrentPercent = 1f;
                uploading.Success = false;
                if (uploading.Finish == SyncDataManager.FinishType.BalanceNoEnough)
                    UserManager.Instance.GetComponent<UserManagerImpl>().ShowLogPanel(Localization.Instance.Get("User Balance Not Enough"));
            }


            duration = Time.realtimeSinceStartup - startTime;
            Debug.Log("Send to online finished in " + duration.ToString("F") + " sec");  
        }

        

        yield return new WaitForSeconds(2f);
        // After success the zip is always removed. The source folder is kept when the client is in
        // Debug mode.
        if (uploading.Success)
        {
            File.Delete(zipPath);
            if(!WelvanoWebsiteClient.Debug)
                Directory.Delete(item.dataPath, true); 

            UserManager.Instance.ShowHelpLog("", UserManager.MessageType.Success);
        }
        else
        {
            Debug.LogError("Failed to send, please check network.");
            // When online was requested and the local step did not fail, the message comes from
            // the sync status. It is shown only when CheckSynced returns true. Every other failure
            // gets the generic retry message.
            if (item.SendToWelvanoOnline && !(item.SendToLocalServer && uploading.LocalClient.Failed))
            {
                SyncDataManager.FinishType error = SyncDataManager.FinishType.Unset;
                bool synced = SyncDataManager.CheckSynced(item.dataPath,out error);
                if (synced)
                    UserManager.Instance.ShowHelpLog(Localization.Instance.Get("Failed to send:") + error, UserManager.MessageType.Error);
            }
            else
                UserManager.Instance.ShowHelpLog(Localization.Instance.Get("Failed to send, try again"), UserManager.MessageType.Error);
        } 
        yield return new WaitForSeconds(2f);
    }

    #endregion

    #region>> Local Server

    string savedIP = "";

    bool GetSavedIP()
    {
        string configFile = dataCenterPath + configData + configFileName;

        if (File.Exists(configFile))
        {
            string[] texts = File.ReadAllLines(configFile);
            if (texts.Length > 0 && texts[0].Split(new char[] { '.' }).Length == 4)
            {
                savedIP = texts[0];
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// CreateText replaces any earlier file, so only the latest IP is kept. Any exception while
    /// writing returns false.
    /// </summary>
    bool SetSavedIP(string ip)
    {
        string configFile = dataCenterPath + configData + configFileName;

        try
        {
            StreamWriter sw = File.CreateText(configFile);
            sw.WriteLine(ip);
            sw.Close();
        }
        catch (Exception)
        {
            Debug.LogError("Set Saved IP failed !");
            return false;
        }

        return true;
    }
    #endregion

    #region>> Debug Version


    /// <summary>
    /// Debug mode colours the version label red; otherwise it is yellow.
    /// </summary>
    public void SwitchVersion(bool debug)
    {
        WelvanoWebsiteClient.Debug = debug;
        version.color = debug ? new Color(1f, 0f, 0f) : new Color(1f, 1f, 0f);
    }
    #endregion

    #region>> UI

    public GameObject ItemPrefab;
    public GameObject ItemPanel;
    public InputField ipText;
    public Image colorFlag;
    public GameObject ProcessPanel;
    public Slider progress;
    public Text version;

    /// <summary>
    /// Destroy is deferred until the end of the frame, so childCount stays fixed while the old rows
    /// are cleared. New rows are then built only for folders that contain a systemInfo file.
    /// </summary>
    public void Refreash()
    {
        for (int i = 0; i < ItemPanel.transform.childCount; i++)
        {
            GameObject.Destroy(ItemPanel.transform.GetChild(i).gameObject);
        }

        string[] paths = GetPackageDataPaths();
        if (paths.Length == 0)
        {
            Debug.Log("Data not found !");
        }
        foreach (string path in paths)
        {
            if (!File.Exists(path + "/systemInfo")) continue;
            GameObject item = GameObject.Instantiate(ItemPrefab);
            item.SetActive(false);
            item.transform.SetParent(ItemPanel.transform, false);
            item.GetComponent<ItemAction>().Setup(path);
            // For Unreal in Version 1, the first child under Operation2 is hidden on every new
            // row.
            if (UserManagerImpl.Unreal && UserManagerImpl.Version == 1)
            {
                item.transform.FindChild("Operation2").GetChild(0).gameObject.SetActive(false);
            }
        }
        SyncDataManager.UpdateGotProject();
        // The count is reset here and recomputed only when UpdateUploadCount runs.
        _uploadCount = 0;
    }

    /// <summary>
    /// The local check runs a synchronous socket test against the configured IP on the calling
    /// thread. The online check reads UserManager's Online flag. Each failure shows its own panel.
    /// </summary>
    bool CheckNetwork(bool local, bool online)
    {
        if (local && !TestConnection(true))
        {
            UserManager.Instance.GetComponent<UserManagerImpl>().ShowLogPanel(Localization.Instance.Get("Local Server not connected"));
            return false;
        }
        if (online && !UserManager.Instance.Online)
        {
            UserManager.Instance.GetComponent<UserManagerImpl>().ShowLogPanel(Localization.Instance.Get("Internal not connected"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// An item with neither target selected is rejected silently. A missing data folder shows a
    /// warning.
    /// </summary>
    bool CheckSendPrepare(ItemAction item)
    {

        if (!item.SendToLocalServer && !item.SendToWelvanoOnline)
            return false;



        if (!Directory.Exists(item.dataPath))
        {
            UserManager.Instance.ShowHelpLog(Localization.Instance.Get("Data not found"), UserManager.MessageType.Warn);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Runs the preparation check, then the network check, before starting the coroutine, so
    /// nothing is shown or sent if either fails.
    /// </summary>
    public void SendFiles(ItemAction item)
    {
        if (!CheckSendPrepare(item))
            return;

        if (!CheckNetwork(item.SendToLocalServer, item.SendToWelvanoOnline))
            return;

        if (UserManagerImpl.Version == 1)
        {
            ProcessPanel.GetComponent<Animator>().SetTrigger("switch");
        }

        StartCoroutine(SendSingleFile(item));
    }

    /// <summary>
    /// The socket test runs only when at least one row targets the local server. Its result reaches
    /// the callback later, through OnUpdate on the main thread. Otherwise the callback runs at once
    /// with true, and the online state is not checked here.
    /// </summary>
    public void TrySubmitBatchedAsync(Action<bool> ac)
    {
        bool hasLocal = false;
        for (int i = 0; i < ItemPanel.transform.childCount; i++)
        {
            ItemAction item = ItemPanel.transform.GetChild(i).gameObject.GetComponent<ItemAction>();
            if (item != null && item.SendToLocalServer)
            {
                hasLocal = true;
                break;
            }
        }
        if (hasLocal)
            DoSocketTestAsync(x =>
            {
                if (!x)
                    UserManager.Instance.GetComponent<UserManagerImpl>().ShowLogPanel(Localization.Instance.Get("Local Server not connected"));
                ac(x);
            });
        else
            ac(true);
    }

    /// <summary>
    /// Rows with no target are skipped. If any selected row fails CheckSendPrepare, the whole batch
    /// is abandoned before anything is sent. The network check then uses the combined flags of all
    /// selected rows.
    /// </summary>
    public void SendFilesBatched()
    {
        
        bool local = false;
        bool online = false;
        List<ItemAction> items = new List<ItemAction>();
        for (int i = 0; i < ItemPanel.transform.childCount; i++)
        {
            ItemAction item = ItemPanel.transform.GetChild(i).gameObject.GetComponent<ItemAction>();
            if (item != null)
            {
                if (item.SendToLocalServer || item.SendToWelvanoOnline)
                {
                    if (!CheckSendPrepare(item))
                        return;

                    if (item.SendToLocalServer)
                        local = true;
                    if (item.SendToWelvanoOnline)
                        online = true;

                    items.Add(item);
                }
            }
        }

        if(!CheckNetwork(local,online))
            return;

        ProcessPanel.SetActive(true);
        StartCoroutine(SendMultipleFile(items));
    }

    /// <summary>
    /// Stores the given object in a static on ItemActionImpl, so every row shares the same tips
    /// panel.
    /// </summary>
    public void InitDropdownTemplate(GameObject go)
    {
        ItemActionImpl.TipsPanel = go;
    }

    /// <summary>
    /// Reads the localized keys "Uploading Tip 1" to "Uploading Tip 4" and drops any entry that is
    /// a single space.
    /// </summary>
    public List<string> GetTips()
    {
        List<string> tips = new List<string>();
        for (int i = 1; i <= 4; i++)
        {
            string tip = Localization.Instance.Get("Uploading Tip " + i);
            if (tip != " ")
                tips.Add(tip);
        }
        return tips;
    }
    int _uploadCount = 0;
    public void UpdateUploadCount()
    {
        _uploadCount = 0;

        for (int i = 0; i < ItemPanel.transform.childCount; i++)
        {
            ItemAction item = ItemPanel.transform.GetChild(i).gameObject.GetComponent<ItemAction>();
            if (item != null)
            {
                if (item.SendToWelvanoOnline || item.SendToLocalServer)
                {
                    _uploadCount++;
                }

            }
        }

    }

    public void GetAdsAsync(Action<Texture2D> action)
    {
        if (action == null)
            return;

        StartCoroutine(LoadAdsToTexture2D(action));
    }

    public void GetAdsGroupAsync(Action<List<Texture2D>, List<string>> action)
    {
        if (action == null)
            return;

        StartCoroutine(LoadAdsGroup(action));

    }

    /// <summary>
    /// If the config request fails, the callback is never invoked. Parse exceptions are swallowed
    /// and leave the lists empty, which also means no callback.
    /// </summary>
    IEnumerator LoadAdsGroup(Action<List<Texture2D>, List<string>> action)
    {
        string configUrl = UserManager.Instance.GetComponent<UserManagerImpl>().GetUrl(UserManagerImpl.UrlType.AdsConfig);
        WWW www = new WWW(configUrl);
        yield return www;
        if (!string.IsNullOrEmpty(www.error))
        {
            yield break;
        }
        List<string> urls = new List<string>();
        List<Texture2D> images = new List<Texture2D>();
        List<WWW> configImageWWWs = new List<WWW>();
        List<string> configUrls = new List<string>();
        try
        {
            JSONValue jo = JSONParser.SimpleParse(www.text);
            if (!jo.IsNull() && jo.ContainsKey("data"))
            {
                List<JSONValue> datas = jo["data"].AsList();
                for (int i = 0; i < datas.Count; i++)
                {
                    configUrls.Add(datas[i]["url"].AsString());
                    // All image requests start here in parallel and are awaited in order below.
                    // configUrls and configImageWWWs grow in step, so index i refers to the same
                    // entry in both.
                    configImageWWWs.Add(new WWW(datas[i]["image"].AsString()));
                }
            }
        }
        catch(Exception)
        {

        }

        for (int i = 0; i < configImageWWWs.Count; i++)
        {
            WWW imageWWW = configImageWWWs[i];
            yield return imageWWW;
            // A failed image is skipped together with its link, which keeps images[k] matched with
            // urls[k].
            if (!string.IsNullOrEmpty(imageWWW.error))
            {
                continue;
            }
            Texture2D tex = imageWWW.texture;
            tex.wrapMode = TextureWrapMode.Repeat;
            images.Add(tex);
            urls.Add(configUrls[i]);
        }
        if (images.Count > 0)
        {
            action.Invoke(images, urls);
        }
    }

    IEnumerator LoadAdsToTexture2D(Action<Texture2D> action)
    {
        string imageUrl = UserManager.Instance.GetComponent<UserManagerImpl>().GetUrl(UserManagerImpl.UrlType.AdsImage);
        string imageName = Path.GetFileName(imageUrl);
        string localImagePath = Application.persistentDataPath + "/Ads/" + imageName;
        bool localCache = File.Exists(localImagePath);
        if (localCache)
        {
            imageUrl = "file:///" + localImagePath;
        }

        Debug.Log("Load Ads from: " + imageUrl);
        WWW www = new WWW(imageUrl);
        yield return www;
        if (string.IsNullOrEmpty(www.error))
        {
            
            if (!localCache)
            {
                string dir = Path.GetDirectoryName(localImagePath);
                if(!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                File.WriteAllBytes(localImagePath, www.bytes);
            }
            action.Invoke(www.texture);

        }
    }


    /// <summary>
    /// Returns 0 when no user profile is loaded.
    /// </summary>
    public int GetUserBalanceS()
    {
        return WelvanoWebsiteClient.userProfile == null ? 0 : WelvanoWebsiteClient.userProfile.Balance;
    }

    public int GetUploadCount()
    {
        return _uploadCount;
    }

    /// <summary>
    /// Groups the online-bound rows by the user who pays. New projects (ProjectId -1) are charged
    /// to the logged-in user and existing ones to their project's owner. Each group keeps the
    /// lowest balance seen and the total Duration. If the total exceeds the balance, every project
    /// in that group is reported. For example, a balance of 100 with rows of 60 and 50 gives 110
    /// &gt; 100, so both are listed.
    /// </summary>
    public HashSet<string> GetBalanceLackProj()
    {
        HashSet<string> lack = new HashSet<string>();
        Dictionary<int, int> userBalanceMap = new Dictionary<int, int>();
        Dictionary<int, int> userDurationMap = new Dictionary<int, int>();
        Dictionary<int, List<int>> userProjIdsMap = new Dictionary<int, List<int>>();

        for (int i = 0; i < ItemPanel.transform.childCount; i++)
        {
            ItemAction item = ItemPanel.transform.GetChild(i).gameObject.GetComponent<ItemAction>();
            if (item != null)
            {
                if (item.SendToWelvanoOnline)
                {
                    // A new-project row is skipped when no user profile is loaded.
                    if (item.ProjectId == -1 && WelvanoWebsiteClient.userProfile != null)
                    {
                        if (!userProjIdsMap.ContainsKey(WelvanoWebsiteClient.userProfile.UserId))
                        {
                            userProjIdsMap.Add(WelvanoWebsiteClient.userProfile.UserId, new List<int>());
                            userBalanceMap.Add(WelvanoWebsiteClient.userProfile.UserId, WelvanoWebsiteClient.userProfile.Balance);
                            userDurationMap.Add(WelvanoWebsiteClient.userProfile.UserId, 0);
                        }

                        userDurationMap[WelvanoWebsiteClient.userProfile.UserId] += (item.GetComponent<ItemActionImpl>()).Duration;
                        userProjIdsMap[WelvanoWebsiteClient.userProfile.UserId].Add(-1);
                    }
                    else if(item.ProjectId != -1)
                    {
                        SyncDataManager.ProjectInfo projInfo = SyncDataManager.GetProjectInfoByProjectId(item.ProjectId);
                        if (!userProjIdsMap.ContainsKey(projInfo.UserId))
                        {
                            userProjIdsMap.Add(projInfo.UserId, new List<int>());
                            userBalanceMap.Add(projInfo.UserId, projInfo.Balance);
                            userDurationMap.Add(projInfo.UserId, 0);
                        }

                        userDurationMap[projInfo.UserId] += item.GetComponent<ItemActionImpl>().Duration;
                        userProjIdsMap[projInfo.UserId].Add(item.ProjectId);

                        if (userBalanceMap[projInfo.UserId] > projInfo.Balance)
                            userBalanceMap[projInfo.UserId] = projInfo.Balance;
                    }

                }
            }
        }


        foreach (KeyValuePair<int, List<int>> id2projs in userProjIdsMap)
        {
            if (userDurationMap[id2projs.Key] > userBalanceMap[id2projs.Key])
            {
                List<int> projs = userProjIdsMap[id2projs.Key];
                for (int i = 0; i < projs.Count; i++)
                {
                    if (projs[i] == -1)
                    {
                        // Every new project maps to the same label, and the HashSet collapses
                        // duplicate names.
                        lack.Add("New Project");
                    }
                    else
                    {
                        SyncDataManager.ProjectInfo info = SyncDataManager.GetProjectInfoByProjectId(projs[i]);
                        lack.Add(info.Name);
                    }
                }
            }
        }
        return lack;
    }

    /// <summary>
    /// A row with both targets counts once under Online and once under Local. testMode must be one
    /// of the four seeded modes, because the ++ reads the key first and throws KeyNotFoundException
    /// for any other value.
    /// </summary>
    public Dictionary<string, int> GetUploadProfile()
    {
        Dictionary<string, int> profile = new Dictionary<string, int>
        {
            {"Online/Overview" , 0 },
            {"Online/Mono" , 0 },
            {"Online/Assets" , 0 },
            {"Online/Lua" , 0 },

            {"Local/Overview" , 0 },
            {"Local/Mono" , 0 },
            {"Local/Assets" , 0 },
            {"Local/Lua" , 0 },
        };

        for (int i = 0; i < ItemPanel.transform.childCount; i++)
        {
            ItemAction item = ItemPanel.transform.GetChild(i).gameObject.GetComponent<ItemAction>();
            if (item != null)
            {
                if (item.SendToWelvanoOnline)
                {
                    profile["Online/" + item.testMode]++;
                } if (item.SendToLocalServer)
                {
                    profile["Local/" + item.testMode]++;
                }
            }
        }
        return profile;
    }
    #endregion

    #region>> Socket
    /// <summary>
    /// Touches UI and UserManagerImpl state, so it must run on the main thread; the async test
    /// queues it through AddToMainThreadCallback. On success it saves the IP only when it differs
    /// from the stored one.
    /// </summary>
    void OnSocketTest(bool success)
    {
        if (success)
        {
            if (savedIP != WELVANOConfig.IP)
            {
                SetSavedIP(WELVANOConfig.IP);
            }

            colorFlag.color = new Color32(127, 201, 171, 255);
            ipText.text = WELVANOConfig.IP;
            UserManager.Instance.GetComponent<UserManagerImpl>().LocalServer = true;
        }
        else
        {
            colorFlag.color = new Color32(234, 89, 86, 255);
            UserManager.Instance.GetComponent<UserManagerImpl>().LocalServer = false;
        }

    }

    Client _testClient;

    /// <summary>
    /// When useConfigIp is false, the IP is first taken from the input field. Any exception from
    /// the test counts as a failure.
    /// </summary>
    public bool TestConnection(bool useConfigIp)
    {
        if (!useConfigIp)
        {
            WELVANOConfig.IP = ipText.text;
        }

        _testClient = new Client("", "");

        bool success = false;

        try
        {
            if (_testClient.TestSending())
            {
                success = true;
            }            
        }
        catch (Exception)
        {

        }

        OnSocketTest(success);

        return success;
    }

    public void DoSocketTest()
    {
        TestConnection(false);
    }

    Thread _testThread;

    

    /// <summary>
    /// The thread captures its own testClient, so it keeps testing that client even if _testClient
    /// is replaced meanwhile. Both OnSocketTest and cb run later in OnUpdate, not on the worker
    /// thread.
    /// </summary>
    public void DoSocketTestAsync(Action<bool> cb)
    {
        WELVANOConfig.IP = ipText.text;

        Client testClient = _testClient = new Client("", "");

        _testThread = new Thread(() =>
        {
            bool res = false;
            try
            {
                res = testClient.TestSending();
            }            
            catch (Exception)
            {

            }
            AddToMainThreadCallback(() => { OnSocketTest(res); cb(res); });

        });

        _testThread.Start();
    }
    #endregion

    #region>> Unity Functions

    /// <summary>
    /// The UI references are copied from the DataManager before the paths are resolved. The saved
    /// IP is restored only when the item prefab and panel are both present.
    /// </summary>
    public void OnStart()
    {
        DataManager dataMgr = GetComponent<DataManager>();
        ItemPrefab = dataMgr.ItemPrefab;
        ItemPanel = dataMgr.ItemPanel;
        ipText = dataMgr.ipText;
        colorFlag = dataMgr.colorFlag;
        ProcessPanel = dataMgr.ProcessPanel;
        progress = dataMgr.progress;
        version = dataMgr.version;

        GetDataCenterPath();
        if (!CheckDataCenterPath())
        {
            Debug.LogError("Path not found !");
        }
        if (ItemPrefab == null || ItemPanel == null)
        {
            Debug.LogError("UI not found !");
        }
        else
        {
            if (GetSavedIP())
            {
                WELVANOConfig.IP = savedIP;
                ipText.text = savedIP;
            }
        }
    }

    /// <summary>
    /// Filled by worker threads and drained by OnUpdate. All access goes through mainThreadLockObj.
    /// </summary>
    List<Action> mainThreadCallbacks = new List<Action>();
    object mainThreadLockObj = new object();

    public void AddToMainThreadCallback(Action ac)
    {
        lock (mainThreadLockObj)
        {
            mainThreadCallbacks.Add(ac);
        }
    }

    
    /// <summary>
    /// Runs the queued callbacks in the order they were added, then clears the queue, all while
    /// holding the lock.
    /// </summary>
    public void OnUpdate()
    {
        lock (mainThreadLockObj)
        {
            if (mainThreadCallbacks.Count > 0)
            {
                for (int i = 0; i < mainThreadCallbacks.Count; i++)
                {
                    mainThreadCallbacks[i]();
                }

                mainThreadCallbacks.Clear();
            }
        }

        

        // While a send runs, the slider shows TotalPercent. When idle it rests at 0 for Version 1
        // and at 1 for Version 2.
        if (uploading != null)
        {
            if (progress != null)
                progress.value = uploading.TotalPercent;
        }
        else
        {
            if (progress != null && UserManagerImpl.Version == 1)
                progress.value = 0f;
            if (progress != null && UserManagerImpl.Version == 2)
                progress.value = 1f;
        }
    }
    #endregion
}
