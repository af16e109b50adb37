/*
 * Ties the app's lifecycle to MainCtrl, treating a zero threadId as the sign that no socket thread
 * has started yet, so preferences load and the thread starts only on a first launch.
 */
using Xamarin.Forms;
using ChannelChat.Models;

namespace ChannelChat
{
    public partial class App : Application
    {
        public static double ScreenWidth;
        public static double ScreenHeight;

        public App()
        {
            InitializeComponent();
            if (MainCtrl.threadId == 0)
            {
                MainCtrl.PreferencesRetrieve();
            }
            MainPage = new NavigationPage(new MainPage());
        }

        protected override void OnStart()
        {
            if (MainCtrl.threadId == 0)
            {
                MainCtrl.StartSocketThread();
            }
            else
            {
                // A nonzero threadId means the socket thread already runs, so only a system
                // message is added to the chat.
                MainCtrl.AddToTextMessagesForSystem("应用已重新激活");
            }
        }
        protected override void OnSleep()
        {
            MainCtrl.PreferencesSave();
        }
        protected override void OnResume()
        {

        }
    }
}
