/*
 * Chat page that moves messages from the shared MainCtrl.textMessages queue into its own list
 * view, at most one per tick of a 100 ms timer that runs while the page is shown. Appearing starts
 * the timer, and Disappearing clears timerOn so that TimerTick returns false and ends it. After
 * ten warm-up ticks, each tick may raise the expired-build alert once, take one queued message
 * under a lock, and count down to a scroll to the newest row.
 */
using ChannelChat.Models;
using System;
using System.Linq;
using Xamarin.Forms;
using System.Collections.ObjectModel;
namespace ChannelChat
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Static, so the shown history is shared by every MainPage instance.
        /// </summary>
        static private ObservableCollection<TextMessage> textMessages = new ObservableCollection<TextMessage>();
        private bool appBuildExpiredNotifyComplete = false;

        private bool timerOn = false;
        /// <summary>
        /// Reset on each appearance, so ticks 1–10 (about one second) do nothing.
        /// </summary>
        private long timerTickCount = 0;
        /// <summary>
        /// Ticks left before scrolling to the last row; zero means no scroll is pending.
        /// </summary>
        private Int32 scrollListviewCountdown = 0;
        public MainPage()
        {
            InitializeComponent();
            BindingContext = MainCtrl.mainData;
            listView.ItemsSource = textMessages;
        }

        private bool TimerTick()
        {
            timerTickCount++;
            if (timerTickCount > 10)
            {
                if ((!appBuildExpiredNotifyComplete) && MainCtrl.appBuildExpired)
                {
                    AlertAppBuildExpired();
               
                    appBuildExpiredNotifyComplete = true;
                }

                // This unlocked check only skips the lock when the queue is empty; the count is
                // checked again inside the lock before removing.
                if (MainCtrl.textMessages.Count > 0)
                {
                    TextMessage tm = null;
                    lock (MainCtrl.textMessages)
                    {
                        if (MainCtrl.textMessages.Count > 0)
                        {
                            tm = MainCtrl.textMessages[0];
                            MainCtrl.textMessages.RemoveAt(0);

                        }
                    }

                    if (tm != null)
                    {
                        // A ClearFlag message empties the display, is not shown itself and
                        // schedules no scroll.
                        if (tm.ClearFlag)
                        {
                            textMessages.Clear();
                        }
                        else
                        {
                            textMessages.Add(tm);
                            // This same tick decrements 5 to 4, so the scroll comes four ticks
                            // later, and each further add restarts the wait.
                            scrollListviewCountdown = 5;
                        }
                    }

                }

                if (scrollListviewCountdown > 0)
                {
                    scrollListviewCountdown--;
                    if (scrollListviewCountdown <= 0)
                    {
                        if (textMessages.Count > 0)
                        {
                            listView.ScrollTo(textMessages.Last(), ScrollToPosition.MakeVisible, true);
                        }
                    }
                }
            }



            // Returning false makes Device.StartTimer stop calling this method.
            return timerOn;
        }
        async void AlertAppBuildExpired()
        {
                // DisplayAlert yields true for the accept button, which logs the link and opens
                // it.
                if (await DisplayAlert("版本过低", MainCtrl.appBuildExpiredMessage, "更新", "放弃"))
                {
                    MainCtrl.AddToTextMessagesForSystem($"手动更新地址 { MainCtrl.appBuildExpiredLink}");
                    Device.OpenUri(new Uri(MainCtrl.appBuildExpiredLink ));
                }
                else
                {
                    MainCtrl.AddToTextMessagesForSystem("应用版本过低，当前无法使用。");
                }
        }



        void Button_Clicked(System.Object sender, System.EventArgs e)
        {
            Navigation.PushAsync(new ChannelPage());
        }

        private void SendButton_Clicked(object sender, EventArgs e)
        {
            // Empty text is never sent, and the box is cleared only after a send.
            if (string.IsNullOrEmpty(sendText.Text))
            {
                return;
            }

            MainCtrl.SendChatMessage(sendText.Text, false);
            sendText.Text = "";
        }

        private void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // A null or non-TextMessage selection is ignored; otherwise its text is copied into
            // the box for editing or resending.
            var textMsg = e.SelectedItem as TextMessage;
            if (textMsg == null)
            {
                return;
            }
            sendText.Text = textMsg.Message;
        }

        private void ContentPage_Appearing(object sender, EventArgs e)
        {
            if (textMessages.Count > 0)
            {
                listView.ScrollTo(textMessages[textMessages.Count - 1], ScrollToPosition.MakeVisible, true);
            }
            timerTickCount = 0;
            timerOn = true;
            // Each appearance starts a new timer loop.
            Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), TimerTick);
        }

        private void ContentPage_Disappearing(object sender, EventArgs e)
        {
            timerOn = false;
        }
    }
}
