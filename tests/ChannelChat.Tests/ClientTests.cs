/*
 * Drives the real App through PhoneScreen and PhonePlatform against a TestServer, and checks what
 * the app shows and what reaches WireClient peers on the wire. PhoneFixture starts one app per
 * test class, so all these tests share one app, one server and one MainCtrl state, and each test
 * moves to its own channel number to keep other tests' messages out. Reads and writes of the UI go
 * through Ui, which hands them to Platform.Invoke. Server packets reach the app on their own
 * schedule, so tests poll with WaitFor rather than asserting at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ChannelChat;
using ChannelChat.Models;
using Xamarin.Forms;
using Xunit;

/// <summary>
/// The app started as the stand-in phone starts it, against the real server.
/// </summary>
public class PhoneFixture : IDisposable
{
    /// <summary>
    /// Not readonly because the expiry test disposes this server and puts a fresh one here; Dispose
    /// then closes whichever one is current.
    /// </summary>
    internal TestServer Server = new TestServer();
    /// <summary>
    /// A new temp file name per fixture, so saved preferences start absent and are removed in
    /// Dispose.
    /// </summary>
    public readonly string PropertiesPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
    public readonly PhonePlatform Platform;
    public readonly PhoneScreen Screen;
    public readonly List<Uri> OpenedUris = new List<Uri>();

    public PhoneFixture()
    {
        // Set before the App is built, because starting the app connects to this port with no
        // further input.
        MainCtrl.serverPort = Server.Port;
        Platform = new PhonePlatform(PropertiesPath);
        // Records each URI the app asks the platform to open, so the expiry test can check the
        // update link was followed.
        Platform.UriOpened += OpenedUris.Add;
        Screen = PhoneScreen.Start(Platform, () => new App());
    }

    public void Dispose()
    {
        Server.Dispose();
        File.Delete(PropertiesPath);
    }
}

public class ClientTests : IClassFixture<PhoneFixture>
{
    private readonly PhoneFixture phone;

    public ClientTests(PhoneFixture phone)
    {
        this.phone = phone;
    }

    /// <summary>
    /// Live shared state rather than a copy: tests read it and the preferences test overwrites its
    /// fields.
    /// </summary>
    private static ChannelInfo Info => MainCtrl.mainData.ChannelInfo;

    private T Ui<T>(Func<T> func) => phone.Platform.Invoke(func);

    private void Enter(params string[] lines)
    {
        foreach (var line in lines)
        {
            // Each line is sent through its own Invoke call, in the given order.
            Ui(() => { phone.Screen.Enter(line); return 0; });
        }
    }

    private string Shown => Ui(() => phone.Screen.Print());

    /// <summary>
    /// Copies the list view's items into a new list inside Invoke, so the tests' LINQ queries run
    /// on that copy and not on the live ItemsSource.
    /// </summary>
    private List<TextMessage> Messages => Ui(() => ((IEnumerable<TextMessage>)MainPageList.ItemsSource).ToList());

    /// <summary>
    /// Needs the root page to hold a ListView named "listView"; the cast throws otherwise.
    /// </summary>
    private ListView MainPageList => (ListView)phone.Screen.Root.RootPage.FindByName("listView");

    /// <summary>
    /// Polls up to 300 times at 50 ms, about 15 s, then asserts once more so that a timeout fails
    /// the test instead of falling through.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 300 && !condition(); i++)
        {
            Thread.Sleep(50);
        }
        Assert.True(condition());
    }

    private WireClient Peer(int channelNumber) => WireClient.Join(phone.Server.Port, channelNumber);

    /// <summary>
    /// Moves the app to a channel through ChannelPage and waits until it shows a peer's message
    /// there, so that what the server sent before has reached the page too.
    /// </summary>
    private WireClient MoveTo(int channelNumber)
    {
        var peer = Peer(channelNumber);
        // The format pads the number to six digits, e.g. 11 becomes "000011".
        Enter("频道", $"channelNumber={channelNumber:000000}");
        peer.Say($"in {channelNumber}");
        WaitFor(() => Messages.Any(m => m.Message == $"in {channelNumber}"));
        return peer;
    }

    private PAK_SC_CHAT_MESSAGE Said(WireClient peer, string text)
    {
        // On the wire Message is ciphertext, so packets are matched by their decrypted text; other
        // chat packets are passed over.
        return peer.Receive<PAK_SC_CHAT_MESSAGE>(AppSignal.SC_CHAT_MESSAGE, c => MyAes.AESDecrypt(c.Message, MyAes.password, MyAes.iv) == text);
    }

    [Fact]
    public void StartingConnectsJoinsAndShowsTheHeadCount()
    {
        // ChaterCount becomes nonzero only after the server's channel info has arrived, so this
        // waits for both the connect and the join.
        WaitFor(() => Info.ChaterCount > 0);
        Assert.StartsWith("==== 频道消息 ====", Shown);
        using var peer = Peer(Info.ChannelNumber);
        // The peer makes two members; the header shows the zero-padded channel number with that
        // count.
        WaitFor(() => Shown.Contains($"{Info.ChannelNumber:000000}  在线 2"));
    }

    [Fact]
    public void SentMessageComesBackDecryptedUnderTheNickname()
    {
        using var peer = MoveTo(11);
        Enter("sendText=你好 world", "发送");
        var wire = Said(peer, "你好 world");
        Assert.NotEqual("你好 world", wire.Message);
        // Matching on wire.Number ties the shown row to the exact packet the server relayed.
        WaitFor(() => Messages.Any(m => m.Message == "你好 world" && m.Nickname == Info.Nickname && m.Number == wire.Number));
        // The editor is emptied after sending, so the field prints with nothing before the button.
        Assert.Contains("sendText=  [发送]", Shown);

        // A 1000-character body must still arrive intact.
        string longText = new string('长', 1000);
        Enter("sendText=" + longText, "发送");
        Said(peer, longText);
    }

    [Fact]
    public void EmptyMessageIsNotSent()
    {
        using var peer = MoveTo(12);
        Enter("sendText=", "发送", "sendText=after", "发送");
        // The peer's "in 12" from MoveTo was message 1 in this channel, so "after" being number 2
        // proves the empty send got no number.
        Assert.Equal(2, Said(peer, "after").Number);
    }

    [Fact]
    public void PickingAMessageCopiesItIntoTheEditor()
    {
        using var peer = MoveTo(13);
        peer.Say("copy me");
        WaitFor(() => Messages.Any(m => m.Message == "copy me"));
        var picked = Messages.Single(m => m.Message == "copy me");
        // Setting SelectedItem does what a tap on the row would.
        Ui(() => MainPageList.SelectedItem = picked);
        Assert.Contains("sendText=copy me  [发送]", Shown);
    }

    [Fact]
    public void ChangingChannelClearsTheListAndLeavesTheOldChannel()
    {
        using var old = MoveTo(21);

        Enter("频道", "channelNumber=000022");
        using var fresh = Peer(22);
        // fresh sees 2 (itself and the app); old sees 1 once the app has left channel 21.
        fresh.Receive<PAK_SC_CHANNEL_INFO>(AppSignal.SC_CHANNEL_INFO, i => i.ChaterCount == 2);
        old.Receive<PAK_SC_CHANNEL_INFO>(AppSignal.SC_CHANNEL_INFO, i => i.ChaterCount == 1);
        Assert.Contains("000022", Shown);
        // "-" is no channel number; the assertion after it shows the app stays on 22.
        Enter("频道", "channelNumber=-");
        Assert.Equal(22, Info.ChannelNumber);

        old.Say("late in 21");
        // Seeing the line come back to old proves the server delivered it in 21, so its absence
        // from the app's list means the app had left.
        Said(old, "late in 21");
        fresh.Say("in 22");
        WaitFor(() => Messages.Any(m => m.Message == "in 22"));
        Assert.DoesNotContain(Messages, m => m.Message == "in 21" || m.Message == "late in 21");
    }

    [Fact]
    public void RequestedRandomChannelIsJoinedAndKeptOnItsButton()
    {
        Enter("频道", "申请随机频道");
        // The server picks a six-digit number; the app joins it and keeps it as
        // CustomChannelNumber.
        WaitFor(() => Info.CustomChannelNumber >= 100000 && Info.ChannelNumber == Info.CustomChannelNumber);
        int custom = Info.CustomChannelNumber;

        using var elsewhere = MoveTo(31);
        using var peer = Peer(custom);
        // The button label carries the kept number, padded to six digits; pressing it rejoins that
        // channel, which the peer sees as a count of 2.
        Enter("频道", $"私人频道 {custom:000000}");
        peer.Receive<PAK_SC_CHANNEL_INFO>(AppSignal.SC_CHANNEL_INFO, i => i.ChaterCount == 2);
    }

    [Fact]
    public void PublicChannelButtonJoinsChannelZero()
    {
        using var elsewhere = MoveTo(41);
        using var peer = Peer(0);
        // Other tests may have left the app or peers in channel 0, so the count is read first
        // instead of assumed.
        short before = peer.Receive<PAK_SC_CHANNEL_INFO>(AppSignal.SC_CHANNEL_INFO).ChaterCount;
        Enter("频道", "公共频道 000000");
        peer.Receive<PAK_SC_CHANNEL_INFO>(AppSignal.SC_CHANNEL_INFO, i => i.ChaterCount == before + 1);
        WaitFor(() => Info.ChannelNumber == 0);
    }

    [Fact]
    public void ChangedNicknameIsShownAndSent()
    {
        using var peer = MoveTo(51);
        Enter("频道", "nicknameEntry=阿强");
        // The header starts with the nickname, then the channel number.
        Assert.StartsWith("==== 频道消息 ====\n阿强  000051", Shown);
        Enter("sendText=hi", "发送");
        Assert.Equal("阿强", Said(peer, "hi").Nickname);
    }

    [Fact]
    public void PreferencesSurviveASleepAndANewApp()
    {
        using var peer = MoveTo(61);
        Enter("频道", "nicknameEntry=存档");
        // Preferences are written when the app goes to sleep; the file must exist after it.
        Ui(() => { phone.Screen.App.SendSleep(); return 0; });
        Assert.True(File.Exists(phone.PropertiesPath));

        // Overwriting the in-memory values makes the final assertion pass only if they are read
        // back from the file.
        Info.Nickname = "changed";
        Info.ChannelNumber = 0;
        Ui(() =>
        {
            // A new App reloads the saved preferences; the assignment then puts the screen's app
            // back as Application.Current for the later tests.
            new App();
            MainCtrl.PreferencesRetrieve();
            return Application.Current = phone.Screen.App;
        });
        Assert.Equal(("存档", 61), (Info.Nickname, Info.ChannelNumber));
    }

    [Fact]
    public void OlderClientGetsTheExpiryAlertAndStopsTalking()
    {
        // A plain listener plays the server here so the test can send a welcome with a higher
        // version code.
        var newer = new TcpListener(IPAddress.Loopback, 0);
        newer.Start();
        MainCtrl.serverPort = ((IPEndPoint)newer.LocalEndpoint).Port;
        // Closing the TestServer drops the app's connection; it reconnects to serverPort, which
        // now points at this listener.
        phone.Server.Dispose();
        using (var server = new WireClient(newer.AcceptSocket()))
        {
            server.Send(AppSignal.SC_APP_WELCOME, new PAK_SC_APP_WELCOME { VersionCode = ChatSession.VersionCode + 1 });
            WaitFor(() => Shown.Contains("** 版本过低"));
            // After the alert the app sends nothing more to this server, not even a join.
            server.ExpectNothing();
            Enter("更新");
            WaitFor(() => phone.OpenedUris.Contains(new Uri(MainCtrl.appBuildExpiredLink)));

            // A fresh server is ready before the socket closes, so the app reconnects there; the
            // peer count of 2 at the end shows it joined again.
            phone.Server = new TestServer();
            MainCtrl.serverPort = phone.Server.Port;
        }
        newer.Stop();
        using var peer = Peer(Info.ChannelNumber);
        peer.Receive<PAK_SC_CHANNEL_INFO>(AppSignal.SC_CHANNEL_INFO, i => i.ChaterCount == 2);
    }

    [Fact]
    public void PinchingZoomsTheImageAboutThePinchPoint()
    {
        // "pinch 2" zooms the image by a factor of 2.
        Enter("频道", "图片查看器", "pinch 2");
        var image = Ui(() => phone.Screen.Top.Descendants().OfType<Image>().Single());
        Assert.Contains("<MonoMonkey.jpg x2>", Shown);
        Assert.True(image.Width > 0 && image.Height > 0);
        // At scale 2 the image is moved back by half its size on each axis, e.g. a width of 200
        // gives TranslationX −100.
        Assert.Equal((-image.Width / 2, -image.Height / 2), (image.TranslationX, image.TranslationY));
        // Two backs leave the viewer and the channel page, returning to the main page.
        Enter("back", "back");
        Assert.StartsWith("==== 频道消息 ====", Shown);
    }

    [Fact]
    public void MyAesRoundTripsAndFlagsABodyThatWontDecrypt()
    {
        string secret = MyAes.AESEncrypt("频道聊天 chat", MyAes.password, MyAes.iv);
        Assert.NotEqual("频道聊天 chat", secret);
        // Two encryptions of the same text with the same password and iv must differ.
        Assert.NotEqual(secret, MyAes.AESEncrypt("频道聊天 chat", MyAes.password, MyAes.iv));
        Assert.Equal("频道聊天 chat", MyAes.AESDecrypt(secret, MyAes.password, MyAes.iv));
        // Input that is not base64, or the wrong key, yields the placeholder text instead of an
        // exception.
        Assert.Equal("[无法解密的正文]", MyAes.AESDecrypt("not base64!", MyAes.password, MyAes.iv));
        Assert.Equal("[无法解密的正文]", MyAes.AESDecrypt(secret, "another 16 bytes", MyAes.iv));
    }
}
