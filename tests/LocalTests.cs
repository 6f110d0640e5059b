/*
 * These tests exercise the local-sending path against an in-process Receiver on port 8099 that
 * writes into a fresh temporary folder. They type an address, test it, pick sessions and submit,
 * then wait with App.Until for folders, rows, the progress slider or App.Help to change. For
 * failure cases a bare TcpListener takes the receiver's place on 127.0.0.2. It either accepts the
 * upload and drops it without answering, or answers in the receiver's "^=resend=^" / "^=succeed=^"
 * manner to check that the client sends again.
 */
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
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and receiver,
    /// and Dispose stops that receiver.
    /// </summary>
    readonly string _received = Directory.CreateTempSubdirectory().FullName;
    readonly Receiver _receiver;

    public LocalTests()
    {
        _receiver = new Receiver(_received, 8099);
        _receiver.Start();
    }

    public void Dispose() => _receiver.Stop();

    /// <summary>Tests the address typed; 127.0.0.2 is one where no receiver listens.</summary>
    static void Connect(string ip = "127.0.0.1")
    {
        App.Do("type Data/IP " + ip);
        App.Do("click Data/Test");
    }

    [Fact]
    public void ConnectionTestSavesTheAddressOrRefusesLocalSending()
    {
        App.Start();
        Connect();
        // A passing test turns the flag this green and writes the address as the first line of the
        // config file.
        Assert.Equal((Color)new Color32(127, 201, 171, 255), App.Get<Image>("Data/Flag").color);
        Assert.Equal("127.0.0.1", File.ReadAllLines(App.Storage + "/WELVANO-DataCenter/ConfigData/WELVANOServer.config")[0]);
        App.Restart(App.Storage);
        Assert.Equal("127.0.0.1", App.Get<InputField>("Data/IP").text);

        App.Session("s");
        App.Do("click Data/Refresh");
        App.Do("type Data/IP 127.0.0.2");
        App.Do("click Data/TestAsync");
        // A failed asynchronous test turns the flag red; after that, choosing local sending is
        // refused.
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
        // "switch" is the animation played when a send starts.
        Assert.Equal("switch", App.Get<Animator>("Data/Process").lastPlayed);
        // A successful send deletes the session folder. The receiver stores the zip under the
        // engine folder, named from device, app and time.
        App.Until(() => !Directory.Exists(session));

        using (var zip = ZipFile.OpenRead(_received + "/Mono/Pixel7-com.demo.game-20240101093000.zip"))
            Assert.Equal(new[] { "a.gc", "done", "shot.jpg", "systemInfo" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        // The temporary zip written next to the session is removed as well.
        Assert.False(File.Exists(session + ".zip"));
        App.Until(() => Scene.Find("Data/Items").childCount == 0 && App.Get<Slider>("Data/Process/Progress").value == 0f);

        // The receiver moves to a listener of the test's own that takes the file and goes without an
        // answer: meanwhile the bar shows the sending half.
        session = App.Session("again");
        App.Do("click Data/Refresh");
        App.Do("toggle Data/Items/0/Operation2/Local on");
        App.Do("click Data/Items/0/Submit");
        Connect("127.0.0.2");
        var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 8099);
        listener.Start();
        // The listener never accepts, so the client waits for an answer with the bar past 0.9.
        // Stopping the listener ends that wait as a failure.
        App.Until(() => listener.Pending() && App.Get<Slider>("Data/Process/Progress").value > 0.9f);
        listener.Stop();
        App.Until(() => App.Help == "Failed to send, try again");
        // A failed send keeps the session for a later try.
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
        // Two sends are given 60 seconds instead of the default wait.
        App.Until(() => Scene.Find("Data/Items").childCount == 0, 60);
        Assert.Empty(Directory.GetDirectories(App.Profile));
        Assert.Equal(2, Directory.GetFiles(_received + "/Mono").Length);

        App.Session("c", time: "20240101000003");
        App.Session("d", time: "20240101000004");
        App.Do("click Data/Refresh");
        App.Do("toggle Data/Items/0/Operation2/Local on");
        App.Do("toggle Data/Items/1/Operation2/Local on");
        App.Do("click Data/SubmitAll");
        // The batch starts once the receiver has answered a test of its own.
        App.Until(() => Screen.sleepTimeout == SleepTimeout.NeverSleep);
        Connect("127.0.0.2");
        App.Until(() => App.Help == "Failed to send, try again");
        // The receiver is back before the batch ends: a batch that went on would send it the next session.
        Connect();
        // The batch has ended with both sessions kept, and the receiver still holds only the first
        // batch's two files.
        App.Until(() => App.Get<Slider>("Data/Process/Progress").value == 0f);
        Assert.Equal(2, Directory.GetDirectories(App.Profile).Length);
        Assert.Equal(2, Directory.GetFiles(_received + "/Mono").Length);
    }

    [Fact]
    public void ClientSendsAgainWhenAskedAndFailsWithoutReceiver()
    {
        App.Start();
        Connect("127.0.0.2");
        // A file that does not exist gives no client at all.
        Assert.Null(LogSendController.AddTaskToSend(App.Storage + "/missing.zip", "x.zip"));
        var file = App.Storage + "/file.zip";
        File.WriteAllBytes(file, new byte[20000]);

        var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 8099);
        listener.Start();
        var lengths = new long[2];
        var asker = new Thread(() =>
        {
            for (int i = 0; i < 2; i++)
                using (var c = listener.AcceptTcpClient())
                using (var s = c.GetStream())
                {
                    var m = new MemoryStream();
                    // Reading runs until the client closes its sending side. The first pass asks
                    // for a resend and the second confirms.
                    s.CopyTo(m);
                    lengths[i] = m.Length;
                    s.Write(Encoding.UTF8.GetBytes(i == 0 ? "^=resend=^" : "^=succeed=^"));
                }
        });
        asker.Start();
        var client = LogSendController.AddTaskToSend(file, "Mono/file.zip");
        asker.Join(30000);
        listener.Stop();
        SpinWait.SpinUntil(() => client.Progress == 1f || client.Failed, 30000);
        Assert.Equal(1f, client.Progress);
        // Both passes carried the same byte count, more than the 20000-byte file, so each send
        // held the whole file plus its framing.
        Assert.Equal(lengths[0], lengths[1]);
        Assert.True(lengths[0] > 20000);

        // With the listener stopped, nothing answers, so this send fails before Progress reaches
        // 1.
        client = LogSendController.AddTaskToSend(file, "Mono/file.zip");
        Assert.True(SpinWait.SpinUntil(() => client.Failed, 30000));
        Assert.True(client.Progress < 1f);
    }
}
