/*
 * Drives the app in-process through the App helpers, against a local Website server on port 8091
 * that each test starts fresh and Dispose stops. The tests cover sign-in and captcha, project and
 * user balances, online submission and ads. Start launches the app aimed at that server for a
 * chosen site. Login fills the form, clicks, and waits until the request settles. Row addresses
 * children of the first list row. Between UI actions the tests steer the client's responses by
 * changing server state: the current captcha, balances set through SetBalance, or a stopped or
 * restarted server.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using WELVANOLib.Editor.NetWork;
using Xunit;

// 002_HotFix: sign-in, balances, online upload and ads against the website stand-in, in-process.
public class WebsiteTests : IDisposable
{
    /// <summary>
    /// Uploaded archives land here, under the project id and the session name (for example
    /// 11/s.zip).
    /// </summary>
    readonly string _uploads = Directory.CreateTempSubdirectory().FullName;
    readonly Website _site;

    public WebsiteTests()
    {
        // xUnit builds a new instance for each test, so every test gets its own server and upload
        // folder.
        _site = new Website(App.Root + "stubs/Website/users.json", App.Root + "stubs/Website/ads", _uploads, 8091);
        _site.Start();
    }

    public void Dispose() => _site.Stop();

    /// <summary>
    /// Extra flags such as --unreal come first; every run points the app at the local server.
    /// </summary>
    static void Start(string site = "CN", params string[] flags) =>
        App.Start(flags.Concat(new[] { "--version", "2", "--site", site, "--website", "http://127.0.0.1:8091" }).ToArray());

    static void Login(string user, string password, string code = null)
    {
        App.Do("type Login/UserName " + user);
        App.Do("type Login/Password " + password);
        // The captcha field is only typed into when a code is given.
        if (code != null) App.Do("type Login/AuthCode " + code);
        App.Do("click Login/LoginButton");
        // A refused sign-in frees the button; a signed-in user's icon comes by a request of its own.
        App.Until(() => App.Get<Button>("Login/LoginButton").interactable || App.Get<RawImage>("Login/UserPanel/Icon").texture != null);
    }

    static string Row(string child) => "Data/Items/0/" + child;

    static void ProjectsListed() => App.Until(() => App.Get<Dropdown>(Row("Project")).options.Count == 2);

    [Fact]
    public void LoginWithCaptchaFillsProfileAndProjectsAndLogoutKeepsRememberedPassword()
    {
        Start();
        // The second session's app name matches the team project's name, so its row later selects
        // that project.
        App.Session("s");
        var team = App.Session("t", app: "Demo Game (team)");
        App.Do("click Data/Refresh");
        Login("alice", "wrong");
        Assert.Equal("Wrong user name or password", App.Help);
        // On the CN site, a refused sign-in brings up the captcha image and field.
        App.Until(() => App.Shown("Login/AuthImage") && App.Shown("Login/AuthCode"));

        // _site.Captcha supplies the code the server currently expects, so this attempt passes the
        // check.
        Login("alice", "alice-pw", _site.Captcha);
        Assert.True(WelvanoWebsiteClient.IsLoggedIn);
        Assert.Equal("alice", App.Get<Text>("Login/UserPanel/Name").text);
        Assert.NotNull(App.Get<RawImage>("Login/UserPanel/Icon").texture);
        Assert.Equal(1f, Scene.Find("Login/UserPanel").localScale.x);
        Assert.Equal("move2button", App.Menu);
        Assert.False(App.Shown("Login/AuthImage"));
        ProjectsListed();
        Assert.Equal(new[] { "Demo Game", "Demo Game (team)" }, App.Get<Dropdown>(Row("Project")).options.Select(o => o.text));
        // Row order is not fixed, so the team row is found by its dataPath; its dropdown sits at
        // index 1 and it stores project id 12.
        var teamRow = Enumerable.Range(0, 2).Select(App.Row).Single(r => r.GetComponent<ItemAction>().dataPath == team);
        Assert.Equal(1, teamRow.Find("Project").GetComponent<Dropdown>().value);
        Assert.Equal(12, teamRow.GetComponent<ItemAction>().ProjectId);

        // Remember is read at logout. When on, the password stays in the field; when off, the next
        // logout clears it.
        App.Do("toggle Login/Remember on");
        App.Do("click Login/UserPanel/Logout");
        Assert.Equal("move2login", App.Menu);
        Assert.False(WelvanoWebsiteClient.IsLoggedIn);
        Assert.Equal("alice-pw", App.Get<InputField>("Login/Password").text);
        App.Do("toggle Login/Remember off");
        App.Do("click Login/UserPanel/Logout");
        Assert.Equal("", App.Get<InputField>("Login/Password").text);

        // Started with --unreal, a sign-in lands on the data menu instead of move2button.
        Start("CN", "--unreal");
        Login("bob", "bob-pw");
        Assert.Equal("move2data", App.Menu);
        App.Do("click Login/UserPanel/Logout");
        // After choosing Offline, sign-in is refused with the network message even though the
        // server is still running.
        App.Do("click Login/Offline");
        Login("bob", "bob-pw");
        Assert.Equal("Cannot reach the website, please check the network", App.Help);
    }

    [Fact]
    public void UsSiteAsksForTheCaptchaOnlyWhenTheSiteSaysSo()
    {
        // On the US site a wrong password shows no captcha; the server asks for one only after the
        // correct password.
        Start("US");
        Login("bob", "wrong");
        Assert.Equal("Wrong user name or password", App.Help);
        Assert.False(App.Shown("Login/AuthImage"));
        Login("bob", "bob-pw");
        Assert.Equal("Please enter the verification code", App.Help);
        App.Until(() => App.Shown("Login/AuthImage"));
        var first = App.Get<RawImage>("Login/AuthImage").texture;
        Login("bob", "bob-pw", "0000");
        Assert.Equal("Wrong verification code", App.Help);
        // A wrong code makes the client fetch a new captcha image, so the texture changes.
        App.Until(() => App.Get<RawImage>("Login/AuthImage").texture != first);
        Login("bob", "bob-pw", _site.Captcha);
        Assert.Equal("bob", WelvanoWebsiteClient.userProfile.Name);

        // A site that no longer knows the session answers 20303, which signs the user out.
        _site.Stop();
        // The restarted server knows no sessions, so the icon request is answered with 20303.
        var restarted = new Website(App.Root + "stubs/Website/users.json", App.Root + "stubs/Website/ads", _uploads, 8091);
        restarted.Start();
        WelvanoWebsiteClient.MainUserIcon(UserManager.Instance.ShowLogAndHelp);
        App.Until(() => !WelvanoWebsiteClient.IsLoggedIn);
        Assert.Equal("move2login", App.Menu);
        restarted.Stop();
    }

    [Fact]
    public void BalanceOfTheChosenProjectOrTheUser()
    {
        Start();
        var session = App.Session("s", app: "Other Game");
        Login("alice", "alice-pw");
        ProjectsListed();
        // A row whose app matches no project name stores the project it shows, the first.
        Assert.Equal(11, App.Row(0).GetComponent<ItemAction>().ProjectId);
        App.Do("toggle " + Row("Operation2/Online") + " on");
        // Project 11 starts with no balance. After SetBalance(2, 3725), picking index 1 shows 3725
        // s = 62 × 60 + 5, that is 62 min 5 s.
        App.Says("Project balance: 0 min 0 s");
        _site.SetBalance(2, 3725);
        App.Do("pick " + Row("Project") + " 1");
        App.Says("Project balance: 62 min 5 s");

        // No Assets project at all: the row's upload makes a new project, on the user's balance.
        File.WriteAllText(session + "/systemInfo", File.ReadAllText(session + "/systemInfo").Replace("Mono", "Assets"));
        App.Do("click Data/Refresh");
        App.Do("toggle " + Row("Operation2/Online") + " on");
        App.Says("Balance for a new project: 0 min 0 s");
        // GetBalanceLackProj lists the projects that lack balance; here it is the project the
        // upload would create.
        Assert.Equal(new[] { "New Project" }, DataManager.Instance.GetBalanceLackProj());
        App.Do("click " + Row("Submit"));
        App.Says("User Balance Not Enough");
        _site.Stop();
        // With the server stopped, turning Online off and on again refetches the balance, and the
        // fetch fails.
        App.Do("toggle " + Row("Operation2/Online") + " off");
        App.Do("toggle " + Row("Operation2/Online") + " on");
        App.Says("Cannot Get Balance");
    }

    [Fact]
    public void SubmitOnlineIsRefusedUnpaidAndUploadsOncePaid()
    {
        Start();
        var session = App.Session("s");
        Login("alice", "alice-pw");
        ProjectsListed();
        App.Do("toggle " + Row("Operation2/Online") + " on");
        App.Says("Project balance: 0 min 0 s");
        Assert.Equal(new[] { "Demo Game" }, DataManager.Instance.GetBalanceLackProj());
        App.Do("click " + Row("Submit"));
        App.Says("User Balance Not Enough");
        // 60 s on project 2 shows as 1 min 0 s, which is still too little to send.
        _site.SetBalance(2, 60);
        App.Do("pick " + Row("Project") + " 1");
        App.Says("Project balance: 1 min 0 s");
        App.Do("click " + Row("Submit"));
        App.Says("Project Balance Not Enough");

        // An Unreal session is sent at once, and the site refuses it.
        File.AppendAllText(session + "/systemInfo", "UnrealVersion:5.3\n");
        App.Do("click Data/Refresh");
        var row = App.Row(0);
        App.Do("toggle " + Row("Operation2/Online") + " on");
        App.Do("click " + Row("Submit"));
        App.Says("Failed to send: BalanceNoEnough");
        // The log panel keeps the site's reason, and the session folder survives the refused send.
        Assert.Equal("User Balance Not Enough", App.Scene.LogPanel);
        Assert.True(Directory.Exists(session));
        // The send is over once the list is built again.
        App.Until(() => row == null);

        File.AppendAllText(session + "/systemInfo", "UnityVersion:2021.3\n");
        // With 3600 s on project 1, the row no longer lacks balance, so Submit asks for
        // confirmation first.
        _site.SetBalance(1, 3600);
        UserManager.Instance.UploadScreen = false;
        App.Do("click Data/Refresh");
        App.Do("toggle " + Row("Operation2/Online") + " on");
        App.Until(() => DataManager.Instance.GetBalanceLackProj().Count == 0);
        App.Do("click " + Row("Submit"));
        Assert.Equal("Sending uses 2.2 min of the balance. Send now?", App.Get<Text>("NoticeCanvas(Clone)/Bkg/Frame/Tips").text);
        App.Do("click NoticeCanvas(Clone)/Bkg/Frame/Buttons/OK");
        // After OK the upload completes, the list empties and the session folder is deleted. The
        // archive stored for project 11 holds exactly these three entries, compared in ordinal
        // order.
        App.Until(() => Scene.Find("Data/Items").childCount == 0);
        Assert.False(Directory.Exists(session));
        using var zip = ZipFile.OpenRead(_uploads + "/11/s.zip");
        Assert.Equal(new[] { "a.gc", "done", "systemInfo" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void AdsFromTheSiteConfigAndTheCachedBanner()
    {
        Start();
        var banner = File.ReadAllBytes(App.Root + "stubs/Website/ads/BannerAd.png");
        string[] links = null;
        // The group call reports every image and link from the site's ad config; the single image
        // must equal the banner file byte for byte.
        DataManager.Instance.GetAdsGroupAsync((images, urls) =>
        {
            Assert.Equal(banner, images.Single().GetRawTextureData());
            links = urls.ToArray();
        });
        App.Until(() => links != null);
        Assert.Equal(new[] { "https://www.dataportal.example/" }, links);

        App.Do("site JP");
        // The second pass runs after the server is stopped, so the banner must come from the copy
        // cached under persistentDataPath/Ads.
        for (int i = 0; i < 2; i++)
        {
            Texture2D ad = null;
            DataManager.Instance.GetAdsAsync(t => ad = t);
            App.Until(() => ad != null);
            Assert.Equal(banner, ad.GetRawTextureData());
            Assert.Equal(banner, File.ReadAllBytes(Application.persistentDataPath + "/Ads/BannerAd.png"));
            _site.Stop();
        }
    }
}
