using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using WELVANOLocal;
using Xunit;

// 002_HotFix: sessions sent to the PC receiver (its stand-in, in-process, on this machine).
public class LocalTests : IDisposable
{
    readonly string _received = Directory.CreateTempSubdirectory().FullName;
    readonly Receiver _receiver;

    public LocalTests()
    {
        _receiver = new Receiver(_received, 8099);
        _receiver.Start();
    }

    public void Dispose() => _receiver.Stop();

    static void Connect()
    {
        App.Do("type Data/IP 127.0.0.1");
        App.Do("click Data/Test");
    }

    [Fact]
    public void ConnectionTestSavesTheAddressOrRefusesLocalSending()
    {
        App.Start();
        Connect();
        Assert.Equal((Color)new Color32(127, 201, 171, 255), App.Get<Image>("Data/Flag").color);
        Assert.Equal("127.0.0.1", File.ReadAllLines(App.Storage + "/WELVANO-DataCenter/ConfigData/WELVANOServer.config")[0]);
        App.Restart(App.Storage);
        Assert.Equal("127.0.0.1", App.Get<InputField>("Data/IP").text);

        _receiver.Stop();
        App.Session("s");
        App.Do("click Data/Refresh");
        App.Do("click Data/TestAsync");
        App.Until(() => App.Get<Image>("Data/Flag").color.r > 0.9f);
        App.Do("toggle Data/Items/0/Operation2/Local on");
        Assert.Equal("Local Server not connected", App.Help);
    }

    [Fact]
    public void SendsOneSessionAndKeepsItWhenTheReceiverIsGone()
    {
        App.Start();
        var session = App.Session("s");
        App.Do("click Data/Refresh");
        Connect();
        App.Do("toggle Data/Items/0/Operation2/Local on");
        App.Do("click Data/Items/0/Submit");
        Assert.Equal("switch", App.Get<Animator>("Data/Process").lastPlayed);
        float most = 0;
        App.Until(() => (most = Math.Max(most, App.Get<Slider>("Data/Process/Progress").value)) > 0 && !Directory.Exists(session));

        using (var zip = ZipFile.OpenRead(_received + "/Mono/Pixel7-com.demo.game-20240101093000.zip"))
            Assert.Equal(new[] { "a.gc", "done", "shot.jpg", "systemInfo" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.False(File.Exists(session + ".zip"));
        App.Until(() => Scene.Find("Data/Items").childCount == 0);
        App.Do("wait 0.1");
        Assert.True(most >= 0.5f);
        Assert.Equal(0f, App.Get<Slider>("Data/Process/Progress").value);

        session = App.Session("again");
        App.Do("click Data/Refresh");
        App.Do("toggle Data/Items/0/Operation2/Local on");
        App.Do("click Data/Items/0/Submit");
        _receiver.Stop();
        App.Until(() => App.Help == "Failed to send, try again");
        Assert.True(Directory.Exists(session));
    }

    [Fact]
    public void SendsABatchAndStopsAtTheFirstFailure()
    {
        App.Start();
        App.Session("a", time: "20240101000001");
        App.Session("b", time: "20240101000002");
        App.Do("click Data/Refresh");
        Connect();
        App.Do("toggle Data/Items/0/Operation2/Local on");
        App.Do("toggle Data/Items/1/Operation2/Local on");
        App.Do("click Data/SubmitAll");
        App.Until(() => Scene.Find("Data/Items").childCount == 0, 60);
        Assert.Empty(Directory.GetDirectories(App.Profile));
        Assert.Equal(2, Directory.GetFiles(_received + "/Mono").Length);

        App.Session("c", time: "20240101000003");
        App.Session("d", time: "20240101000004");
        App.Do("click Data/Refresh");
        App.Do("toggle Data/Items/0/Operation2/Local on");
        App.Do("toggle Data/Items/1/Operation2/Local on");
        App.Do("click Data/SubmitAll");
        App.Do("wait 0.5");
        _receiver.Stop();
        App.Until(() => App.Help == "Failed to send, try again");
        App.Do("wait 7");
        Assert.Equal(2, Directory.GetDirectories(App.Profile).Length);
        Assert.Equal(2, Directory.GetFiles(_received + "/Mono").Length);
    }

    [Fact]
    public void ClientSendsAgainWhenAskedAndFailsWithoutReceiver()
    {
        _receiver.Stop();
        App.Start();
        App.Do("type Data/IP 127.0.0.1");
        DataManager.Instance.TestConnection(false);
        Assert.Null(LogSendController.AddTaskToSend(App.Storage + "/missing.zip", "x.zip"));
        var file = App.Storage + "/file.zip";
        File.WriteAllBytes(file, new byte[20000]);

        var listener = new TcpListener(IPAddress.Loopback, 8099);
        listener.Start();
        var lengths = new long[2];
        var asker = new Thread(() =>
        {
            for (int i = 0; i < 2; i++)
                using (var c = listener.AcceptTcpClient())
                using (var s = c.GetStream())
                {
                    var m = new MemoryStream();
                    s.CopyTo(m);
                    lengths[i] = m.Length;
                    s.Write(Encoding.UTF8.GetBytes(i == 0 ? "^=resend=^" : "^=succeed=^"));
                }
        });
        asker.Start();
        var client = LogSendController.AddTaskToSend(file, "Mono/file.zip");
        asker.Join(10000);
        listener.Stop();
        SpinWait.SpinUntil(() => client.Progress == 1f || client.Failed, 5000);
        Assert.Equal(1f, client.Progress);
        Assert.Equal(lengths[0], lengths[1]);
        Assert.True(lengths[0] > 20000);

        client = LogSendController.AddTaskToSend(file, "Mono/file.zip");
        Assert.True(SpinWait.SpinUntil(() => client.Failed, 5000));
        Assert.True(client.Progress < 1f);
    }
}
