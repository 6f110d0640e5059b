/*
 * Keeps the signed-in user's projects in per-type, per-platform lists and runs uploads one at a
 * time. UpdateGotProject fetches the projects asynchronously, and SetProjects rebuilds the
 * dictionary and the display lists and raises a flag. Update, called on the main thread, turns
 * that flag into OnUpdateProjectList. AddTask queues work for the single background thread that
 * Init starts, and that thread sets State, Finish and the per-folder results in _tried. Callers
 * poll State and CheckSynced, since results are never pushed. Init must have run for queued tasks
 * to be uploaded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using HotFix;
using WELVANOCore.Util.NetWork;
using WELVANOLib.Editor.NetWork;

namespace WELVANO.Core
{
    /// <summary>
    /// Keeps the signed-in user's projects for the rows' project lists, and uploads sessions to the
    /// data website one at a time on a worker thread.
    /// </summary>
    public static class SyncDataManager
    {
        /// <summary>
        /// Unset remains only until the first upload ends. Each upload's result afterwards
        /// overwrites Finish.
        /// </summary>
        public enum FinishType
        {
            Unset,
            Success,
            BalanceNoEnough,
            Failed
        }

        /// <summary>
        /// AddTask sets Waiting, the worker sets Uploading, and State returns to Finish only when a
        /// task ends with the queue empty.
        /// </summary>
        public enum UploadState
        {
            Waiting,
            Uploading,
            Finish
        }

        /// <summary>
        /// Filled from the id, name, userId, balance, type and platform fields of each project that
        /// /api/projects returns.
        /// </summary>
        public class ProjectInfo
        {
            public int Id;
            public string Name;
            public int UserId;
            public int Balance;
            public int DataType;
            public int Platform;
        }

        /// <summary>The names of one data type's projects, a list per platform (0 other, 1 Android, 2 Windows).</summary>
        public class ProjectDisplay
        {
            /// <summary>
            /// NameList and IdList run in parallel: for each platform, the name at index i belongs
            /// to the id at index i.
            /// </summary>
            public readonly List<string>[] NameList = { new List<string>(), new List<string>(), new List<string>() };
            internal readonly List<int>[] IdList = { new List<int>(), new List<int>(), new List<int>() };
        }

        class UploadTask
        {
            public string DataPath;
            public int ProjectId;
            /// <summary>
            /// True when a new zip without screenshots must be written before the upload.
            /// </summary>
            public bool Rezip;
        }

        /// <summary>Indexed by data type, 3 to 6 (see UserManagerImpl.GetProjectTypeByName).</summary>
        public static readonly ProjectDisplay[] ProjectDisplayList = Enumerable.Range(0, 7).Select(i => new ProjectDisplay()).ToArray();

        /// <summary>Raised on the main thread, from Update(), once a new project list has landed.</summary>
        public static event Action OnUpdateProjectList;

        /// <summary>
        /// Marked volatile because the worker thread writes these and the main thread reads them.
        /// </summary>
        public static volatile UploadState State = UploadState.Finish;
        public static volatile FinishType Finish = FinishType.Unset;

        static readonly BlockingCollection<UploadTask> _tasks = new BlockingCollection<UploadTask>();
        /// <summary>
        /// Keyed by session folder. A later upload of the same folder replaces the earlier result.
        /// </summary>
        static readonly ConcurrentDictionary<string, FinishType> _tried = new ConcurrentDictionary<string, FinishType>();
        /// <summary>
        /// Replaced as a whole by SetProjects rather than edited in place.
        /// </summary>
        static Dictionary<int, ProjectInfo> _projects = new Dictionary<int, ProjectInfo>();
        static bool _projectsChanged;
        static Thread _worker;

        /// <summary>
        /// Counts only tasks still queued. The task currently uploading has already been taken and
        /// is not included.
        /// </summary>
        public static int TaskCount => _tasks.Count;

        /// <summary>Starts the upload worker, once.</summary>
        public static void Init()
        {
            // A second call returns here, so only one worker ever runs and uploads never overlap.
            if (_worker != null)
                return;
            _worker = new Thread(Work) { IsBackground = true, Name = "SyncDataManager" };
            _worker.Start();
        }

        public static void Update()
        {
            // Several SetProjects calls before one Update still raise the event once.
            if (!_projectsChanged)
                return;
            _projectsChanged = false;
            if (OnUpdateProjectList != null)
                OnUpdateProjectList();
        }

        /// <summary>Fetches the signed-in user's projects; signed out, the lists are emptied.</summary>
        public static void UpdateGotProject()
        {
            if (!WelvanoWebsiteClient.IsLoggedIn)
            {
                SetProjects(new List<ProjectInfo>());
                return;
            }
            // When the reply code is not Ok, the previous lists stay as they were.
            WelvanoWebsiteClient.Async(() => WelvanoWebsiteClient.Call("GET", "/api/projects"), reply =>
            {
                if (reply.Code == WelvanoWebsiteClient.Ok)
                    SetProjects(reply.Data.AsList().Select(p => new ProjectInfo
                    {
                        Id = p["id"].AsInt(),
                        Name = p["name"].AsString(),
                        UserId = p["userId"].AsInt(),
                        Balance = p["balance"].AsInt(),
                        DataType = p["type"].AsInt(),
                        Platform = p["platform"].AsInt(),
                    }).ToList());
            });
        }

        /// <summary>
        /// ToDictionary throws on a duplicate id. Every project's DataType must be 0 to 6 and its
        /// Platform 0 to 2, or the indexing below throws.
        /// </summary>
        static void SetProjects(List<ProjectInfo> projects)
        {
            _projects = projects.ToDictionary(p => p.Id);
            foreach (ProjectDisplay display in ProjectDisplayList)
                for (int platform = 0; platform < 3; platform++)
                {
                    // Every list is cleared first, so a project that has gone away leaves no stale
                    // name or id behind.
                    display.NameList[platform].Clear();
                    display.IdList[platform].Clear();
                }
            foreach (ProjectInfo p in projects)
            {
                // For example, a project with type 3, platform 1, name A and id 7 puts A in
                // ProjectDisplayList[3].NameList[1] and 7 at the same index of IdList[1].
                ProjectDisplayList[p.DataType].NameList[p.Platform].Add(p.Name);
                ProjectDisplayList[p.DataType].IdList[p.Platform].Add(p.Id);
            }
            _projectsChanged = true;
        }

        public static ProjectInfo GetProjectInfoByProjectId(int projectId)
        {
            ProjectInfo info;
            return _projects.TryGetValue(projectId, out info) ? info : null;
        }

        /// <summary>The id of the project at that place in the list; -1 when the place is not in it.</summary>
        public static int GetProjectIdByDisplayIndex(int dataType, int platform, int index)
        {
            List<int> ids = ProjectDisplayList[dataType].IdList[platform];
            // With two ids in the list, index 1 gives the second id, while index 2 or -1 gives -1.
            return index >= 0 && index < ids.Count ? ids[index] : -1;
        }

        /// <summary>
        /// Queues the upload of the session's zip (dataPath + ".zip"); with rezip, a new zip without
        /// the screenshots is made first. State leaves Finish at once.
        /// </summary>
        public static void AddTask(string dataPath, int projectId, bool rezip)
        {
            // State is set before the task is queued, so a caller polling State never sees Finish
            // between the queueing and the worker's pick-up.
            State = UploadState.Waiting;
            _tasks.Add(new UploadTask { DataPath = dataPath, ProjectId = projectId, Rezip = rezip });
        }

        /// <summary>Whether an upload of that folder was tried, and its result.</summary>
        public static bool CheckSynced(string dataPath, out FinishType result)
        {
            return _tried.TryGetValue(dataPath, out result);
        }

        /// <summary>Reads Frame and Duration (seconds) from the session's done file, else its last file.</summary>
        public static bool GetFrameAndDurationInDoneOrLast(string dataPath, out int frame, out int duration)
        {
            // Both outputs stay 0 when neither file has both keys.
            frame = 0;
            duration = 0;
            // The done file is preferred. The last file is read only when done is missing or lacks
            // Frame or Duration.
            foreach (string name in new[] { "/done", "/last" })
            {
                if (!File.Exists(dataPath + name))
                    continue;
                int? f = null, d = null;
                foreach (string line in File.ReadAllLines(dataPath + name))
                {
                    // A line like Duration:45.7 splits into Duration and 45.7, which gives 45 once
                    // the fraction is dropped. When a key repeats, its last line wins.
                    string[] pair = line.Split(':');
                    int i;
                    double seconds;
                    if (pair[0] == "Frame" && pair.Length > 1 && int.TryParse(pair[1], out i))
                        f = i;
                    // Parsing with the invariant culture means the decimal point is read as a
                    // point whatever the device's locale.
                    if (pair[0] == "Duration" && pair.Length > 1 && double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                        d = (int)seconds;
                }
                if (f.HasValue && d.HasValue)
                {
                    frame = f.Value;
                    duration = d.Value;
                    return true;
                }
            }
            return false;
        }

        public static string GetCoreVersion()
        {
            return typeof(SyncDataManager).Assembly.GetName().Version.ToString();
        }

        static void Work()
        {
            // Blocks until a task arrives. Nothing here completes the queue, so the loop lasts as
            // long as the process.
            foreach (UploadTask task in _tasks.GetConsumingEnumerable())
            {
                State = UploadState.Uploading;
                FinishType result = Upload(task);
                // The per-folder result is stored before Finish changes, so a caller that sees the
                // new Finish can already find the result through CheckSynced.
                _tried[task.DataPath] = result;
                Finish = result;
                // A task queued during this upload keeps State from returning to Finish, and the
                // next pass sets it back to Uploading.
                if (_tasks.Count == 0)
                    State = UploadState.Finish;
            }
        }

        static FinishType Upload(UploadTask task)
        {
            try
            {
                if (task.Rezip)
                    new ZipFileHelper(task.DataPath) { SkipSuffix = WELVANOConfig.SCREEN_SHOT_SUFFIX }.Write();
                byte[] zip = File.ReadAllBytes(task.DataPath + ".zip");
                WelvanoWebsiteClient.Reply reply = WelvanoWebsiteClient.Call("POST",
                    "/api/upload?pid=" + task.ProjectId + "&name=" + Uri.EscapeDataString(Path.GetFileName(task.DataPath)), zip, true);
                WelvanoWebsiteClient.Log("Upload " + task.DataPath + ": " + reply.Code + " " + reply.Msg);
                if (reply.Code == WelvanoWebsiteClient.Ok)
                    return FinishType.Success;
                // Codes other than Ok and BalanceNoEnoughCode all count as Failed.
                return reply.Code == WelvanoWebsiteClient.BalanceNoEnoughCode ? FinishType.BalanceNoEnough : FinishType.Failed;
            }
            catch (Exception e)
            {
                // Any exception, for instance a missing zip, is logged and recorded as Failed, so
                // the worker keeps running.
                WelvanoWebsiteClient.Log("Upload " + task.DataPath + " failed: " + e.Message);
                return FinishType.Failed;
            }
        }
    }
}
