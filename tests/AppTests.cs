/*
 * These tests drive the example's scene through the App helper. App.Start sets the scene up,
 * App.Session writes session folders under App.Profile, and App.Do sends "click", "toggle", "type"
 * and other commands to scene paths. Results are read back from texts, toggles, App.Help and
 * App.Menu. Together the tests pin the screen's rules: which saved sessions become rows, when a
 * send toggle is refused and what gets counted, how messages appear under layout versions 1 and 2,
 * and which site address each region opens.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using WELVANO.Core;
using WELVANOLib.Editor.NetWork;
using Xunit;

// 002_HotFix through the example's scene: start, the session list and the screen's own rules.
public class AppTests
{
    [Fact]
    public void StartMakesFoldersReadsSavedAddressAndSetsUpScreens()
    {
        App.Start();
        var config = App.Storage + "/WELVANO-DataCenter/ConfigData/WELVANOServer.config";
        Assert.True(Directory.Exists(App.Profile));
        // The first line of this file is the address the scene shows in Data/IP once App.Restart
        // has read it again.
        File.WriteAllText(config, "127.0.0.1\n");
        App.Restart(App.Storage);
        Assert.Equal("127.0.0.1", App.Get<InputField>("Data/IP").text);
        Assert.Equal("Unity Data Center", App.Get<Text>("TittlePanel/Text").text);
        Assert.Equal("Core Ver. 1.0.0.0   ", App.Get<Text>("TittlePanel/Version Text").text);
        Assert.EndsWith("\r\n<size=20>www.dataportal.example</size>", App.Get<Text>("EndPanel/Text").text);
        // No menu move has happened yet after a plain start.
        Assert.Null(App.Menu);

        // With --site the region is set in both Localization and the website client, and layout
        // version 2 has no version text.
        App.Start("--version", "2", "--site", "JP");
        Assert.Equal(Localization.eWebSite.JP, Localization.Instance.WebSite);
        Assert.Equal(Localization.eWebSite.JP, WelvanoWebsiteClient.WebSite);
        Assert.Null(Scene.Find("TittlePanel/Version Text"));

        App.Start("--offline");
        App.Until(() => App.Menu == "move2button");
        Assert.False(UserManager.Instance.Online);
    }

    [Fact]
    public void RefreshListsOneRowPerValidSession()
    {
        App.Start();
        App.Session("good");
        // frame: 0 still shows the duration, but its row is the one whose Frame text is red.
        App.Session("empty", "Lua", frame: 0, time: "20240202101010");
        // A session with an empty engine and a folder with no session info are both left out, so
        // only two rows come from four folders.
        App.Session("no-version", engine: "");
        Directory.CreateDirectory(App.Profile + "no-info");
        App.Do("click Data/Refresh");

        Assert.Equal(2, Scene.Find("Data/Items").childCount);
        // Sorting by Mode makes the checks independent of listing order: "Lua" sorts before
        // "Mono".
        var rows = Enumerable.Range(0, 2).Select(App.Row).OrderBy(r => r.Find("Mode").GetComponent<Text>().text).ToArray();
        string[] Texts(Transform row) => new[] { "AppName", "TestTime", "Frame", "Mode" }.Select(n => row.Find(n).GetComponent<Text>().text).ToArray();
        // TestTime comes from the session's yyyyMMddHHmmss stamp: 20240202101010 reads as
        // 2024-02-02 10:10:10.
        Assert.Equal(new[] { "com.demo.game", "2024-02-02 10:10:10", "2 min 15 s", "Lua" }, Texts(rows[0]));
        Assert.Equal(new[] { "com.demo.game", "2024-01-01 09:30:00", "2 min 15 s", "Mono" }, Texts(rows[1]));
        Assert.Equal(Color.red, rows[0].Find("Frame").GetComponent<Text>().color);
        Assert.Equal(Color.black, rows[1].Find("Frame").GetComponent<Text>().color);
    }

    [Fact]
    public void RowTogglesAreGuardedAndCounted()
    {
        App.Start();
        App.Session("mono");
        App.Do("click Data/Refresh");
        App.Do("toggle Data/Items/0/Operation2/Local on");
        Assert.Equal("Local Server not connected", App.Help);
        // A refused toggle is switched back off, and Submit stays disabled because nothing is
        // chosen to send.
        Assert.False(App.Get<Toggle>("Data/Items/0/Operation2/Local").isOn);
        Assert.False(App.Get<Button>("Data/Items/0/Submit").interactable);

        UserManager.Instance.LocalServer = true;
        App.Do("toggle Data/Items/0/Operation2/Local on");
        Assert.True(App.Row(0).GetComponent<ItemAction>().SendToLocalServer);
        Assert.True(App.Get<Button>("Data/Items/0/Submit").interactable);
        Assert.Equal(1, DataManager.Instance.GetUploadCount());
        // One chosen session is counted under the key that joins the target and the engine.
        Assert.Equal(1, DataManager.Instance.GetUploadProfile()["Local/Mono"]);

        // Lua goes to local only in debug mode.
        Directory.Delete(App.Profile + "mono", true);
        App.Session("lua", "Lua");
        App.Do("click Data/Refresh");
        App.Do("toggle Data/Items/0/Operation2/Local on");
        Assert.Equal("Lua data can only be sent online", App.Help);
        Assert.False(App.Get<Toggle>("Data/Items/0/Operation2/Local").isOn);
        App.Do("toggle Data/Debug on");
        App.Do("toggle Data/Items/0/Operation2/Local on");
        Assert.True(App.Get<Toggle>("Data/Items/0/Operation2/Local").isOn);
        App.Do("toggle Data/Debug off");

        // Working offline makes the online toggle refuse with its own message.
        App.Do("click Login/Offline");
        App.Do("toggle Data/Items/0/Operation2/Online on");
        Assert.Equal("Internet not connected", App.Help);
        Assert.False(App.Row(0).GetComponent<ItemAction>().SendToWelvanoOnline);
    }

    [Fact]
    public void ClearDeletesTheSessionAndRebuildsTheList()
    {
        App.Start();
        var first = App.Session("first");
        App.Session("second");
        App.Do("click Data/Refresh");
        // The path is read before Clear, which removes the folder and the row.
        var cleared = App.Row(0).GetComponent<ItemAction>().dataPath;
        App.Do("click Data/Items/0/Clear");
        Assert.False(Directory.Exists(cleared));
        Assert.Single(Directory.GetDirectories(App.Profile));
        Assert.Equal(1, Scene.Find("Data/Items").childCount);
    }

    [Fact]
    public void DebugSwitchColoursTheVersion()
    {
        App.Start();
        App.Do("toggle Data/Debug on");
        Assert.True(WelvanoWebsiteClient.Debug);
        // Switching debug on turns the version text red, and switching it off turns it yellow.
        Assert.Equal(new Color(1f, 0f, 0f), App.Get<Text>("Data/Version").color);
        App.Do("toggle Data/Debug off");
        Assert.False(WelvanoWebsiteClient.Debug);
        Assert.Equal(new Color(1f, 1f, 0f), App.Get<Text>("Data/Version").color);
    }

    [Fact]
    public void MessagesGoInlineUnderVersion1AndToTheLogPanelUnderVersion2()
    {
        var scene = App.Start();
        UserManager.Instance.ShowLogPanel("inline");
        Assert.Equal("inline", App.Help);
        // Under version 1 the message goes to the help line and the log panel stays empty.
        Assert.Equal("", scene.LogPanel);

        scene = App.Start("--version", "2");
        UserManager.Instance.ShowLogPanel("panel");
        Assert.Equal("panel", scene.LogPanel);
        UserManager.Instance.ShowHelpLog("warn", UserManager.MessageType.Warning);
        Assert.Equal("WarnningPanelOpen", App.Get<Animator>("Login/Warn").lastPlayed);
        Assert.True(App.Get<Text>("Login/Warn/Panel/HelpText").enabled);
        // A null message hides the help text again.
        UserManager.Instance.ShowHelpLog(null);
        Assert.False(App.Get<Text>("Login/Warn/Panel/HelpText").enabled);

        // Code 20303 moves back to the login menu and shows the message.
        UserManager.Instance.ShowLogAndHelp(20303, "Signed out");
        Assert.Equal("move2login", App.Menu);
        Assert.Equal("Signed out", App.Help);
    }

    [Fact]
    public void OfflineUseLogoutAndSiteAddresses()
    {
        App.Start();
        App.Do("click Login/Offline");
        App.Until(() => App.Menu == "move2button");
        Assert.False(UserManager.Instance.Online);
        App.Do("click Login/UserPanel/Logout");
        Assert.Equal("move2login", App.Menu);
        // Logging out also ends offline use.
        Assert.False(UserManager.Instance.GetComponent<UserManagerImpl>().OfflineUse);

        App.Start("--version", "2", "--site", "US");
        // App.Do returns the log, where an opened address shows up as an "OpenURL:" line. "site
        // JP" then switches the region for the next link.
        Assert.Contains("OpenURL: https://en.dataportal.example/signin.html#signup", App.Do("click Login/Signup"));
        App.Do("site JP");
        Assert.Contains("OpenURL: https://jp.dataportal.example/password-reset", App.Do("click Login/Reset"));
    }

    [Fact]
    public void SummariesFromDataManager()
    {
        App.Start();
        App.Session("mono");
        App.Do("click Data/Refresh");
        UserManager.Instance.LocalServer = true;
        App.Do("toggle Data/Items/0/Operation2/Local on");
        Assert.Equal(3, DataManager.Instance.GetTips().Count);
        Assert.Contains("Keep the app open", App.Do("call GetTips"));
        Assert.Contains("GetUploadCount: 1", App.Do("call GetUploadCount"));
        // Eight counters come back in order; the single Local/Mono choice is the only one set, at
        // index 5.
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 1, 0, 0 }, DataManager.Instance.GetUploadProfile().Values);
        Assert.Empty(DataManager.Instance.GetBalanceLackProj());
        Assert.Equal(0, DataManager.Instance.GetUserBalanceS());
    }

    [Fact]
    public void ProjectTypeByModeName()
    {
        App.Start();
        // "MONO" in capitals still maps to 3, and a name that matches no mode gives -1.
        Assert.Equal(new[] { 3, 4, 5, 6, -1 }, new[] { "MONO", "Overview", "assets", "Lua", "Unity" }.Select(UserManager.Instance.GetProjectTypeByName));
    }
}
