// Stand-in for the phone: a console program that starts the ChannelChat app on the stand-in
// platform as a phone does, prints the page on top after each change and takes typed lines as
// taps. End of input sends the app to sleep and exits.
using System;
using System.IO;
using ChannelChat;
using ChannelChat.Models;
using Xamarin.Forms;

static class Program
{
    static void Main(string[] args)
    {
        MainCtrl.serverAddress = args.Length > 0 ? args[0] : "127.0.0.1";
        MainCtrl.serverPort = args.Length > 1 ? int.Parse(args[1]) : 30201;

        var platform = new PhonePlatform(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChannelChat", "Properties.xml"));
        platform.UriOpened += uri => Console.WriteLine($"打开地址 {uri}");
        var screen = PhoneScreen.Start(platform, () => new App());

        string shown = "";
        Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
        {
            string text = screen.Print();
            if (text != shown)
            {
                shown = text;
                Console.WriteLine(text);
            }
            return true;
        });

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            platform.Invoke(() => { screen.Enter(line); return 0; });
        }
        platform.Invoke(() => { screen.App.SendSleep(); return 0; });
    }
}
